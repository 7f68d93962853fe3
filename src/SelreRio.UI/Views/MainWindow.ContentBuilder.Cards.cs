/*
 * Builds the visual tree for a card list in code: a two-column grid to hold the cards, and one
 * card made of a rounded, bordered panel with an icon beside a bold title and a wrapped
 * description. The text comes from bindings on the card's DataContext, and the colours come from
 * resource lookups.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
namespace SelreRio.UI.Views;
public partial class MainWindow : Window {
    private partial class ContentBuilder {
        /// <summary>
        /// Returns a new two-column UniformGrid on each call; items fill it row by row, so five
        /// cards take three rows and the last row is half empty.
        /// </summary>
        public static object BuildRootGrid(IServiceProvider serviceProvider) {
            var grid = new UniformGrid();
            grid.Columns = 2;
            return grid;
        }

        public static object BuildBorderLayout(IServiceProvider serviceProvider) {
            var border = new Border();
            // GetResourceObservable keeps the brush bound to the resource, so the colour follows
            // later changes to that resource instead of being read once.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("VaultSurfaceBrush"));
            border.CornerRadius = new CornerRadius(6);
            border.Padding = new Thickness(12);
            border.Margin = new Thickness(4);
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("VaultBorderBrush"));
            border.BorderThickness = new Thickness(1);

            var grid = new Grid();
            // The Auto column fits the icon's width, and the star column takes the width that is
            // left, which gives the description a fixed width to wrap within.
            grid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
            border.Child = grid;

            var icon = new TextBlock();
            Grid.SetColumn(icon, 0);
            // Each binding path resolves against the card's DataContext, so the bound item needs
            // Icon, Title and Description properties.
            icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
            icon.FontSize = 22;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = new Thickness(0, 0, 10, 0);
            grid.Children.Add(icon);

            var textPanel = new StackPanel();
            Grid.SetColumn(textPanel, 1);
            textPanel.Spacing = 2;
            textPanel.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(textPanel);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 12;
            title.FontWeight = FontWeight.Bold;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("VaultGoldBrush"));
            textPanel.Children.Add(title);

            var description = new TextBlock();
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.FontSize = 11;
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("VaultTextSecondaryBrush"));
            // Wrapping happens only because the star column limits the panel's width.
            description.TextWrapping = TextWrapping.Wrap;
            textPanel.Children.Add(description);

            return border;
        }
    }
}
