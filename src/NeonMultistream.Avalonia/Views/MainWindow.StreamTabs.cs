/*
 * Builds the tab strip for the main window's streams in code: a horizontal panel holds one button
 * per stream item, and each button binds to that item's properties. Clicking a tab runs the
 * window's SelectViewCommand with the item's Name. The button's face shows a platform icon with a
 * small status pip on top of it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using NeonMultistream.Avalonia.ViewModels;
using System.Net.Http;

namespace NeonMultistream.Avalonia.Views;

public partial class MainWindow : Window
{
    // Lays the stream tabs out side by side.
    private static readonly FuncTemplate<Panel?> StreamTabsPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    // One icon tab per stream.
    private static readonly FuncDataTemplate<object> StreamTabTemplate =
        new((_, _) => BuildStreamTab());

    /// <summary>
    /// Bindings use path strings that are resolved at runtime against the tab's data context, so a
    /// renamed property is not caught at compile time.
    /// </summary>
    private static Button BuildStreamTab()
    {
        var tab = new Button();
        tab.Classes.Add("icon-tab");
        tab.Bind(ToolTip.TipProperty, new Binding("StatusTooltip"));
        // The command belongs to the window, not the stream item, so this binding climbs to the
        // nearest Window ancestor. The parameter still comes from the item.
        tab.Bind(Button.CommandProperty, new Binding("SelectViewCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        tab.Bind(Button.CommandParameterProperty, new Binding("Name"));

        var face = new Border();
        tab.Content = face;
        face.Classes.Add("icon-face");
        face.Bind(Border.BackgroundProperty, new Binding("Accent"));
        face.CornerRadius = new CornerRadius(8);

        // A single-cell Grid stacks the glyph and the pip in the same space, and the pip is added
        // later so it draws over the glyph's bottom-right corner.
        var layers = new Grid();
        face.Child = layers;

        var glyph = new Image();
        layers.Children.Add(glyph);
        glyph.Classes.Add("platform-glyph");
        glyph.Bind(Image.SourceProperty, new Binding("Icon"));
        glyph.Stretch = Stretch.Uniform;
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;

        var pip = new Border();
        layers.Children.Add(pip);
        pip.Bind(Border.BackgroundProperty, new Binding("IndicatorColor"));
        pip.Classes.Add("status-pip");
        // Adds the "spin" class while IndicatorSpinning is true and removes it when that is false.
        pip.BindClass("spin", new Binding("IndicatorSpinning"), null);
        pip.Width = 12;
        pip.Height = 12;
        // A radius of half the 12-pixel size makes the pip a circle.
        pip.CornerRadius = new CornerRadius(6);
        pip.HorizontalAlignment = HorizontalAlignment.Right;
        pip.VerticalAlignment = VerticalAlignment.Bottom;
        pip.RenderTransform = new RotateTransform();

        var pipGlyph = new TextBlock();
        pip.Child = pipGlyph;
        pipGlyph.Bind(TextBlock.TextProperty, new Binding("IndicatorGlyph"));
        pipGlyph.FontSize = 8;
        pipGlyph.FontWeight = FontWeight.Bold;
        pipGlyph.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF041016));
        pipGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        pipGlyph.VerticalAlignment = VerticalAlignment.Center;

        return tab;
    }
}
