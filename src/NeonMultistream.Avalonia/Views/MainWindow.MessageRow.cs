/*
 * Builds one chat message row in code, with every value bound by property name to the row's data
 * context. The outer Border carries a context menu for hiding the author locally. It holds a
 * ChatFlow that lays out the inline message parts and any unmatched media under a header
 * WrapPanel. The header shows the time, platform icon, badges, a clickable author name and an
 * optional channel chip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NeonMultistream.Avalonia.Views;

public partial class MainWindow
{
    /// One chat message row: a header line (time, platform icon,
    /// badges, author, channel chip) above the inline message parts.
    private Control BuildMessageRow()
    {
        var row = new Border();
        row.Classes.Add("message-row");
        // The row's visibility follows the message's IsVisible, so a message can be hidden without
        // removing it from the list.
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var hideItem = new MenuItem { Header = "Hide user locally" };
        hideItem.Bind(MenuItem.CommandProperty, new Binding("HideLocallyCommand"));
        // Only the menu item's visibility depends on CanModerate; the context menu itself is
        // attached to every row.
        hideItem.Bind(Visual.IsVisibleProperty, new Binding("CanModerate"));
        var menu = new ContextMenu();
        menu.Items.Add(hideItem);
        row.ContextMenu = menu;

        var flow = new ChatFlow();
        // ChatFlow receives the inline parts and, separately, the media that did not match any
        // part.
        flow.Bind(ChatFlow.PartsProperty, new Binding("InlineParts"));
        flow.Bind(ChatFlow.ExtraMediaProperty, new Binding("UnmatchedMedia"));
        flow.FontFamily = new FontFamily("Segoe UI, Segoe UI Symbol, Arial");
        row.Child = flow;

        var header = new WrapPanel { Orientation = Orientation.Horizontal };
        // The header is given to the flow instead of being a child of the row, so the flow places
        // it before the message parts.
        flow.Header = header;

        var time = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF656A7Au),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        time.Classes.Add("message-time");
        time.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
        header.Children.Add(time);

        var platform = new Image
        {
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        platform.Classes.Add("message-platform");
        platform.Bind(Image.SourceProperty, new Binding("PlatformIcon"));
        header.Children.Add(platform);

        var badges = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            ItemsPanel = new FuncTemplate<Panel?>(BuildBadgePanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBadgeItem()),
        };
        badges.Bind(ItemsControl.ItemsSourceProperty, new Binding("BadgeDisplay"));
        header.Children.Add(badges);

        var author = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 0, 4, 0),
        };
        author.Classes.Add("message-author");
        author.Bind(TextBlock.TextProperty, new Binding("Author"));
        author.Bind(TextBlock.ForegroundProperty, new Binding("AuthorColor"));
        // The handler runs for direct and bubbling routes, so presses that start on the author
        // text's own content also reach AuthorPointerPressed.
        author.AddHandler(InputElement.PointerPressedEvent, AuthorPointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        header.Children.Add(author);

        var channel = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF162638u),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        // The channel chip stays hidden unless HasChannel is true.
        channel.Bind(Visual.IsVisibleProperty, new Binding("HasChannel"));
        var channelLabel = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF8F9AAFu),
            FontSize = 10,
        };
        channelLabel.Bind(TextBlock.TextProperty, new Binding("ChannelLabel"));
        channel.Child = channelLabel;
        header.Children.Add(channel);

        return row;
    }

    /// <summary>
    /// A new horizontal StackPanel is returned on each call, so badge lists never share a panel;
    /// badges sit 2 units apart.
    /// </summary>
    private static Panel? BuildBadgePanel()
        => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
}
