using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net;
using System.Threading;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Services;

public sealed record UserProfileCardData(
    string Platform,
    string UserName,
    string Channel,
    string ProfileUrl,
    string? AvatarUrl,
    string? Pronouns,
    string? Bio,
    string? Role,
    string? LiveStatus,
    string? FollowerCount,
    string? CreatedAt,
    IReadOnlyList<string> Badges,
    string? FollowDate,
    string? SubscriptionDate,
    string? SubscriptionTenure);

public sealed class UserProfileCardService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    public async Task<UserProfileCardData> LoadAsync(ChatMessage message, CancellationToken cancellationToken = default)
    {
        var platform = message.Platform;
        var userName = message.Author.Trim();
        var channel = message.Channel.Trim().TrimStart('@', '#');
        var badges = message.Badges
            .Select(badge => badge.Tooltip)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();

        if (platform.Equals("Velora", StringComparison.OrdinalIgnoreCase))
        {
            var login = userName.TrimStart('@');
            using var response = await Http.GetAsync($"https://api.velora.tv/api/users/{Uri.EscapeDataString(login)}", cancellationToken);
            response.EnsureSuccessStatusCode();
            var profile = await response.Content.ReadFromJsonAsync<VeloraProfile>(cancellationToken)
                ?? throw new InvalidOperationException("Velora returned an empty profile.");
            var badgeNames = profile.Badges?.Select(badge => badge.Name ?? badge.Slug ?? "").Where(value => value.Length > 0).ToArray() ?? [];
            if (badgeNames.Length > 0)
            {
                badges = badgeNames;
            }

            var stream = profile.StreamInfo;
            var live = profile.IsLive == true
                ? $"Live{(string.IsNullOrEmpty(stream?.CategoryName) ? "" : $" · {stream!.CategoryName}")}"
                : "Offline";

            return new UserProfileCardData(
                "Velora",
                profile.DisplayName ?? profile.Username ?? userName,
                channel,
                $"https://velora.tv/{Uri.EscapeDataString(profile.Username ?? login)}",
                profile.AvatarUrl,
                profile.PronounsShort ?? profile.Pronouns,
                StripMarkup(profile.Bio),
                profile.Role,
                live,
                profile.FollowerCount?.ToString("N0"),
                FormatDate(profile.CreatedAt),
                badges,
                "Not exposed by Velora profile data",
                "Not exposed by Velora profile data",
                null);
        }

        if (platform.Equals("Twitch", StringComparison.OrdinalIgnoreCase))
        {
            return new UserProfileCardData(
                "Twitch",
                userName,
                channel,
                $"https://twitch.tv/{Uri.EscapeDataString(userName)}",
                null,
                null,
                null,
                null,
                "Live chat connected",
                null,
                null,
                badges,
                "Unavailable from Twitch chat metadata",
                "Unavailable from Twitch chat metadata",
                message.SubscriptionMonths is > 0 ? $"{message.SubscriptionMonths} month{(message.SubscriptionMonths == 1 ? "" : "s")} shown by Twitch" : null);
        }

        return new UserProfileCardData(platform, userName, channel, string.Empty, null, null, null, null, null, null, null, badges, "Unavailable", "Unavailable", null);
    }

    private static string? StripMarkup(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var stripped = System.Text.RegularExpressions.Regex.Replace(value, "<[^>]+>", " ");
        var decoded = WebUtility.HtmlDecode(stripped);
        return System.Text.RegularExpressions.Regex.Replace(decoded, "\\s+", " ").Trim();
    }

    private static string? FormatDate(string? value) =>
        DateTimeOffset.TryParse(value, out var date) ? date.ToLocalTime().ToString("MMM d, yyyy") : null;

    private sealed class VeloraProfile
    {
        public string? Username { get; set; }
        public string? DisplayName { get; set; }
        public string? AvatarUrl { get; set; }
        public string? Bio { get; set; }
        public string? Role { get; set; }
        public int? FollowerCount { get; set; }
        public string? CreatedAt { get; set; }
        public string? Pronouns { get; set; }
        public string? PronounsShort { get; set; }
        public bool? IsLive { get; set; }
        public VeloraStreamInfo? StreamInfo { get; set; }
        public List<VeloraBadge>? Badges { get; set; }
    }

    private sealed class VeloraStreamInfo
    {
        public string? CategoryName { get; set; }
    }

    private sealed class VeloraBadge
    {
        public string? Name { get; set; }
        public string? Slug { get; set; }
    }
}

public sealed class VeloraPublicChatConnector : IAsyncDisposable
{
    public event Action<ConnectorChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;

    public Task ConnectAsync(string channel) => throw NotWired("chat_poll");
    public Task SendAsync(string text, NeonLoginSession session) => throw NotWired("chat_send");

    public Task DisconnectAsync()
    {
        StatusChanged?.Invoke("Not connected");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private ConnectorFailureException NotWired(string operation)
    {
        _ = MessageReceived;
        return new("Velora", operation, "not_wired", Models.ChatLinkState.ChatSendNotWired, "Velora chat is not wired yet.");
    }
}
