/*
 * Code-behind for the HUD preview control; it only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SelreRio.UI.Views.Controls
{
    public partial class PipboyHudPreviewControl : UserControl
    {
        public PipboyHudPreviewControl()
        {
            InitializeComponent();
        }
    }
}
