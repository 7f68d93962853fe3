/*
 * Builds, in code, the control trees shown for bound items in the main window: a two-column
 * file-and-mod row, a bullet-prefixed path line, a mod entry card with a badge, and a two-column
 * uniform grid. Each builder returns a fresh control. Text is bound to the item's DataContext and
 * colours to theme resources through BindResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace SelreRio.UI.Views;

public partial class MainWindow : Window
{
	private partial class ContentBuilder
	{
		public static object BuildFileAndModGrid(IServiceProvider serviceProvider)
		{
			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,*"),
				Margin = new Thickness(0, 2, 0, 2)
			};

			var filePathText = new TextBlock { FontSize = 11 };
			Grid.SetColumn(filePathText, 0);
			// For example, a FilePath of "Data\x.ba2" shows as "• Data\x.ba2".
			filePathText.Bind(TextBlock.TextProperty, new Binding("FilePath") { StringFormat = "• {0}" });
			BindResource(filePathText, TextBlock.ForegroundProperty, "VaultTextPrimaryBrush");
			grid.Children.Add(filePathText);

			var modNamesText = new TextBlock { FontSize = 11 };
			Grid.SetColumn(modNamesText, 1);
			modNamesText.Bind(TextBlock.TextProperty, new Binding("ModNamesSummary") { StringFormat = "Provided by: {0}" });
			BindResource(modNamesText, TextBlock.ForegroundProperty, "VaultGoldHoverBrush");
			grid.Children.Add(modNamesText);

			return grid;
		}

		public static object BuildFilePathText(IServiceProvider serviceProvider)
		{
			var text = new TextBlock { FontSize = 11 };
			// Path "." binds the DataContext itself, so the item is shown through its string form.
			text.Bind(TextBlock.TextProperty, new Binding { Path = ".", StringFormat = "• {0}" });
			BindResource(text, TextBlock.ForegroundProperty, "VaultTextPrimaryBrush");
			return text;
		}

		public static object BuildModEntryBorder(IServiceProvider serviceProvider)
		{
			var border = new Border
			{
				CornerRadius = new CornerRadius(4),
				Padding = new Thickness(8),
				Margin = new Thickness(0, 0, 0, 4),
				BorderThickness = new Thickness(1)
			};
			BindResource(border, Border.BackgroundProperty, "VaultSurfaceBrush");
			BindResource(border, Border.BorderBrushProperty, "VaultBorderBrush");

			// The text takes the remaining width and the badge is sized to its content, on the
			// right.
			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto")
			};
			border.Child = grid;

			var textPanel = new StackPanel { Spacing = 2 };
			Grid.SetColumn(textPanel, 0);
			grid.Children.Add(textPanel);

			var nameText = new TextBlock
			{
				FontSize = 12,
				FontWeight = FontWeight.Bold
			};
			nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
			BindResource(nameText, TextBlock.ForegroundProperty, "VaultTextPrimaryBrush");
			textPanel.Children.Add(nameText);

			var descriptionText = new TextBlock { FontSize = 11 };
			descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
			BindResource(descriptionText, TextBlock.ForegroundProperty, "VaultTextSecondaryBrush");
			textPanel.Children.Add(descriptionText);

			var badge = new Border
			{
				CornerRadius = new CornerRadius(3),
				Padding = new Thickness(6, 2, 6, 2),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(badge, 1);
			BindResource(badge, Border.BackgroundProperty, "VaultSurfaceBrush");
			grid.Children.Add(badge);

			// The badge text is fixed, not bound, so every entry built here shows it.
			var badgeText = new TextBlock
			{
				Text = "ACTIVE NOW",
				FontSize = 10,
				FontWeight = FontWeight.Bold
			};
			BindResource(badgeText, TextBlock.ForegroundProperty, "VaultPipGreenBrush");
			badge.Child = badgeText;

			return border;
		}

		public static object BuildUniformGrid(IServiceProvider serviceProvider)
		{
			var panel = new UniformGrid();
			// Set at Template priority, so a local Columns value set on the panel later takes
			// precedence over this default of two.
			panel.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
			return panel;
		}

		private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
		{
			// Binding to the resource observable resolves the key once the element is in the tree,
			// and follows later changes to the resource.
			target.Bind(property, target.GetResourceObservable(key));
		}
	}
}
