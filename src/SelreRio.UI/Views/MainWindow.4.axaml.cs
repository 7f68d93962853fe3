using Avalonia.Controls;

namespace SelreRio.UI.Views;

public partial class MainWindow : Window
{
}
