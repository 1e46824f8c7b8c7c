/*
 * Hosts the main shell window and its code-built templates, and connects them to a
 * MainWindowViewModel created in the constructor. The sidebar width and the window placement are
 * saved as JSON under local application data. They are loaded before the view model exists and
 * written back on Closing, on Closed, on sidebar drag end and on compact toggles. Chat
 * auto-scrolls to the newest message unless the user has scrolled away from the bottom. A shared
 * cancellation source, cancelled on Closed, stops the delayed startup update check, manual checks
 * and profile loads from opening dialogs after the window closes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Chrome;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Views;

public partial class MainWindow : Window
{
    private readonly BetaUpdateService _updates = new();
    /// <summary>
    /// Cancelled when the window closes. Every awaited operation here re-checks it afterwards, so
    /// no dialog is shown on a closed window.
    /// </summary>
    private readonly CancellationTokenSource _updateLifetime = new();
    private readonly UserProfileCardService _userProfiles = new();
    /// <summary>
    /// Set when a user scroll leaves the view away from the bottom. While true, automatic scrolling
    /// to the newest message is suppressed.
    /// </summary>
    private bool _chatUserScrolledUp;
    /// <summary>
    /// True only while ScrollChatToNewest writes the offset, so ChatScrollViewerScrolled ignores
    /// the scroll event it caused.
    /// </summary>
    private bool _settingChatOffset;
    /// <summary>
    /// Stops the startup check and a button click from running two update checks at once.
    /// </summary>
    private bool _checkingForUpdates;
    private const double MinimumSidebarWidth = 200.0;
    private const double MaximumSidebarWidth = 450.0;
    /// <summary>
    /// Last expanded sidebar width, kept within 200–450. It is restored when the sidebar leaves
    /// compact or collapsed state.
    /// </summary>
    private double _sidebarWidth = 250.0;
    private static string SidebarWidthPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SybeNix",
        "NeonMultistream",
        "sidebar-width.json");

    /// <summary>
    /// The single overlay window, or null once it has been closed.
    /// </summary>
    private OverlayWindow? _overlay;
    public MainWindow()
    {
        // Forwards to the view model's command. It does nothing if DataContext is not a
        // MainWindowViewModel.
        SelectViewCommand = new RelayCommand(name => (DataContext as MainWindowViewModel)?.SelectViewCommand.Execute(name));
        InitializeComponent();
        _sidebarWidth = LoadSidebarWidth();
        ShellGrid.ColumnDefinitions[0].Width = new GridLength(_sidebarWidth);
        // The final true makes the handler run even when the thumb already marked the drag event
        // handled.
        SidebarResizeHandle.AddHandler(Thumb.DragCompletedEvent, (_, _) => RememberSidebarWidth(), RoutingStrategies.Bubble, true);
        Closed += (_, _) => RememberSidebarWidth();
        // Placement is saved on Closing and sidebar width on Closed. Both skip saving when
        // NEON_SKIP_WINDOW_PERSIST is "1".
        Closing += (_, _) => RememberWindowPlacement();
        Closed += (_, _) => _updateLifetime.Cancel();
        var vm = new MainWindowViewModel();
        DataContext = vm;
        HeaderPlatformRow.ItemsPanel = StreamTabsPanelTemplate;
        HeaderPlatformRow.ItemTemplate = StreamTabTemplate;
        // Each message item gets a fresh row wrapped in a visibility filter for the active view.
        MessageList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildViewFilteredRow());
        DiagnosticsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildRequestLogItem());
        SidebarRail.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildViewButton());
        SidebarResizeHandle.Template = new FuncControlTemplate((_, _) => BuildDivider());
        // Disposal of the view model is not awaited by the window closing itself.
        Closed += async (_, _) => await vm.DisposeAsync();
        _placement = LoadWindowPlacement();
        // Subscribed before setting IsCompactMode below, so the handler already runs for that
        // change.
        vm.PropertyChanged += HandleViewModelPropertyChanged;
        if (_placement.Compact)
        {
            // With this flag set, the handler only adjusts the sidebar column. Without it, the
            // change would count as a user toggle, recompute the placement and save it.
            _applyingPlacement = true;
            vm.IsCompactMode = true;
            _applyingPlacement = false;
        }
        ApplyWindowPlacement(_placement);
        HeaderBar.SizeChanged += (_, _) => UpdateHeaderOverflow();
        vm.Messages.CollectionChanged += (_, _) => QueueScrollChatToNewest();
        Opened += (_, _) => QueueScrollChatToNewest();
        // Waits 2.5 seconds after opening, then checks silently. Closing during the wait cancels
        // the delay and ends quietly.
        Opened += async (_, _) =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(2500), _updateLifetime.Token);
                await CheckForUpdatesAsync(manual: false);
            }
            catch (OperationCanceledException) when (_updateLifetime.IsCancellationRequested) { }
        };
    }

    // A message row shows in the ALL view and in its own platform's view.
    private Control BuildViewFilteredRow()
    {
        // The row sits inside a panel, and only the panel's IsVisible is bound.
        var holder = new Panel { Children = { BuildMessageRow() } };
        // The platform comes from the message item. ActiveView reads the window DataContext as it
        // was when the row was built. For example, view "YouTube" shows messages whose platform is
        // "YouTube Live", view "Twitch" shows "Twitch", and "ALL" shows everything. Non-string
        // values hide the row.
        holder.Bind(IsVisibleProperty, new MultiBinding
        {
            Bindings = { new Binding(nameof(ChatMessage.Platform)), new Binding(nameof(MainWindowViewModel.ActiveView)) { Source = DataContext } },
            Converter = new FuncMultiValueConverter<object?, bool>(values => values.ToList() is [string platform, string view] &&
                (view == "ALL" || platform == (view == "YouTube" ? "YouTube Live" : view)))
        });
        return holder;
    }

    private async void CheckForUpdates(object? sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(manual: true);
    }

    /// <summary>
    /// A background check (manual false) only speaks up when a release is found. A manual check
    /// also reports "up to date" and failures. The button is disabled while the check runs.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        if (_checkingForUpdates || _updateLifetime.IsCancellationRequested) return;
        _checkingForUpdates = true;
        CheckUpdatesButton.IsEnabled = false;
        CheckUpdatesButton.Content = "Checking…";

        try
        {
            var release = await _updates.CheckAsync(_updateLifetime.Token);
            // Re-checked after the await because the window may have closed meanwhile.
            if (_updateLifetime.IsCancellationRequested) return;

            if (release is null)
            {
                if (manual)
                {
                    await ShowUpdateDialogAsync(
                        "Neon beta is up to date",
                        $"You are using the latest Avalonia beta (v{BetaUpdateService.CurrentVersionLabel}).");
                }
                return;
            }

            // Resolves to true only when the Download button closed the dialog.
            var shouldDownload = await ShowUpdateDialogAsync(
                "Neon beta update available",
                $"Version {release.Version} is available. You are using v{BetaUpdateService.CurrentVersionLabel}.\n\nDownload the latest beta now?",
                offerDownload: true);

            if (shouldDownload && !_updateLifetime.IsCancellationRequested)
            {
                // Opens the release download link through the window's launcher. A false result
                // means nothing was opened.
                var launched = await Launcher.LaunchUriAsync(release.DownloadUrl);
                if (!launched)
                {
                    await ShowUpdateDialogAsync(
                        "Unable to open download",
                        "Your browser could not be opened. Download the latest Windows beta from the Neon MultiStream beta page.");
                }
            }
        }
        catch (OperationCanceledException) when (_updateLifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Only a manual check reports a failure. This includes cancellations not caused by the
            // window closing.
            if (manual && !_updateLifetime.IsCancellationRequested)
            {
                await ShowUpdateDialogAsync(
                    "Update check failed",
                    "Unable to check for beta updates right now. Check your internet connection and try again.");
            }
        }
        finally
        {
            // Runs on every path, including cancellation, so the button always returns to its idle
            // state.
            CheckUpdatesButton.Content = "Check for updates";
            CheckUpdatesButton.IsEnabled = true;
            _checkingForUpdates = false;
        }
    }

    /// <summary>
    /// Builds a modal dialog owned by this window. With offerDownload it shows Download and Not
    /// now. Download closes with true and Not now with false. Without offerDownload it shows only
    /// OK, which returns false. The profile-error path also uses this dialog.
    /// </summary>
    private Task<bool> ShowUpdateDialogAsync(string title, string message, bool offerDownload = false)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#101521")
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        if (offerDownload)
        {
            var download = new Button
            {
                Content = "Download update",
                Background = Brush.Parse("#00C9E8"),
                Foreground = Brush.Parse("#041016")
            };
            download.Click += (_, _) => dialog.Close(true);
            actions.Children.Add(download);
        }

        var close = new Button { Content = offerDownload ? "Not now" : "OK" };
        close.Click += (_, _) => dialog.Close(false);
        actions.Children.Add(close);

        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    Foreground = Brush.Parse("#00F3FF"),
                    FontWeight = FontWeight.Bold,
                    FontSize = 16
                },
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#F3F7FF")
                },
                actions
            }
        };

        dialog.Content = panel;
        // Returns the value passed to Close. Closing through the window chrome gives
        // default(bool), which is false.
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// A left click on an author element loads that message's profile card and shows it modally.
    /// The event is marked handled so the click goes no further.
    /// </summary>
    private async void AuthorPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (sender is not Control control ||
            control.DataContext is not ChatMessage message)
        {
            return;
        }

        e.Handled = true;
        try
        {
            var profile = await _userProfiles.LoadAsync(message, _updateLifetime.Token);
            if (_updateLifetime.IsCancellationRequested) return;
            await new UserProfileCardWindow(profile).ShowDialog(this);
        }
        catch (OperationCanceledException) when (_updateLifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            // Any load failure other than window-close cancellation ends here.
            await ShowUpdateDialogAsync("Profile unavailable", "That user profile could not be loaded right now.");
        }
    }

    /// <summary>
    /// A saved value is clamped, so 600 becomes 450 and 120 becomes 200. A missing file, unreadable
    /// JSON, NaN or infinity all give the default 250.
    /// </summary>
    private static double LoadSidebarWidth()
    {
        try
        {
            if (File.Exists(SidebarWidthPath))
            {
                var saved = System.Text.Json.JsonSerializer.Deserialize<double>(File.ReadAllText(SidebarWidthPath));
                if (double.IsFinite(saved)) return Math.Clamp(saved, MinimumSidebarWidth, MaximumSidebarWidth);
            }
        }
        catch (Exception)
        { }
        return 250.0;
    }

    /// <summary>
    /// Saves nothing while the sidebar is not expanded, so the narrow collapsed rail width never
    /// overwrites the saved width. A non-absolute (star or auto) column width falls back to
    /// ActualWidth.
    /// </summary>
    private void RememberSidebarWidth()
    {
        if (Environment.GetEnvironmentVariable("NEON_SKIP_WINDOW_PERSIST") == "1") return;
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.IsSidebarExpanded) return;
        var column = ShellGrid.ColumnDefinitions[0];
        _sidebarWidth = Math.Clamp(column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth, MinimumSidebarWidth, MaximumSidebarWidth);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SidebarWidthPath)!);
            File.WriteAllText(SidebarWidthPath, System.Text.Json.JsonSerializer.Serialize(_sidebarWidth));
        }
        catch (Exception)
        { }
    }

    private WindowPlacement _placement = WindowPlacement.Default;
    private static string WindowPlacementPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SybeNix",
        "NeonMultistream",
        "avalonia-window.json");

    /// <summary>
    /// Rejects a saved size narrower than 300 or shorter than 420, the compact minimums used in
    /// ApplyWindowPlacement, and falls back to the default placement.
    /// </summary>
    private static WindowPlacement LoadWindowPlacement()
    {
        try
        {
            if (File.Exists(WindowPlacementPath))
            {
                var placement = System.Text.Json.JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(WindowPlacementPath));
                if (placement is not null && placement.Width >= 300 && placement.Height >= 420) return placement;
            }
        }
        catch (Exception)
        { }
        return WindowPlacement.Default;
    }

    /// <summary>
    /// Applies the compact style class, the sidebar column, the minimum sizes and the emote size
    /// (22 compact, 36 normal). It then sizes and positions the window within the working area of
    /// its current screen.
    /// </summary>
    private void ApplyWindowPlacement(WindowPlacement placement)
    {
        var compact = placement.Compact;
        if (compact) Classes.Add("compact");
        else Classes.Remove("compact");
        ApplySidebarColumn(compact, DataContext is MainWindowViewModel vm && vm.IsSidebarCollapsed);
        MinWidth = compact ? 300 : 600;
        MinHeight = 420;
        ChatFlow.SetEmoteSize(compact ? 22 : 36);

        // Uses the screen at the window position, then the window's screen, then the primary
        // screen. With no screen at all, the saved values are used unclamped.
        var screen = Screens?.ScreenFromPoint(Position) ?? Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
        int width = placement.Width, height = placement.Height, x = placement.X, y = placement.Y;
        if (screen?.WorkingArea is { } area)
        {
            (x, y, width, height) = WindowPlacement.ClampToScreen(
                placement.X, placement.Y, placement.Width, placement.Height,
                area.X, area.Y, area.Width, area.Height, (int)MinWidth, (int)MinHeight, screen.Scaling);
        }
        ClientSize = new Size(width, height);
        Width = width;
        Height = height;
        // A negative saved x or y leaves the position and startup location unchanged.
        if (x >= 0 && y >= 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(x, y);
        }
        InvalidateMeasure();
    }

    /// <summary>
    /// Compact hides the column entirely (0). Collapsed shrinks it to a 56-wide rail. Otherwise the
    /// remembered width is restored with 200–450 bounds. Before hiding, any absolute width of 200
    /// or more is kept in _sidebarWidth. For example, a 320 column collapses to 56 and expands back
    /// to 320.
    /// </summary>
    private void ApplySidebarColumn(bool compact, bool collapsed)
    {
        var column = ShellGrid.ColumnDefinitions[0];
        if (compact)
        {
            if (column.Width.IsAbsolute && column.Width.Value >= MinimumSidebarWidth)
                _sidebarWidth = Math.Clamp(column.Width.Value, MinimumSidebarWidth, MaximumSidebarWidth);
            column.MinWidth = 0;
            column.MaxWidth = 0;
            column.Width = new GridLength(0);
            return;
        }
        if (collapsed)
        {
            if (column.Width.IsAbsolute && column.Width.Value >= MinimumSidebarWidth)
                _sidebarWidth = Math.Clamp(column.Width.Value, MinimumSidebarWidth, MaximumSidebarWidth);
            column.MinWidth = 0;
            column.MaxWidth = 56;
            column.Width = new GridLength(56);
            return;
        }
        column.MinWidth = MinimumSidebarWidth;
        column.MaxWidth = MaximumSidebarWidth;
        column.Width = new GridLength(_sidebarWidth);
    }

    /// <summary>
    /// Records the current position and size through Remember and takes Compact from the view
    /// model.
    /// </summary>
    private void RememberWindowPlacement()
    {
        if (Environment.GetEnvironmentVariable("NEON_SKIP_WINDOW_PERSIST") == "1") return;
        if (DataContext is not MainWindowViewModel vm) return;
        _placement = _placement.Remember(Position.X, Position.Y, (int)Width, (int)Height) with
        {
            Compact = vm.IsCompactMode
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(WindowPlacementPath)!);
            File.WriteAllText(WindowPlacementPath, System.Text.Json.JsonSerializer.Serialize(_placement));
        }
        catch (Exception)
        { }
    }

    private bool _applyingPlacement;
    /// <summary>
    /// Reacts only to IsCompactMode and IsSidebarCollapsed. A user compact toggle recomputes the
    /// placement from the current geometry via ToggleCompact, then applies and saves it. Other
    /// cases only resize the sidebar column. Header overflow is re-evaluated in every case.
    /// </summary>
    private void HandleViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.IsCompactMode) && e.PropertyName != nameof(MainWindowViewModel.IsSidebarCollapsed)) return;
        if (DataContext is not MainWindowViewModel vm) return;
        if (e.PropertyName == nameof(MainWindowViewModel.IsCompactMode) && !_applyingPlacement)
        {
            _placement = _placement.ToggleCompact(Position.X, Position.Y, (int)Width, (int)Height);
            ApplyWindowPlacement(_placement);
            SavePlacement(_placement);
        }
        else
        {
            ApplySidebarColumn(vm.IsCompactMode, vm.IsSidebarCollapsed);
        }
        UpdateHeaderOverflow();
    }

    /// <summary>
    /// Updates the in-memory placement even when persistence is switched off by the environment
    /// variable.
    /// </summary>
    private void SavePlacement(WindowPlacement placement)
    {
        _placement = placement;
        if (Environment.GetEnvironmentVariable("NEON_SKIP_WINDOW_PERSIST") == "1") return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(WindowPlacementPath)!);
            File.WriteAllText(WindowPlacementPath, System.Text.Json.JsonSerializer.Serialize(_placement));
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// Last measured width of the header text actions. It keeps its value while those actions are
    /// hidden, so they still count towards the required width.
    /// </summary>
    private double _headerTextWidth;

    /// <summary>
    /// Needed width is brand + text actions + platform tabs + 24. For example, 180 + 220 + 400 + 24
    /// = 824 exceeds an 800-wide header, so overflow is set. A header not yet laid out (width 1 or
    /// less) reports no overflow.
    /// </summary>
    private void UpdateHeaderOverflow()
    {
        if (DataContext is not MainWindowViewModel vm || HeaderTextActions is null || HeaderPlatformRow is null) return;
        if (vm.ShowHeaderTextActions)
        {
            HeaderTextActions.Measure(new Size(double.PositiveInfinity, 48));
            if (HeaderTextActions.DesiredSize.Width > 1) _headerTextWidth = HeaderTextActions.DesiredSize.Width;
        }
        HeaderPlatformRow.Measure(new Size(double.PositiveInfinity, 48));
        var required = HeaderBrand.Bounds.Width + _headerTextWidth + HeaderPlatformRow.DesiredSize.Width + 24;
        vm.SetHeaderOverflow(HeaderBar.Bounds.Width > 1 && required > HeaderBar.Bounds.Width);
    }
    private void OpenNeonLogin(object? sender, RoutedEventArgs e)
    {
        // The launch result is neither awaited nor checked.
        TopLevel.GetTopLevel(this)?.Launcher?.LaunchUriAsync(new Uri("https://auth.jaldelix.tv/"));
    }

    private void ChatScrollViewerPointerEntered(object? sender, PointerEventArgs e)
    {
    }

    /// <summary>
    /// Leaving the chat while at the bottom clears the scrolled-up flag and snaps to the newest
    /// message.
    /// </summary>
    private void ChatScrollViewerPointerExited(object? sender, PointerEventArgs e)
    {
        if (IsChatAtBottom())
        {
            _chatUserScrolledUp = false;
            ScrollChatToNewest();
        }
    }

    /// <summary>
    /// Offset writes made by this code are ignored. A change in extent or viewport (new rows,
    /// resize) queues a scroll without touching the flag. Any other scroll is treated as the user's
    /// and sets the flag from the bottom test.
    /// </summary>
    private void ChatScrollViewerScrolled(object? sender, ScrollChangedEventArgs e)
    {
        if (_settingChatOffset)
        {
            return;
        }

        if (Math.Abs(e.ExtentDelta.Y) > 0.01 || Math.Abs(e.ViewportDelta.Y) > 0.01)
        {
            QueueScrollChatToNewest();
            return;
        }

        _chatUserScrolledUp = !IsChatAtBottom();
    }

    /// <summary>
    /// Allows 8 pixels of slack. With extent 1000 and viewport 400, an offset of 593 counts as
    /// bottom, since 593 ≥ 592. Content that fits the viewport also counts as bottom.
    /// </summary>
    private bool IsChatAtBottom()
    {
        return ChatScrollViewer.Extent.Height <= ChatScrollViewer.Viewport.Height + 8 ||
               ChatScrollViewer.Offset.Y >= ChatScrollViewer.Extent.Height - ChatScrollViewer.Viewport.Height - 8;
    }

    private void ScrollChatToNewest()
    {
        if (_chatUserScrolledUp)
        {
            return;
        }

        // Nothing to scroll when the content fits.
        if (ChatScrollViewer.Extent.Height <= ChatScrollViewer.Viewport.Height)
        {
            return;
        }

        _settingChatOffset = true;
        try
        {
            // Max(0, …) keeps the target offset from going negative.
            ChatScrollViewer.Offset = new Vector(
                ChatScrollViewer.Offset.X,
                Math.Max(0, ChatScrollViewer.Extent.Height - ChatScrollViewer.Viewport.Height));
        }
        finally
        {
            _settingChatOffset = false;
        }
    }

    private void QueueScrollChatToNewest()
    {
        // Posts the scroll twice, at Render and Background priority. The second attempt therefore
        // runs after the first, using the extent as updated by then.
        Dispatcher.UIThread.Post(ScrollChatToNewest, DispatcherPriority.Background);
        Dispatcher.UIThread.Post(ScrollChatToNewest, DispatcherPriority.Render);
    }

    private void OpenOverlay(object? sender, RoutedEventArgs e)
    {
        // A visible overlay is brought forward rather than opening a second one.
        if (_overlay is { IsVisible: true })
        {
            _overlay.Activate();
            return;
        }

        // The overlay shares this window's view model. It starts topmost only when the overlay
        // settings say AlwaysOnTop.
        _overlay = new OverlayWindow { DataContext = DataContext, Topmost = DataContext is MainWindowViewModel { OverlaySettings.AlwaysOnTop: true } };
        _overlay.PinButton!.Content = _overlay.Topmost ? "Pin" : "Float";
        // Clears the field so the next OpenOverlay creates a new window.
        _overlay.Closed += (_, _) => _overlay = null;
        _overlay.Show();
    }

    private async void OpenOverlaySettings(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            // Modal, so this window is blocked until settings close.
            await new OverlaySettingsWindow(vm).ShowDialog(this);
        }
    }

    private async void CopyOverlayLink(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // When no clipboard is available, the link is silently not copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(vm.OverlayUrl);
        }
    }
}
