/*
 * Shows the bridge's messages for one channel in Messages, for binding. Changing Channel runs the
 * refresh command. Sending publishes the trimmed text, clears the box and then refreshes. Both
 * commands await the same cached start task before they use the bridge.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRio.Core.Services;

namespace SelreRio.UI.ViewModels;

/// <summary>
/// The chat channels over the Nostr relay bridge; it connects on first use.
/// </summary>
public partial class ChatViewModel : ViewModelBase
{
    private readonly NostrRelayBridgeService _bridge;
    /// <summary>
    /// Holds the first StartAsync task. Later commands await that same task instead of starting the
    /// bridge again.
    /// </summary>
    private Task? _connecting;

    public ChatViewModel(NostrRelayBridgeService bridge)
    {
        _bridge = bridge;
    }

    public ObservableCollection<NostrMessage> Messages { get; } = new();

    [ObservableProperty] public partial string Channel { get; set; } = "general";
    [ObservableProperty] public partial string MessageText { get; set; } = string.Empty;

    partial void OnChannelChanged(string value) => RefreshMessagesCommand.Execute(null);

    [RelayCommand]
    private async Task SendAsync()
    {
        if (string.IsNullOrWhiteSpace(MessageText)) return;
        await (_connecting ??= _bridge.StartAsync());
        await _bridge.PublishAsync(Channel, MessageText.Trim());
        MessageText = string.Empty;
        await RefreshMessagesAsync();
    }

    [RelayCommand]
    private async Task RefreshMessagesAsync()
    {
        await (_connecting ??= _bridge.StartAsync());
        // Messages is rebuilt from the current channel, so messages from the previous channel are
        // dropped.
        Messages.Clear();
        foreach (var message in _bridge.GetMessages(Channel)) Messages.Add(message);
    }
}
