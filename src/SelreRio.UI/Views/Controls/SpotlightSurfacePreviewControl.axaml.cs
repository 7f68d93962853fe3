/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace SelreRio.UI.Views.Controls;

public partial class SpotlightSurfacePreviewControl : UserControl
{
    public SpotlightSurfacePreviewControl()
    {
        InitializeComponent();
    }
}
