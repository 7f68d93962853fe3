using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SelreRio.UI.Views.Controls
{
    public class PipboyHudPreviewControl : UserControl
    {
        public PipboyHudPreviewControl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
