/*
 * Builds the visual templates, in code, for two kinds of list items: badges and request log rows.
 * Every displayed value comes from a binding by property name, so each control depends on whatever
 * object becomes its data context. A badge stacks an image and a small colored overflow label in
 * one grid cell, each shown by its own flag. A log row is a two-row, three-column grid whose six
 * cells all come from one helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NeonMultistream.Avalonia.Views;

public partial class MainWindow : Window
{
    private static Control BuildBadgeItem()
    {
        var root = new Grid();
        root.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        // When ShouldShow is false the whole badge is hidden, whatever HasImage or IsOverflow say.
        root.Bind(Visual.IsVisibleProperty, new Binding("ShouldShow"));

        var image = new Image { Stretch = Stretch.Uniform };
        image.Classes.Add("badge-image");
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        root.Children.Add(image);

        var overflow = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 1, 3, 1)
        };
        overflow.Bind(Border.BackgroundProperty, new Binding("Color"));
        overflow.Bind(Visual.IsVisibleProperty, new Binding("IsOverflow"));

        var label = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFF3F7FFu),
            FontSize = 8,
            FontWeight = FontWeight.Bold
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        overflow.Child = label;
        root.Children.Add(overflow);

        return root;
    }

    private static Control BuildRequestLogItem()
    {
        // The first column is fixed at 52 pixels, the middle takes the remaining width, and the
        // last sizes to its content.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("52,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        // Row 0 holds time, platform and HTTP label; row 1 holds operation, code and retry label.
        root.Children.Add(CreateLogCell("TimeLabel", 0, 0, null, false));
        root.Children.Add(CreateLogCell("Platform", 0, 1, new ImmutableSolidColorBrush(0xFFF3F7FFu), true));
        root.Children.Add(CreateLogCell("HttpLabel", 0, 2, null, false));
        root.Children.Add(CreateLogCell("Operation", 1, 0, null, true));
        root.Children.Add(CreateLogCell("Code", 1, 1, new ImmutableSolidColorBrush(0xFFF5C451u), true));
        root.Children.Add(CreateLogCell("RetryLabel", 1, 2, null, true));

        return root;
    }

    private static TextBlock CreateLogCell(string path, int row, int column, IBrush? foreground, bool trim)
    {
        var text = new TextBlock { FontSize = 10 };
        // Row and column 0 are the grid defaults, so only nonzero positions are set; for example
        // (1, 0) sets just the row.
        if (row != 0)
        {
            Grid.SetRow(text, row);
        }
        if (column != 0)
        {
            Grid.SetColumn(text, column);
        }
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // With no brush, the muted style class supplies the color; a given brush is set directly
        // instead.
        if (foreground is null)
        {
            text.Classes.Add("muted");
        }
        else
        {
            text.Foreground = foreground;
        }
        if (trim)
        {
            // Trimmed cells end in an ellipsis when their column is too narrow.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        return text;
    }
}
