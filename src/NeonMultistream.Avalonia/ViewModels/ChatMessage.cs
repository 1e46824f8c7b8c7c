/*
 * Represents one chat message for display and turns its text into a sequence of inline parts.
 * BuildInlineParts splits Text into text, link and media parts using the Media collection. Kick
 * media are placed by character offsets, and other platforms' media by matching
 * whitespace-separated tokens to offsets or emote codes; media it cannot place go to
 * UnmatchedMedia. AddTextParts further splits each text run at http or https URLs, and
 * BuildBadgeDisplay separately derives BadgeDisplay from Badges. Both builders clear their output
 * first, so they can be rerun after Media or Badges change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Media.Imaging;

namespace NeonMultistream.Avalonia.ViewModels;

public sealed class ChatMessage : INotifyPropertyChanged
{
    private bool _isVisible = true;

    public ChatMessage(
        string author,
        string platform,
        string accent,
        string text,
        bool isPreview = false,
        string? authorColor = null,
        string? channel = null,
        Bitmap? platformIcon = null,
        IEnumerable<ChatBadge>? badges = null,
        string? eventType = null,
        int? subscriptionMonths = null)
    {
        // Uses the local clock at construction, not any time carried by the message.
        TimeLabel = DateTime.Now.ToString("HH:mm");
        Author = author;
        Platform = platform;
        Accent = accent;
        Text = text;
        Channel = channel ?? string.Empty;
        PlatformIcon = platformIcon;
        AuthorColor = authorColor ?? accent;
        EventType = eventType;
        SubscriptionMonths = subscriptionMonths;
        IsPreview = isPreview;
        Media = new ObservableCollection<ChatMedia>();
        InlineParts = new ObservableCollection<ChatInlinePart>();
        UnmatchedMedia = new ObservableCollection<ChatMedia>();
        Badges = new ObservableCollection<ChatBadge>(badges ?? Array.Empty<ChatBadge>());
        BadgeDisplay = new ObservableCollection<ChatBadge>();
        // Media is still empty here, so this first build yields only text and link parts; inline
        // media need another call after Media is filled.
        BuildInlineParts();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string TimeLabel { get; }
    public string Author { get; }
    public string Platform { get; }
    public string Accent { get; }
    public string Text { get; }
    public string Channel { get; }

    public string ChannelLabel =>
        string.IsNullOrWhiteSpace(Channel)
            ? string.Empty
            : Platform.Equals("Velora", StringComparison.OrdinalIgnoreCase)
                ? $"@{Channel.TrimStart('@', '#')}"
                : $"#{Channel.TrimStart('@', '#')}";

    public bool HasChannel => !string.IsNullOrWhiteSpace(ChannelLabel);

    public Bitmap? PlatformIcon { get; }

    public string AuthorColor { get; }

    public string? EventType { get; }

    public int? SubscriptionMonths { get; }

    public bool IsPreview { get; }

    public ObservableCollection<ChatMedia> Media { get; }

    public ObservableCollection<ChatInlinePart> InlineParts { get; }

    public ObservableCollection<ChatMedia> UnmatchedMedia { get; }

    public ObservableCollection<ChatBadge> Badges { get; }

    public ObservableCollection<ChatBadge> BadgeDisplay { get; }

    public bool CanModerate { get; set; }

    public System.Windows.Input.ICommand? HideLocallyCommand { get; set; }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    /// <summary>
    /// On Velora, any badges collapse into one slideshow badge. Elsewhere the first five are shown
    /// and the rest become one overflow badge: seven badges give five badges plus "+2", labelled
    /// with the last two names.
    /// </summary>
    public void BuildBadgeDisplay(string platform)
    {
        BadgeDisplay.Clear();
        if (platform.Equals("Velora", StringComparison.OrdinalIgnoreCase) && Badges.Count > 0)
        {
            BadgeDisplay.Add(ChatBadge.Slideshow(Badges));
            return;
        }

        foreach (var badge in Badges.Take(5))
        {
            BadgeDisplay.Add(badge);
        }

        var overflow = Badges.Skip(5).ToList();
        if (overflow.Count > 0)
        {
            BadgeDisplay.Add(ChatBadge.Overflow(
                $"+{overflow.Count}",
                string.Join(", ", overflow.Select(badge => badge.Label))));
        }
    }

    public void BuildInlineParts()
    {
        InlineParts.Clear();
        UnmatchedMedia.Clear();
        // Only media with a non-blank Alt can be placed or listed as unmatched.
        var indexedMedia = Media
            .Where(media => !string.IsNullOrWhiteSpace(media.Alt))
            .ToList();

        // On Kick, Start and End are inclusive offsets into Text. Media are taken in Start order
        // and kept only if they begin at or after the last consumed character and the slice equals
        // Alt exactly. For example, "hi Kappa" with Start 3 and End 7 yields text "hi " then the
        // media. Media rejected on this path never reach UnmatchedMedia.
        if (Platform.Equals("Kick", StringComparison.OrdinalIgnoreCase))
        {
            var consumed = 0;
            foreach (var media in indexedMedia.OrderBy(media => media.Start))
            {
                if (media.Start is not { } start ||
                    media.End is not { } end ||
                    start < consumed ||
                    end < start ||
                    end >= Text.Length ||
                    !string.Equals(
                        Text[start..(end + 1)],
                        media.Alt,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                if (start > consumed)
                {
                    AddTextParts(Text[consumed..start]);
                }

                InlineParts.Add(ChatInlinePart.MediaPart(media));
                consumed = end + 1;
            }

            if (consumed < Text.Length)
            {
                AddTextParts(Text[consumed..]);
            }

            return;
        }

        // Media without offsets are keyed by Alt with whitespace and colons trimmed, ignoring
        // case; for duplicate codes the first one wins.
        var unindexedMedia = indexedMedia
            .Where(media => media.Start is null || media.End is null)
            .GroupBy(
                media => media.Alt.Trim().Trim(':'),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        var matched = new HashSet<ChatMedia>();
        var cursor = 0;

        // Each token is reduced to a code by trimming colons, then punctuation. For ":wave:" at
        // index 4, the code is "wave" with codeStart 5 and codeEnd 8.
        foreach (Match word in Regex.Matches(Text, @"\S+"))
        {
            var token = word.Value;
            var code = token.Trim(':').Trim(',', '.', '!', '?', ';', '(', ')', '[', ']', '{', '}');

            var codeIndex = token.IndexOf(code, StringComparison.Ordinal);
            if (codeIndex < 0)
            {
                continue;
            }

            var codeStart = word.Index + codeIndex;
            var codeEnd = codeStart + code.Length - 1;
            // A media item whose offsets exactly cover the code is preferred; the lookup by code
            // is only the fallback.
            var media = indexedMedia.FirstOrDefault(candidate =>
                candidate.Start == codeStart &&
                candidate.End == codeEnd);
            media ??= unindexedMedia.GetValueOrDefault(code);
            if (media is null)
            {
                continue;
            }

            if (word.Index > cursor)
            {
                AddTextParts(Text[cursor..word.Index]);
            }

            var before = token[..codeIndex];
            var after = token[(codeIndex + code.Length)..];
            // Punctuation left around the code stays as text, except a lone colon, which is
            // treated as part of the emote syntax and dropped.
            if (before != ":" && before.Length > 0)
            {
                AddTextParts(before);
            }

            InlineParts.Add(ChatInlinePart.MediaPart(media));
            matched.Add(media);

            if (after != ":" && after.Length > 0)
            {
                AddTextParts(after);
            }

            // Only tokens that became media advance the cursor, so unmatched tokens are emitted
            // later as part of the surrounding text run.
            cursor = word.Index + word.Length;
        }

        if (cursor < Text.Length)
        {
            AddTextParts(Text[cursor..]);
        }

        if (InlineParts.Count == 0)
        {
            AddTextParts(Text);
        }

        // Unindexed media whose code already appeared inline are not repeated, and UnmatchedMedia
        // keeps one entry per code, ignoring case.
        var consumedCodes = matched
            .Select(media => media.Alt.Trim().Trim(':'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var media in indexedMedia.Where(media => !matched.Contains(media)))
        {
            var code = media.Alt.Trim().Trim(':');
            if ((media.Start is null || media.End is null) && consumedCodes.Contains(code))
            {
                continue;
            }
            if (UnmatchedMedia.Any(existing =>
                    string.Equals(existing.Alt.Trim().Trim(':'), code, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            UnmatchedMedia.Add(media);
        }
    }

    private void AddTextParts(string text)
    {
        var cursor = 0;
        foreach (Match link in Regex.Matches(
                     text,
                     @"https?://[^\s<>]+",
                     RegexOptions.IgnoreCase))
        {
            var rawUrl = link.Value;
            var url = rawUrl.TrimEnd('.', ',', '!', '?', ';', ':', ')', ']', '}');
            if (url.Length == 0)
            {
                continue;
            }

            var suffix = rawUrl[url.Length..];
            if (link.Index > cursor)
            {
                InlineParts.Add(ChatInlinePart.TextPart(text[cursor..link.Index]));
            }

            InlineParts.Add(ChatInlinePart.LinkPart(url));
            if (suffix.Length > 0)
            {
                InlineParts.Add(ChatInlinePart.TextPart(suffix));
            }

            // The cursor moves past the whole raw match, suffix included, so that suffix is not
            // emitted twice.
            cursor = link.Index + rawUrl.Length;
        }

        if (cursor < text.Length)
        {
            InlineParts.Add(ChatInlinePart.TextPart(text[cursor..]));
        }
    }
}
