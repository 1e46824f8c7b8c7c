/*
 * Builds a fixed-width dialog that shows one chat user's profile and fills in the avatar image
 * after the window is built. The constructor lays out a header with the avatar, the name and a
 * platform line. It then adds a labelled row for each non-blank field through AddField, and an
 * optional profile button and a close button. The avatar download is started without awaiting it,
 * uses one static HttpClient shared by every card, and hands the decoded image back to the UI
 * thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using NeonMultistream.Avalonia.Services;

namespace NeonMultistream.Avalonia.Views;

public sealed class UserProfileCardWindow : Window
{
    /// <summary>
    /// One client serves every card; a slow avatar host gives up after 8 seconds, and
    /// LoadAvatarAsync then leaves the image empty.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    public UserProfileCardWindow(UserProfileCardData data)
    {
        Title = data.UserName + " · " + data.Platform;
        Width = 390;
        MinWidth = 320;
        // Width stays at 390 while height follows the content, so fields left out make the window
        // shorter.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        Background = Brush.Parse("#101521");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var identity = new StackPanel { Spacing = 3 };
        identity.Children.Add(new TextBlock { Text = data.UserName, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#F3F7FF") });
        identity.Children.Add(new TextBlock
        {
            Text = data.Platform + (string.IsNullOrWhiteSpace(data.Channel) ? "" : " · " + (data.Platform.Equals("Velora", StringComparison.OrdinalIgnoreCase) ? "@" : "#") + data.Channel),
            Foreground = Brush.Parse("#00F3FF")
        });
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        var avatar = new Image { Width = 64, Height = 64, Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top };
        header.Children.Add(avatar);
        header.Children.Add(identity);
        Grid.SetColumn(identity, 1);
        panel.Children.Add(header);
        AddField(panel, "Pronouns", data.Pronouns);
        AddField(panel, "Role", data.Role);
        AddField(panel, "Status", data.LiveStatus);
        AddField(panel, "Followers", data.FollowerCount);
        AddField(panel, "Joined", data.CreatedAt);
        AddField(panel, "Follow date", data.FollowDate);
        AddField(panel, "Subscriber date", data.SubscriptionDate);
        AddField(panel, "Subscriber tenure", data.SubscriptionTenure);
        // Badges always gets a row, with placeholder text when the list is empty, because AddField
        // only drops blank values.
        AddField(panel, "Badges", data.Badges.Count == 0 ? "None shown in this message" : string.Join(" · ", data.Badges));
        if (!string.IsNullOrWhiteSpace(data.Bio)) AddField(panel, "Bio", data.Bio);

        if (!string.IsNullOrWhiteSpace(data.ProfileUrl))
        {
            var openProfile = new Button { Content = "Open profile", HorizontalAlignment = HorizontalAlignment.Left };
            openProfile.Click += (_, _) => _ = Launcher.LaunchUriAsync(new Uri(data.ProfileUrl));
            panel.Children.Add(openProfile);
        }

        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
        // Runs last and is not awaited, so the window can open at once with an empty image.
        _ = LoadAvatarAsync(avatar, data.AvatarUrl);
    }

    private static void AddField(Panel panel, string label, string value)
    {
        // A null or whitespace value adds no row, so the card lists only the details that are
        // known.
        if (string.IsNullOrWhiteSpace(value)) return;
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#00F3FF") });
        stack.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#AAB4C7") });
        panel.Children.Add(stack);
    }

    private static async Task LoadAvatarAsync(Image target, string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Any failure, whether a timeout, an HTTP error or bytes that don't decode, is swallowed
        // and the avatar stays empty.
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            await using var stream = new MemoryStream(bytes);
            var bitmap = new Bitmap(stream);
            // Setting Source is posted to the UI thread, because after the awaited download the
            // method may continue on another thread.
            await Dispatcher.UIThread.InvokeAsync(() => target.Source = bitmap);
        }
        catch { }
    }
}
