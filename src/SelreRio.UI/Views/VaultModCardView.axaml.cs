/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace SelreRio.UI.Views;

public partial class VaultModCardView : UserControl
{
    public VaultModCardView()
    {
        InitializeComponent();
    }
}
