/*
 * Builds in code the controls of the platform strip: a 32-pixel button for each platform and a
 * thin divider. The button's parts bind by path to its DataContext, with paths that match
 * PlatformStatus properties (StatusTooltip, Accent, Icon, IndicatorColor, IndicatorGlyph, Name),
 * so health changes restyle the button without rebuilding it. Its command binds to
 * SelectViewCommand on the enclosing Window and passes the platform's Name as parameter.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;

namespace NeonMultistream.Avalonia.Views;

public partial class MainWindow : Window
{
    public ICommand SelectViewCommand { get; }

    private static Control BuildViewButton()
    {
        var button = new Button
        {
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent
        };
        button.Bind(ToolTip.TipProperty, new Binding("StatusTooltip"));
        // The command is not on the item's DataContext, so this binding walks up the tree to the
        // first Window ancestor and reads SelectViewCommand from it.
        button.Bind(Button.CommandProperty, new Binding("SelectViewCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Name"));

        var accent = new Border();
        button.Content = accent;
        accent.Bind(Border.BackgroundProperty, new Binding("Accent"));
        accent.CornerRadius = new CornerRadius(8);
        accent.Width = 26;
        accent.Height = 26;

        var grid = new Grid();
        accent.Child = grid;

        var icon = new Image();
        grid.Children.Add(icon);
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        icon.Width = 16;
        icon.Height = 16;
        icon.Stretch = Stretch.Uniform;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;

        // Added after the icon, so it draws above it in the same grid cell, pinned to the
        // bottom-right corner of the 26-pixel accent tile.
        var indicator = new Border();
        grid.Children.Add(indicator);
        indicator.Bind(Border.BackgroundProperty, new Binding("IndicatorColor"));
        indicator.Width = 11;
        indicator.Height = 11;
        // A radius of 6 on an 11-pixel square rounds it into a near-circle.
        indicator.CornerRadius = new CornerRadius(6);
        indicator.HorizontalAlignment = HorizontalAlignment.Right;
        indicator.VerticalAlignment = VerticalAlignment.Bottom;

        var glyph = new TextBlock();
        indicator.Child = glyph;
        glyph.Bind(TextBlock.TextProperty, new Binding("IndicatorGlyph"));
        glyph.FontSize = 7;
        glyph.FontWeight = FontWeight.Bold;
        // A fixed dark foreground keeps the 7-point glyph readable on each of the bright indicator
        // colours.
        glyph.Foreground = new ImmutableSolidColorBrush(0xFF041016);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;

        return button;
    }

    private static Control BuildDivider()
    {
        var divider = new Border();
        // Template priority ranks above style values, but any local value set later on the
        // returned control still overrides these.
        divider.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);

        var line = new Border();
        divider.Child = line;
        // The line is 1 pixel wide and right-aligned, so the separator sits on the divider's right
        // edge however wide the divider is laid out.
        line.SetValue(Layoutable.WidthProperty, 1d, BindingPriority.Template);
        line.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF283044), BindingPriority.Template);
        line.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);

        return divider;
    }
}
