using CommunityToolkit.Mvvm.ComponentModel;

namespace SelreRio.UI.ViewModels;

/// <summary>
/// Base class for all ViewModels following MVVM pattern.
/// </summary>
public partial class ViewModelBase : ObservableObject
{
}
