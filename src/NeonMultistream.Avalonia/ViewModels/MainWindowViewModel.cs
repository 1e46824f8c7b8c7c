/*
 * Drives the main chat window. It owns four chat connectors, a login session service and an
 * overlay server, and turns their events and the user's commands into bindable properties and
 * collections. Connector events are posted to the UI thread. There each message becomes a
 * ChatMessage in Messages and is published to the overlay, and each status or diagnostic passes
 * through ApplyStatus or ApplyDiagnostic into the Diagnostics log, the Platforms entries and the
 * matching PlatformTabs chips. Interactive sign-in and a restored session both fill empty channel
 * inputs from the linked accounts, drop the seed rows, and call ConnectChatsAsync, which connects
 * each platform in turn and summarises the outcome in SendStatus. Derived properties are not
 * recomputed for binding on their own, so each setter raises change events for every property that
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.Services;

namespace NeonMultistream.Avalonia.ViewModels;

/// <summary>
/// Platform names differ between collections: Platforms and connector messages use "YouTube Live",
/// while PlatformTabs, Views and SendTargets use "YouTube". Every lookup that crosses between them
/// maps the name first.
/// </summary>
public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Set only when a Twitch send fails with a missing scope. A non-blank value is what makes
    /// IsTwitchReconnectVisible true and lets ReconnectTwitchAsync run.
    /// </summary>
    private string _twitchReconnectUrl = "";
    private bool _isCompactMode;
    private bool _isSidebarCollapsed;
    private bool _isDiagnosticsOpen;
    /// <summary>
    /// True whenever SendStatus holds anything other than the default routing hint, which keeps the
    /// status line visible in compact mode.
    /// </summary>
    private bool _sendStatusImportant;
    /// <summary>
    /// Raised by Kick auth or permission failures and cleared only by ReconnectKickAsync.
    /// IsKickReconnectVisible also needs the connector to expose a reconnect URL.
    /// </summary>
    private bool _kickReconnectNeeded;
    /// <summary>
    /// The only connector given the login service at construction. The others receive
    /// _login.Current on the calls that need it.
    /// </summary>
    private readonly YouTubeLiveChatConnector _youtube;

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainWindowViewModel()
    {
        // This is built here rather than inline because it takes _login. Field initializers run
        // before the constructor body, so _login already exists at this point.
        _youtube = new YouTubeLiveChatConnector(_login);
        // A null parameter falls back to "ALL", the first entry of Views.
        SelectViewCommand = new RelayCommand(parameter => ActiveView = parameter?.ToString() ?? "ALL");
        ConnectTwitchCommand = new AsyncRelayCommand(async () => await ConnectTwitchAsync());
        DisconnectTwitchCommand = new AsyncRelayCommand(() => _twitch.DisconnectAsync());
        // Each action command backs a single toggle button. It disconnects when the platform's
        // Platforms entry reports IsConnected and connects otherwise, so this choice and the label
        // set by SyncPlatformChrome read the same state.
        TwitchActionCommand = new AsyncRelayCommand(async () => { if (IsPlatformConnected("Twitch")) await _twitch.DisconnectAsync(); else await ConnectTwitchAsync(); });
        ConnectVeloraCommand = new AsyncRelayCommand(async () => await ConnectVeloraAsync());
        DisconnectVeloraCommand = new AsyncRelayCommand(() => _velora.DisconnectAsync());
        VeloraActionCommand = new AsyncRelayCommand(async () => { if (IsPlatformConnected("Velora")) await _velora.DisconnectAsync(); else await ConnectVeloraAsync(); });
        ConnectKickCommand = new AsyncRelayCommand(async () => await ConnectKickAsync());
        DisconnectKickCommand = new AsyncRelayCommand(() => _kick.DisconnectAsync());
        KickActionCommand = new AsyncRelayCommand(async () => { if (IsPlatformConnected("Kick")) await _kick.DisconnectAsync(); else await ConnectKickAsync(); });
        SignInCommand = new AsyncRelayCommand(SignInAsync);
        SignOutCommand = new AsyncRelayCommand(SignOutAsync);
        ConnectYouTubeCommand = new AsyncRelayCommand(async () => await ConnectYouTubeAsync());
        DisconnectYouTubeCommand = new AsyncRelayCommand(() => _youtube.DisconnectAsync());
        YouTubeActionCommand = new AsyncRelayCommand(async () => { if (IsPlatformConnected("YouTube Live")) await _youtube.DisconnectAsync(); else await ConnectYouTubeAsync(); });
        SendMessageCommand = new AsyncRelayCommand(SendMessageAsync);
        ReconnectTwitchCommand = new AsyncRelayCommand(ReconnectTwitchAsync);
        ToggleCompactModeCommand = new RelayCommand(_ => IsCompactMode = !IsCompactMode);
        ToggleDiagnosticsCommand = new RelayCommand(_ => IsDiagnosticsOpen = !IsDiagnosticsOpen);
        ReconnectKickCommand = new AsyncRelayCommand(ReconnectKickAsync);
        ToggleSidebarCollapseCommand = new RelayCommand(_ => IsSidebarCollapsed = !IsSidebarCollapsed);
        ConnectChatsCommand = new AsyncRelayCommand(ConnectChatsAsync);
        ClearChatCommand = new RelayCommand(_ => ClearMessages());
        // Connector events keep the priority of await continuations: a status raised before an awaited call lands before its outcome.
        _twitch.MessageReceived += message => Dispatcher.UIThread.Post(() =>
        {
            AddConnectorMessage(message, "#9146FF");
            NoteReceiving("Twitch");
        }, DispatcherPriority.Normal);
        // Twitch, Velora and YouTube Live send every status string through ApplyStatus. It
        // classifies the string, writes the label into that platform's status property, and
        // updates the log and the chips.
        _twitch.StatusChanged += status => Dispatcher.UIThread.Post(() => ApplyStatus("Twitch", "chat_connect", status, value => ConnectionStatus = value), DispatcherPriority.Normal);
        _velora.MessageReceived += message => Dispatcher.UIThread.Post(() =>
        {
            AddConnectorMessage(message, "#E2AF00");
            NoteReceiving("Velora");
        }, DispatcherPriority.Normal);
        _velora.StatusChanged += status => Dispatcher.UIThread.Post(() => ApplyStatus("Velora", "chat_poll", status, value => VeloraStatus = value), DispatcherPriority.Normal);
        _kick.MessageReceived += message => Dispatcher.UIThread.Post(() =>
        {
            AddConnectorMessage(message, "#53FC18");
            NoteReceiving("Kick");
        }, DispatcherPriority.Normal);
        _kick.StatusChanged += status => Dispatcher.UIThread.Post(() =>
        {
            // Kick splits its feed. Only "Not connected" and the connecting or reconnecting states
            // go through ApplyStatus and move the chip. Any other status only sets the text and
            // the notice, leaving the chip to the Diagnostic handler below.
            var state = ConnectorDiagnostics.Classify(status.ToLowerInvariant());
            if (status.Equals("Not connected", StringComparison.OrdinalIgnoreCase) ||
                state is ChatLinkState.Reconnecting or ChatLinkState.Connecting)
            {
                ApplyStatus("Kick", "chat_connect", status, value => KickStatus = value);
            }
            else
            {
                KickStatus = ConnectorDiagnostics.Sanitize(status);
                ConnectorNotice = "Kick: " + KickStatus;
            }
        }, DispatcherPriority.Normal);
        _kick.Diagnostic += diagnostic => Dispatcher.UIThread.Post(() =>
        {
            // The chip is replaced when the diagnostic is a live or transitional state, or when
            // Kick is not currently shown as connected. For example, a MissingPermissions event
            // arriving while Kick is ConnectedReceiving gives updateChip false, so it is logged
            // but the chip keeps reading connected.
            var updateChip = diagnostic.State is ChatLinkState.ConnectedReceiving or ChatLinkState.ConnectedAwaiting or ChatLinkState.Reconnecting or ChatLinkState.Connecting || Platforms.First(item => item.Name == "Kick").Health is not (ChatLinkState.ConnectedReceiving or ChatLinkState.ConnectedAwaiting);
            ApplyDiagnostic(diagnostic, updateChip);
            if (updateChip) KickStatus = diagnostic.StateLabel;
            // The reconnect flag is raised only when the connector supplies a URL to reopen;
            // otherwise it is left as it was.
            if (diagnostic.State is ChatLinkState.AuthRequired or ChatLinkState.MissingPermissions && !string.IsNullOrWhiteSpace(_kick.ReconnectUrl))
            {
                _kickReconnectNeeded = true;
                OnPropertyChanged(nameof(IsKickReconnectVisible));
            }
            ConnectorNotice = "Kick: " + diagnostic.Summary;
        }, DispatcherPriority.Normal);
        _youtube.MessageReceived += message => Dispatcher.UIThread.Post(() =>
        {
            AddConnectorMessage(message, "#FF3D45");
            NoteReceiving("YouTube Live");
        }, DispatcherPriority.Normal);
        _youtube.StatusChanged += status => Dispatcher.UIThread.Post(() => ApplyStatus("YouTube Live", "live_chat", status, value => YouTubeStatus = value), DispatcherPriority.Normal);
        // Not awaited. A saved session is restored in the background, and RestoreLoginAsync posts
        // both its results and its errors to the UI thread.
        _ = RestoreLoginAsync();
    }

    /// <summary>
    /// Reports failure as false instead of throwing, so ConnectChatsAsync can list the platform as
    /// skipped. The error has already been shown through ApplyFailure.
    /// </summary>
    private async Task<bool> ConnectTwitchAsync()
    {
        try
        {
            // Throwing here sends the no-session case down the same ApplyFailure path as connector
            // errors, so it gets a diagnostic row and a status label.
            if (_login.Current is null) throw new InvalidOperationException("Sign in with NeonLogin to connect Twitch chat.");
            await _twitch.ConnectAsync(ChannelInput, _login.Current);
            // Every successful connect collapses the sidebar to its rail.
            IsSidebarCollapsed = true;
            return true;
        }
        catch (Exception exception)
        {
            ApplyFailure("Twitch", "chat_connect", exception, value => ConnectionStatus = value);
            return false;
        }
    }

    /// <summary>
    /// Connects platforms one after another in a fixed order: Twitch, Velora, Kick, then YouTube
    /// Live. A platform is skipped when it has no channel or, for YouTube Live, no session. A
    /// failed platform's entry quotes the status property that ApplyFailure has just written.
    /// </summary>
    private async Task ConnectChatsAsync()
    {
        var connected = new List<string>();
        var skipped = new List<string>();
        if (!string.IsNullOrWhiteSpace(ChannelInput)) { if (await ConnectTwitchAsync()) connected.Add("Twitch"); else skipped.Add("Twitch: " + ConnectionStatus); } else skipped.Add("Twitch needs a channel");
        if (!string.IsNullOrWhiteSpace(VeloraChannelInput)) { if (await ConnectVeloraAsync()) connected.Add("Velora"); else skipped.Add("Velora: " + VeloraStatus); } else skipped.Add("Velora needs a channel");
        if (!string.IsNullOrWhiteSpace(KickChannelInput)) { if (await ConnectKickAsync()) connected.Add("Kick"); else skipped.Add("Kick: " + KickStatus); } else skipped.Add("Kick needs a channel");
        if (_login.Current is not null) { if (await ConnectYouTubeAsync()) connected.Add("YouTube Live"); else skipped.Add("YouTube Live: " + YouTubeStatus); } else skipped.Add("YouTube Live needs NeonLogin");
        // Example: Twitch connects, the Velora and Kick channels are empty, and there is no
        // session. The text becomes "Connected to Twitch. Skipped: Velora needs a channel; Kick
        // needs a channel; YouTube Live needs NeonLogin." When nothing connects, the prefix is
        // dropped and only the skipped entries remain, joined by "; ".
        SendStatus = connected.Count > 0 ? "Connected to " + string.Join(", ", connected) + "." + (skipped.Count > 0 ? " Skipped: " + string.Join("; ", skipped) + "." : "") : string.Join("; ", skipped);
    }

    private async Task<bool> ConnectVeloraAsync()
    {
        try
        {
            await _velora.ConnectAsync(VeloraChannelInput);
            IsSidebarCollapsed = true;
            return true;
        }
        catch (Exception exception) { ApplyFailure("Velora", "chat_poll", exception, value => VeloraStatus = value); return false; }
    }

    /// <summary>
    /// Success is whatever the connector reports in ChatSubscribed. A connect that completes
    /// without a chat subscription therefore counts as skipped in ConnectChatsAsync, which then
    /// quotes KickStatus.
    /// </summary>
    private async Task<bool> ConnectKickAsync()
    {
        try
        {
            await _kick.ConnectAsync(KickChannelInput, _login.Current);
            IsSidebarCollapsed = true;
            return _kick.ChatSubscribed;
        }
        catch (Exception exception) { ApplyFailure("Kick", "chat_connect", exception, value => KickStatus = value); return false; }
    }

    /// <summary>
    /// Interactive sign-in. It waits on the login service, fills channels from the linked accounts,
    /// and raises the account labels by hand because they are computed from _login.Current. It then
    /// connects every chat it can.
    /// </summary>
    private async Task SignInAsync()
    {
        SendStatus = "Opening NeonLogin in your browser. Finish sign-in and approval there…";
        try
        {
            var session = await _login.LoginAsync();
            ApplyLinkedChannels(session);
            OnPropertyChanged(nameof(AccountStatusText));
            OnPropertyChanged(nameof(SignInActionLabel));
            // Seed rows are dropped once a real session exists.
            ClearPreviewMessages();
            SendStatus = string.IsNullOrEmpty(session.UserName)
                ? "NeonLogin connected. Sending is available where the linked account has write access."
                : $"Signed in as {session.UserName}. Sending is available where the linked account has write access.";
            await ConnectChatsAsync();
        }
        catch (Exception exception) { SendStatus = exception.Message; }
    }

    /// <summary>
    /// Disconnects Twitch, Velora, Kick and YouTube Live in that order. The finally block signs out
    /// and refreshes the labels even if a disconnect throws. In that case the exception still
    /// leaves the method, and the connectors after it are not disconnected.
    /// </summary>
    private async Task SignOutAsync()
    {
        try
        {
            await _twitch.DisconnectAsync();
            await _velora.DisconnectAsync();
            await _kick.DisconnectAsync();
            await _youtube.DisconnectAsync();
        }
        finally
        {
            _login.SignOut();
            OnPropertyChanged(nameof(AccountStatusText));
            OnPropertyChanged(nameof(SignInActionLabel));
            SendStatus = "Signed out of NeonLogin. Sign in again to reconnect authorized chats.";
        }
    }

    /// <summary>
    /// Only a non-null restored session triggers the follow-up. That work is posted to the UI
    /// thread, where it mirrors SignInAsync and starts ConnectChatsAsync without awaiting it.
    /// </summary>
    private async Task RestoreLoginAsync()
    {
        try
        {
            if (await _login.RestoreAsync() is { } session)
                Dispatcher.UIThread.Post(() =>
                {
                    ApplyLinkedChannels(session);
                    OnPropertyChanged(nameof(AccountStatusText));
                    OnPropertyChanged(nameof(SignInActionLabel));
                    ClearPreviewMessages();
                    SendStatus = string.IsNullOrEmpty(session.UserName)
                        ? "NeonLogin session restored."
                        : $"NeonLogin restored for {session.UserName}.";
                    _ = ConnectChatsAsync();
                });
        }
        catch (Exception exception)
        {
            // Restore errors become a status message on the UI thread instead of escaping the
            // discarded task.
            Dispatcher.UIThread.Post(() => SendStatus = "Saved NeonLogin session needs attention: " + exception.Message);
        }
    }

    private async Task<bool> ConnectYouTubeAsync()
    {
        try { await _youtube.ConnectAsync(); IsSidebarCollapsed = true; return true; }
        catch (Exception exception) { ApplyFailure("YouTube Live", "live_chat", exception, value => YouTubeStatus = value); return false; }
    }

    /// <summary>
    /// Sends one trimmed text to the chosen target. With "ALL" it sends to every SendTargets entry
    /// after the first: Twitch, YouTube, Kick and Velora, in that order. Each target is tried on
    /// its own, so one failure does not stop the rest.
    /// </summary>
    private async Task SendMessageAsync()
    {
        // Whitespace-only input does nothing and leaves the box untouched.
        var text = MessageInput.Trim(); if (text.Length == 0) return;
        if (_login.Current is null) { SendStatus = "Sign in with NeonLogin before sending messages."; return; }
        var targets = SendTarget == "ALL" ? SendTargets.Skip(1).ToArray() : new[] { SendTarget };
        var sent = new List<string>(); var failures = new List<string>();
        foreach (var target in targets)
        {
            try
            {
                switch (target)
                {
                    case "Twitch": await _twitch.SendAsync(text, _login.Current); break;
                    case "YouTube": await _youtube.SendAsync(text); break;
                    case "Velora": await _velora.SendAsync(text, _login.Current); break;
                    case "Kick": await _kick.SendAsync(text, _login.Current); break;
                }
                sent.Add(target);
            }
            catch (TwitchMissingScopeException exception) when (target == "Twitch")
            {
                _twitchReconnectUrl = exception.ReconnectUrl; OnPropertyChanged(nameof(IsTwitchReconnectVisible));
                ApplyDiagnostic(new DiagnosticEvent(DateTimeOffset.Now, "Twitch", "chat_send", "missing_scope", 403, "", ChatLinkState.MissingPermissions, "Twitch needs additional permission to send chat messages."), true);
                failures.Add("Twitch: Missing permissions");
            }
            catch (ConnectorFailureException exception)
            {
                ApplyDiagnostic(exception.ToEvent(), true);
                // A Kick auth or permission failure also raises the Kick reconnect flag here. This
                // path does not check for a URL first, but IsKickReconnectVisible still requires
                // one before the button shows.
                if (exception.Platform.Equals("Kick", StringComparison.OrdinalIgnoreCase) && exception.State is ChatLinkState.AuthRequired or ChatLinkState.MissingPermissions)
                {
                    _kickReconnectNeeded = true;
                    OnPropertyChanged(nameof(IsKickReconnectVisible));
                }
                failures.Add(target + ": " + exception.ToEvent().StateLabel);
            }
            catch (Exception exception)
            {
                // SendTargets say "YouTube", but diagnostics and Platforms use "YouTube Live", so
                // the name is mapped before the diagnostic is built and matched.
                var diagnostic = ConnectorDiagnostics.FromException(target == "YouTube" ? "YouTube Live" : target, "chat_send", exception);
                ApplyDiagnostic(diagnostic, true);
                failures.Add(target + ": " + diagnostic.StateLabel);
            }
        }
        // The input is cleared as soon as one target accepts the text, even if others failed.
        if (sent.Count > 0) MessageInput = "";
        // Example: Twitch and Kick succeed and YouTube fails, giving "Sent to Twitch, Kick. Not
        // sent: YouTube: " followed by its state label. With no success at all, only the failures
        // are shown, joined by " | ".
        SendStatus = sent.Count > 0
            ? "Sent to " + string.Join(", ", sent) + "." + (failures.Count > 0 ? " Not sent: " + string.Join(" | ", failures) : "")
            : string.Join(" | ", failures);
    }

    /// <summary>
    /// Opens the reconnect URL, waits a fixed three seconds, then reloads the linked account state
    /// and reapplies channels. Any failure in these steps, including opening the URL, produces the
    /// same single status message.
    /// </summary>
    private async Task ReconnectTwitchAsync()
    {
        if (string.IsNullOrWhiteSpace(_twitchReconnectUrl)) return;
        try
        {
            // UseShellExecute must be true for Process.Start to hand a URL to the operating
            // system's default handler instead of treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_twitchReconnectUrl) { UseShellExecute = true });
            SendStatus = "Reconnect Twitch in the browser, then return here. Refreshing linked account state…";
            await Task.Delay(TimeSpan.FromSeconds(3));
            ApplyLinkedChannels(await _login.ReloadLinkedAccountStateAsync());
            SendStatus = "Twitch authorization refreshed. Try sending again.";
        }
        catch (Exception) { SendStatus = "Twitch reauthorization was opened, but the linked account could not be refreshed yet."; }
    }

    /// <summary>
    /// Same flow as ReconnectTwitchAsync, except the URL comes from the Kick connector. The
    /// reconnect flag is cleared only after the reload succeeds, which hides the button.
    /// </summary>
    private async Task ReconnectKickAsync()
    {
        if (string.IsNullOrWhiteSpace(_kick.ReconnectUrl)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_kick.ReconnectUrl) { UseShellExecute = true });
            SendStatus = "Reconnect Kick in the browser, then return here. Refreshing linked account state…";
            await Task.Delay(TimeSpan.FromSeconds(3));
            ApplyLinkedChannels(await _login.ReloadLinkedAccountStateAsync());
            _kickReconnectNeeded = false;
            OnPropertyChanged(nameof(IsKickReconnectVisible));
            SendStatus = "Kick authorization refreshed. Connect and send again to confirm chat permission.";
        }
        catch (Exception) { SendStatus = "Kick reauthorization was opened, but the linked account could not be refreshed yet."; }
    }

    /// <summary>
    /// Turns one connector message into a ChatMessage: it picks the tab icon, copies badges and
    /// media, decides local visibility, appends the result to Messages and publishes it to the
    /// overlay. Badge images that need a lookup are resolved afterwards without blocking.
    /// </summary>
    private void AddConnectorMessage(ConnectorChatMessage message, string accent)
    {
        // Icons come from PlatformTabs, whose YouTube entry is named "YouTube", hence the mapping
        // from "YouTube Live". Only Twitch messages can be moderated, and only while the Twitch
        // connector reports CanModerate.
        var messageViewModel = new ChatMessage(message.Author, message.Platform, accent, message.Text, false, message.AuthorColor, message.Channel,
            PlatformTabs.FirstOrDefault(platform => platform.Name.Equals(message.Platform == "YouTube Live" ? "YouTube" : message.Platform, StringComparison.OrdinalIgnoreCase))?.Icon,
            message.Badges?.Select(badge => new ChatBadge(badge.Label, badge.Color, badge.Url, badge.Key, badge.Version)),
            message.EventType,
            message.SubscriptionMonths)
        { CanModerate = message.Platform.Equals("Twitch", StringComparison.OrdinalIgnoreCase) && _twitch.CanModerate };
        // The command captures this message so HideUserLocally knows which platform and author to
        // hide.
        messageViewModel.HideLocallyCommand = new RelayCommand(_ => HideUserLocally(messageViewModel));
        // Authors hidden earlier stay hidden for new messages.
        messageViewModel.IsVisible = !_locallyHiddenUsers.Contains(LocalUserKey(message.Platform, message.Author));
        messageViewModel.BuildBadgeDisplay(message.Platform);
        // Velora badges that already carry a URL get their image at once. Matching uses Key, or
        // Label when Key is null, plus Version, with a null version treated as empty.
        if (message.Platform.Equals("Velora", StringComparison.OrdinalIgnoreCase) && message.Badges is { Count: > 0 })
        {
            foreach (var source in message.Badges.Where(badge => !string.IsNullOrWhiteSpace(badge.Url)))
            {
                if (messageViewModel.Badges.FirstOrDefault(badge =>
                        string.Equals(badge.Key ?? badge.Label, source.Key ?? source.Label, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(badge.Version ?? "", source.Version ?? "", StringComparison.OrdinalIgnoreCase)) is { } matchedBadge)
                {
                    matchedBadge.SetImageUrl(source.Url);
                }
            }
        }
        // Each media load starts without being awaited, so slow media does not delay the message.
        foreach (var source in message.Media ?? Array.Empty<ConnectorMedia>())
        {
            var media = new ChatMedia(source.Url, source.Alt, source.Start, source.End);
            messageViewModel.Media.Add(media);
            _ = media.LoadAsync();
        }
        messageViewModel.BuildInlineParts();
        Messages.Add(messageViewModel);
        _overlayServer.Publish(messageViewModel);
        // Every message with badges also goes to the resolver, including Velora badges already set
        // above.
        if (message.Badges is { Count: > 0 }) _ = ResolveBadgeAssetsAsync(message.Platform, message.Channel, message.Badges, messageViewModel);
    }

    private async Task ResolveBadgeAssetsAsync(string platform, string channel, IReadOnlyList<ConnectorBadge> badges, ChatMessage item)
    {
        // Each asset callback is posted to the UI thread before it touches the badges. Matching
        // follows the same Key-or-Label and Version rule as AddConnectorMessage, so one asset can
        // update several badges on the message.
        await BadgeAssetResolver.ResolveAsync(platform, channel, badges, (source, asset) => Dispatcher.UIThread.Post(() =>
        {
            foreach (var badge in item.Badges.Where(badge =>
                         string.Equals(badge.Key ?? badge.Label, source.Key ?? source.Label, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(badge.Version ?? "", source.Version ?? "", StringComparison.OrdinalIgnoreCase)).ToList())
                badge.SetImageUrl(asset.Url);
        }));
    }

    /// <summary>
    /// Produces keys such as "Twitch:someone". _locallyHiddenUsers compares them
    /// case-insensitively.
    /// </summary>
    private static string LocalUserKey(string platform, string author) => platform + ":" + author;

    /// <summary>
    /// Hides an author in this window only. The key is remembered for future messages, and every
    /// existing message with the same platform and author, compared case-insensitively, is hidden.
    /// Messages that cannot be moderated are ignored.
    /// </summary>
    private void HideUserLocally(ChatMessage message)
    {
        if (!message.CanModerate) return;
        _locallyHiddenUsers.Add(LocalUserKey(message.Platform, message.Author));
        foreach (var item in Messages.Where(item => item.Platform.Equals(message.Platform, StringComparison.OrdinalIgnoreCase) &&
                                                  item.Author.Equals(message.Author, StringComparison.OrdinalIgnoreCase)))
            item.IsVisible = false;
    }

    /// <summary>
    /// Stops media animations and badge slideshows on every message before clearing, because once
    /// the rows are removed nothing here keeps a reference to stop them.
    /// </summary>
    private void ClearMessages()
    {
        foreach (var message in Messages)
        {
            foreach (var media in message.Media) media.StopAnimation();
            foreach (var badge in message.BadgeDisplay) badge.StopSlideshow();
        }
        Messages.Clear();
    }

    /// <summary>
    /// Runs at most once per instance: the flag starts true and is cleared after the removal, so
    /// later sign-ins skip the scan. ToList takes a snapshot because Messages is modified inside
    /// the loop.
    /// </summary>
    private void ClearPreviewMessages()
    {
        if (!_previewMessagesVisible) return;
        foreach (var message in Messages.Where(message => message.IsPreview).ToList()) Messages.Remove(message);
        _previewMessagesVisible = false;
    }

    /// <summary>
    /// Fills only empty channel inputs, so anything the user typed is kept. Kick prefers KickSlug,
    /// then KickUsername, and falls back to an empty string when both are null.
    /// </summary>
    private void ApplyLinkedChannels(NeonLoginSession session)
    {
        if (string.IsNullOrWhiteSpace(ChannelInput) && !string.IsNullOrWhiteSpace(session.TwitchLogin))
            ChannelInput = session.TwitchLogin;
        if (string.IsNullOrWhiteSpace(KickChannelInput))
            KickChannelInput = session.KickSlug ?? session.KickUsername ?? "";
        if (string.IsNullOrWhiteSpace(VeloraChannelInput) && !string.IsNullOrWhiteSpace(session.VeloraUsername))
            VeloraChannelInput = session.VeloraUsername;
    }

    /// <summary>
    /// Reads IsConnected from the Platforms entry, so callers pass Platforms names ("YouTube Live",
    /// not "YouTube"). An unknown name gives false.
    /// </summary>
    private bool IsPlatformConnected(string platformName)
        => Platforms.FirstOrDefault(item => item.Name.Equals(platformName, StringComparison.OrdinalIgnoreCase))?.IsConnected == true;

    /// <summary>
    /// Builds a diagnostic from a raw status string and writes its label through assign into the
    /// platform's status property. It then sets the notice and applies the diagnostic to the log
    /// and the chip.
    /// </summary>
    private void ApplyStatus(string platformName, string operation, string status, Action<string> assign)
    {
        var diagnostic = ConnectorDiagnostics.FromStatus(platformName, operation, status);
        assign(diagnostic.StateLabel);
        ConnectorNotice = $"{platformName}: {diagnostic.Summary}";
        ApplyDiagnostic(diagnostic, true);
    }

    /// <summary>
    /// The exception counterpart of ApplyStatus. A Kick auth or permission failure also raises the
    /// reconnect flag when the connector has a URL.
    /// </summary>
    private void ApplyFailure(string platformName, string operation, Exception exception, Action<string> assign)
    {
        var diagnostic = ConnectorDiagnostics.FromException(platformName, operation, exception);
        assign(diagnostic.StateLabel);
        ConnectorNotice = $"{platformName}: {diagnostic.Summary}";
        ApplyDiagnostic(diagnostic, true);
        if (platformName.Equals("Kick", StringComparison.OrdinalIgnoreCase) &&
            diagnostic.State is ChatLinkState.AuthRequired or ChatLinkState.MissingPermissions &&
            !string.IsNullOrWhiteSpace(_kick.ReconnectUrl))
        {
            _kickReconnectNeeded = true;
            OnPropertyChanged(nameof(IsKickReconnectVisible));
        }
    }

    /// <summary>
    /// Central sink for diagnostics. It sanitizes the summary, logs the event and records errors on
    /// the platform. When updateChip is true, it also moves the platform's state and syncs the
    /// window chrome.
    /// </summary>
    private void ApplyDiagnostic(DiagnosticEvent diagnostic, bool updateChip)
    {
        diagnostic = diagnostic with { Summary = ConnectorDiagnostics.Sanitize(diagnostic.Summary) };
        var last = Diagnostics.FirstOrDefault();
        // Only the newest row is compared. A repeat with the same platform, operation, code, HTTP
        // status, state and retry state is dropped even if its summary differs, while a sequence
        // A, B, A logs all three.
        if (last is null || last.Platform != diagnostic.Platform || last.Operation != diagnostic.Operation || last.Code != diagnostic.Code || last.HttpStatus != diagnostic.HttpStatus || last.State != diagnostic.State || last.RetryState != diagnostic.RetryState)
        {
            // Newest first. The log keeps at most 80 rows, so the 81st distinct event removes the
            // oldest row from the end.
            Diagnostics.Insert(0, diagnostic);
            while (Diagnostics.Count > 80) Diagnostics.RemoveAt(Diagnostics.Count - 1);
        }
        var platform = Platforms.FirstOrDefault(item => item.Name.Equals(diagnostic.Platform, StringComparison.OrdinalIgnoreCase));
        // Error states are the enum values from AuthRequired through ChatSendNotWired, plus
        // ChannelUnavailable. Only these overwrite the platform's remembered error.
        if (platform is not null && diagnostic.State is >= ChatLinkState.AuthRequired and <= ChatLinkState.ChatSendNotWired or ChatLinkState.ChannelUnavailable)
            platform.RememberError(diagnostic.Summary);
        if (!updateChip)
        {
            // Without a chip update, the tab still receives the platform's last error. A null
            // platform yields a null name, which matches no tab.
            PlatformTabs.FirstOrDefault(item => item.Name.Equals(platform?.Name == "YouTube Live" ? "YouTube" : platform?.Name, StringComparison.OrdinalIgnoreCase))?.RememberError(platform?.LastError);
            return;
        }
        if (platform is null) return;
        // A platform already receiving messages is not downgraded by a later awaiting-chat
        // diagnostic.
        if (platform.Health == ChatLinkState.ConnectedReceiving && diagnostic.State == ChatLinkState.ConnectedAwaiting) return;
        platform.Apply(diagnostic.State, diagnostic.StateLabel);
        SyncPlatformChrome(platform);
    }

    /// <summary>
    /// Called for every incoming message. The first message moves a platform from not connected,
    /// awaiting or (re)connecting to receiving. Error states and an existing receiving state are
    /// left unchanged.
    /// </summary>
    private void NoteReceiving(string platformName)
    {
        var platform = Platforms.FirstOrDefault(item => item.Name.Equals(platformName, StringComparison.OrdinalIgnoreCase));
        if (platform is null || platform.Health == ChatLinkState.ConnectedReceiving) return;
        if (platform.Health is not (ChatLinkState.NotConnected or ChatLinkState.ConnectedAwaiting or ChatLinkState.Reconnecting or ChatLinkState.Connecting)) return;
        platform.Apply(ChatLinkState.ConnectedReceiving, "Connected, receiving");
        SyncPlatformChrome(platform);
        var statusText = "Connected, receiving";
        // The cases use Platforms names, so YouTube is matched as "YouTube Live".
        switch (platformName)
        {
            case "Twitch": ConnectionStatus = statusText; break;
            case "Kick": KickStatus = statusText; break;
            case "Velora": VeloraStatus = statusText; break;
            case "YouTube Live": YouTubeStatus = statusText; break;
        }
    }

    /// <summary>
    /// Pushes one platform's state out to the window: its Connect/Disconnect label, its own tab,
    /// and the aggregate ALL tab.
    /// </summary>
    private void SyncPlatformChrome(PlatformStatus platform)
    {
        if (platform is null) return;
        switch (platform.Name)
        {
            case "Twitch": _twitchActionLabel = platform.IsConnected ? "Disconnect" : "Connect"; OnPropertyChanged(nameof(TwitchActionLabel)); break;
            case "YouTube Live": _youtubeActionLabel = platform.IsConnected ? "Disconnect" : "Connect"; OnPropertyChanged(nameof(YouTubeActionLabel)); break;
            case "Kick": _kickActionLabel = platform.IsConnected ? "Disconnect" : "Connect"; OnPropertyChanged(nameof(KickActionLabel)); break;
            case "Velora": _veloraActionLabel = platform.IsConnected ? "Disconnect" : "Connect"; OnPropertyChanged(nameof(VeloraActionLabel)); break;
        }
        var tabName = platform.Name == "YouTube Live" ? "YouTube" : platform.Name;
        var tab = PlatformTabs.FirstOrDefault(item => item.Name.Equals(tabName, StringComparison.OrdinalIgnoreCase));
        if (tab is not null)
        {
            tab.Apply(platform.Health, platform.Detail);
            tab.RememberError(platform.LastError);
        }
        var all = PlatformTabs.FirstOrDefault(item => item.Name == "ALL");
        if (all is not null)
        {
            var receiving = Platforms.Any(item => item.Health == ChatLinkState.ConnectedReceiving);
            var awaiting = Platforms.Any(item => item.Health == ChatLinkState.ConnectedAwaiting);
            // ALL shows the best state across Platforms: receiving if any platform is receiving,
            // otherwise awaiting if any is awaiting, otherwise not connected. For example, Twitch
            // receiving and Kick in an error state give ALL receiving.
            all.Apply(receiving ? ChatLinkState.ConnectedReceiving : awaiting ? ChatLinkState.ConnectedAwaiting : ChatLinkState.NotConnected,
                receiving ? "Connected, receiving" : awaiting ? "Connected, awaiting chat" : "Not connected");
        }
    }

    /// <summary>
    /// Views and SendTargets both start with "ALL". SendMessageAsync relies on that position when
    /// it skips the first SendTargets entry.
    /// </summary>
    public ObservableCollection<string> Views { get; } = new() { "ALL", "Twitch", "YouTube", "Kick", "Velora" };
    public ObservableCollection<DiagnosticEvent> Diagnostics { get; } = [];
    /// <summary>
    /// The tabs include the aggregate ALL entry and use the short name "YouTube".
    /// </summary>
    public ObservableCollection<PlatformStatus> PlatformTabs { get; } = new()
    {
        new("ALL", "☷", "#00F3FF", "", "All connected chat", "avares://NeonMultistream.Avalonia/Assets/all-chat.png"),
        new("Twitch", "TW", "#9146FF", "", "Twitch chat", "avares://NeonMultistream.Avalonia/Assets/twitch.png"),
        new("YouTube", "YT", "#FF3D45", "", "YouTube Live chat", "avares://NeonMultistream.Avalonia/Assets/youtube.png"),
        new("Kick", "K", "#53FC18", "", "Kick chat", "avares://NeonMultistream.Avalonia/Assets/kick-logo.png"),
        new("Velora", "V", "#E2AF00", "", "Velora chat", "avares://NeonMultistream.Avalonia/Assets/velora-chat.png")
    };
    public ObservableCollection<string> SendTargets { get; } = new() { "ALL", "Twitch", "YouTube", "Kick", "Velora" };
    /// <summary>
    /// Order matters: TwitchIcon, YouTubeIcon, KickIcon and VeloraIcon read these entries by index
    /// 0 to 3.
    /// </summary>
    public ObservableCollection<PlatformStatus> Platforms { get; } = new()
    {
        new("Twitch", "TW", "#9146FF", "READ", "Public read mode; link Twitch to send", "avares://NeonMultistream.Avalonia/Assets/twitch.png"),
        new("YouTube Live", "YT", "#FF3D45", "LINK", "Connect through NeonLogin", "avares://NeonMultistream.Avalonia/Assets/youtube.png"),
        new("Kick", "K", "#53FC18", "LINK", "Connect through NeonLogin", "avares://NeonMultistream.Avalonia/Assets/kick-logo.png"),
        new("Velora", "V", "#E2AF00", "READ", "Public channel chat", "avares://NeonMultistream.Avalonia/Assets/velora-chat.png")
    };
    /// <summary>
    /// Seed rows shown until a session is applied. ClearPreviewMessages removes those whose
    /// IsPreview is set.
    /// </summary>
    public ObservableCollection<ChatMessage> Messages { get; } = new()
    {
        new("Neon Test", "Twitch", "#9146FF", "Welcome to the Avalonia beta shell.", true),
        new("System", "Neon", "#00F3FF", "Connector services will be migrated behind shared contracts.", true),
        new("NightOwlCrew", "YouTube Live", "#FF3D45", "The current Electron client remains the stable release.", true)
    };

    private string _activeView = "ALL";
    private string _channelInput = "";
    private string _connectionStatus = "Not connected";
    private string _veloraChannelInput = "";
    private string _veloraStatus = "Not connected";
    private string _kickChannelInput = "";
    private string _kickStatus = "Not connected";
    private string _youtubeStatus = "Sign in through NeonLogin to connect";
    private string _messageInput = "";
    private string _sendTarget = "ALL";
    private string _sendStatus = "Plain text routes to every authorized connected platform.";
    private string _connectorNotice = "No connector notices yet.";
    private string _twitchActionLabel = "Connect";
    private string _youtubeActionLabel = "Connect";
    private string _kickActionLabel = "Connect";
    private string _veloraActionLabel = "Connect";
    /// <summary>
    /// The connectors and the login service are field initializers, so they exist before the
    /// constructor subscribes to their events.
    /// </summary>
    private readonly TwitchPublicChatConnector _twitch = new();
    private readonly VeloraPublicChatConnector _velora = new();
    private readonly KickPublicChatConnector _kick = new();
    private readonly NeonLoginSessionService _login = new();
    /// <summary>
    /// Compares case-insensitively, so hiding "Twitch:Someone" also hides "Twitch:someone".
    /// </summary>
    private readonly HashSet<string> _locallyHiddenUsers = new(StringComparer.OrdinalIgnoreCase);
    private readonly OverlayServer _overlayServer = new();
    /// <summary>
    /// One-shot flag consumed by ClearPreviewMessages.
    /// </summary>
    private bool _previewMessagesVisible = true;

    public string ActiveView
    {
        get => _activeView;
        set { if (_activeView == value) return; _activeView = value; OnPropertyChanged(); }
    }
    public bool IsCompactMode
    {
        get => _isCompactMode;
        // Compact mode feeds many derived properties, so this setter raises each of them. Any new
        // property that reads IsCompactMode must be added to this list.
        set
        {
            if (_isCompactMode == value) return;
            _isCompactMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSidebarVisible));
            OnPropertyChanged(nameof(IsSidebarExpanded));
            OnPropertyChanged(nameof(IsSidebarRailVisible));
            OnPropertyChanged(nameof(CompactModeLabel));
            OnPropertyChanged(nameof(IsToolbarHintVisible));
            OnPropertyChanged(nameof(IsWorkspaceToolbarVisible));
            OnPropertyChanged(nameof(IsSendStatusVisible));
            OnPropertyChanged(nameof(DiagnosticsLabel));
            OnPropertyChanged(nameof(BrandTitle));
        }
    }
    public string BrandTitle => IsCompactMode ? "Neon" : "Neon MultiStream Chat";
    public bool IsWorkspaceToolbarVisible => !IsCompactMode;
    /// <summary>
    /// In compact mode the status line still appears while it holds something other than the
    /// default hint.
    /// </summary>
    public bool IsSendStatusVisible => !IsCompactMode || _sendStatusImportant;
    public bool IsDiagnosticsOpen
    {
        get => _isDiagnosticsOpen;
        set { if (_isDiagnosticsOpen == value) return; _isDiagnosticsOpen = value; OnPropertyChanged(); OnPropertyChanged(nameof(DiagnosticsLabel)); }
    }
    public string DiagnosticsLabel => IsCompactMode ? (IsDiagnosticsOpen ? "Hide" : "Log") : (IsDiagnosticsOpen ? "Hide diagnostics" : "Diagnostics");
    public bool IsSidebarVisible => !IsCompactMode;
    public bool IsSidebarCollapsed
    {
        get => _isSidebarCollapsed;
        // Private: only the toggle command and successful connects change it.
        private set
        {
            if (_isSidebarCollapsed == value) return;
            _isSidebarCollapsed = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSidebarExpanded));
            OnPropertyChanged(nameof(IsSidebarRailVisible));
        }
    }
    public bool IsSidebarExpanded => IsSidebarVisible && !IsSidebarCollapsed;
    public bool IsSidebarRailVisible => IsSidebarVisible && IsSidebarCollapsed;
    public string CompactModeLabel => IsCompactMode ? "Full" : "Compact";
    public bool IsToolbarHintVisible => !IsCompactMode;
    private bool _showHeaderTextActions = true;
    public bool ShowHeaderTextActions => _showHeaderTextActions;
    public bool ShowHeaderOverflow => !_showHeaderTextActions;
    /// <summary>
    /// Switches the header between text actions and the overflow menu. The two exposed properties
    /// are always opposites, so both are raised together.
    /// </summary>
    public void SetHeaderOverflow(bool overflow)
    {
        var showText = !overflow;
        if (_showHeaderTextActions == showText) return;
        _showHeaderTextActions = showText;
        OnPropertyChanged(nameof(ShowHeaderTextActions));
        OnPropertyChanged(nameof(ShowHeaderOverflow));
    }
    public IEnumerable<PlatformStatus> HeaderPlatforms => PlatformTabs.Where(item => item.Name != "ALL");
    public string ChannelInput { get => _channelInput; set { if (_channelInput == value) return; _channelInput = value; OnPropertyChanged(); } }
    public string ConnectionStatus { get => _connectionStatus; private set { if (_connectionStatus == value) return; _connectionStatus = value; OnPropertyChanged(); } }
    public ICommand SelectViewCommand { get; }
    public ICommand ConnectTwitchCommand { get; }
    public ICommand TwitchActionCommand { get; }
    public ICommand DisconnectTwitchCommand { get; }
    public ICommand ConnectVeloraCommand { get; }
    public ICommand VeloraActionCommand { get; }
    public ICommand DisconnectVeloraCommand { get; }
    public ICommand ConnectKickCommand { get; }
    public ICommand KickActionCommand { get; }
    public ICommand DisconnectKickCommand { get; }
    public ICommand SignInCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand ConnectYouTubeCommand { get; }
    public ICommand YouTubeActionCommand { get; }
    public ICommand DisconnectYouTubeCommand { get; }
    public ICommand SendMessageCommand { get; }
    public ICommand ReconnectTwitchCommand { get; }
    public ICommand ToggleCompactModeCommand { get; }
    public ICommand ToggleDiagnosticsCommand { get; }
    public ICommand ToggleSidebarCollapseCommand { get; }
    public ICommand ReconnectKickCommand { get; }
    public ICommand ConnectChatsCommand { get; }
    public ICommand ClearChatCommand { get; }
    public bool IsTwitchReconnectVisible => !string.IsNullOrWhiteSpace(_twitchReconnectUrl);
    public bool IsKickReconnectVisible => _kickReconnectNeeded && !string.IsNullOrWhiteSpace(_kick.ReconnectUrl);
    public string VeloraChannelInput { get => _veloraChannelInput; set { if (_veloraChannelInput == value) return; _veloraChannelInput = value; OnPropertyChanged(); } }
    public string VeloraStatus { get => _veloraStatus; private set { if (_veloraStatus == value) return; _veloraStatus = value; OnPropertyChanged(); } }
    public string TwitchActionLabel => _twitchActionLabel;
    public string YouTubeActionLabel => _youtubeActionLabel;
    public string KickActionLabel => _kickActionLabel;
    public string VeloraActionLabel => _veloraActionLabel;
    public string KickChannelInput { get => _kickChannelInput; set { if (_kickChannelInput == value) return; _kickChannelInput = value; OnPropertyChanged(); } }
    public string KickStatus { get => _kickStatus; private set { if (_kickStatus == value) return; _kickStatus = value; OnPropertyChanged(); } }
    public string YouTubeStatus { get => _youtubeStatus; private set { if (_youtubeStatus == value) return; _youtubeStatus = value; OnPropertyChanged(); } }
    public string MessageInput { get => _messageInput; set { if (_messageInput == value) return; _messageInput = value; OnPropertyChanged(); } }
    public string SendTarget { get => _sendTarget; set { if (_sendTarget == value) return; _sendTarget = value; OnPropertyChanged(); } }
    public string SendStatus
    {
        get => _sendStatus;
        private set
        {
            if (_sendStatus == value) return;
            // The value is sanitized before it is stored, while the equality check above compares
            // the raw value with the stored text.
            _sendStatus = ConnectorDiagnostics.Sanitize(value);
            // Any text except the default hint beginning "Plain text routes" marks the status
            // important, which keeps it visible in compact mode.
            _sendStatusImportant = !_sendStatus.StartsWith("Plain text routes", StringComparison.Ordinal);
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSendStatusVisible));
        }
    }

    public string ConnectorNotice { get => _connectorNotice; private set { if (_connectorNotice == value) return; _connectorNotice = value; OnPropertyChanged(); } }
    public Bitmap TwitchIcon => Platforms[0].Icon;
    public Bitmap YouTubeIcon => Platforms[1].Icon;
    public Bitmap KickIcon => Platforms[2].Icon;
    public Bitmap VeloraIcon => Platforms[3].Icon;
    public string OverlayUrl => _overlayServer.Url;
    public OverlaySettings OverlaySettings => _overlayServer.Settings;
    public string CurrentBetaVersion => BetaUpdateService.CurrentVersionLabel;
    /// <summary>
    /// Computed from _login.Current and not raised on its own. The sign-in, sign-out and restore
    /// paths raise it explicitly after the session changes.
    /// </summary>
    public string AccountStatusText => _login.Current is { } session
        ? (string.IsNullOrEmpty(session.UserName) ? "Signed in with NeonLogin" : $"Signed in as {session.UserName}")
        : "Not signed in";
    public string SignInActionLabel => _login.Current is null ? "Sign in" : "Sign in again";
    /// <summary>
    /// Clears the window's messages and the overlay's contents together.
    /// </summary>
    public void ClearOverlay() { ClearMessages(); _overlayServer.Clear(); }
    public void SaveOverlaySettings(OverlaySettings settings) => _overlayServer.UpdateSettings(settings);

    /// <summary>
    /// Disposes the overlay server first, then each connector in turn, awaiting each one before the
    /// next.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _overlayServer.Dispose();
        await _twitch.DisposeAsync();
        await _velora.DisposeAsync();
        await _kick.DisposeAsync();
        await _youtube.DisposeAsync();
    }

    /// <summary>
    /// CallerMemberName lets setters call this with no argument and still raise their own property
    /// name.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
