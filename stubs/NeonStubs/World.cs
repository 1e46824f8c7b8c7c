// Stand-in state: the NeonLogin account and the tokens it issued, the announced beta version, and every platform's chat.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NeonStubs;

public sealed class Account
{
    public string Username { get; set; } = "NeonTester";
    public string TwitchLogin { get; set; } = "neontester";
    public string KickSlug { get; set; } = "neontester";
    public string KickUsername { get; set; } = "NeonTester";
    public string VeloraUsername { get; set; } = "neontester";
    public bool ApproveSignIn { get; set; } = true;
    public bool TwitchCanSend { get; set; } = true;
    public bool KickCanSend { get; set; } = true;
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;
    [JsonPropertyName("youtube_live")]
    public bool YouTubeLive { get; set; } = true;

    public object User => new { username = Username, twitch_login = TwitchLogin, kick_slug = KickSlug, kick_username = KickUsername, velora_username = VeloraUsername };
}

public sealed record IssuedToken(string Kind, DateTimeOffset Expires, string Session);

public sealed class WorldState
{
    public Account Account { get; set; } = new();
    public Dictionary<string, IssuedToken> Tokens { get; set; } = [];
    public string Version { get; set; } = "0.1.0";
}

public sealed record ChatPost(string Id, string Platform, string Channel, string Author, string Text, string? Color, JsonArray? Badges, string? Event, DateTimeOffset At);

public sealed class World
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly string _path;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, List<ChatPost>> _chats = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _channelIds = new(StringComparer.OrdinalIgnoreCase);

    public World(string folder)
    {
        _path = Path.Combine(folder, "world.json");
        State = File.Exists(_path) ? JsonSerializer.Deserialize<WorldState>(File.ReadAllText(_path), Json) ?? new() : new();
    }

    public WorldState State { get; private set; }
    public Account Account => State.Account;
    public event Action<ChatPost>? Posted;

    public void Update(Action<WorldState> change)
    {
        lock (_gate)
        {
            change(State);
            File.WriteAllText(_path, JsonSerializer.Serialize(State, Json));
        }
    }

    /// Applies the fields a JSON object names to the account.
    public void SetAccount(JsonObject fields)
    {
        var merged = JsonSerializer.SerializeToNode(Account, Json)!.AsObject();
        foreach (var (name, value) in fields) merged[name] = value?.DeepClone();
        Update(state => state.Account = merged.Deserialize<Account>(Json)!);
    }

    public string Issue(string kind, TimeSpan lifetime, string session = "")
    {
        var token = kind + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        Update(state => state.Tokens[token] = new IssuedToken(kind, DateTimeOffset.UtcNow + lifetime, session.Length > 0 ? session : token));
        return token;
    }

    public IssuedToken? Check(string? token, string kind)
    {
        lock (_gate)
            return token is not null && State.Tokens.TryGetValue(token, out var issued) && issued.Kind == kind && issued.Expires > DateTimeOffset.UtcNow ? issued : null;
    }

    public void Revoke(string token) => Update(state => state.Tokens.Remove(token));

    /// The session a request's Bearer token belongs to, or null.
    public IssuedToken? Bearer(HttpRequest request, string kind)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Check(header[7..].Trim(), kind) : null;
    }

    public bool ChannelExists(string platform, string channel) => _chats.ContainsKey(Key(platform, channel)) || platform switch
    {
        "twitch" => channel.Equals(Account.TwitchLogin, StringComparison.OrdinalIgnoreCase),
        "kick" => channel.Equals(Account.KickSlug, StringComparison.OrdinalIgnoreCase),
        "velora" => channel.Equals(Account.VeloraUsername, StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    public int ChannelId(string platform, string channel) => _channelIds.GetOrAdd(Key(platform, channel), _ => 1000 + _channelIds.Count);

    public ChatPost Post(string platform, string channel, string author, string text, string? color = null, JsonArray? badges = null, string? eventType = null)
    {
        var post = new ChatPost(Guid.NewGuid().ToString("N"), platform, channel.ToLowerInvariant(), author, text, color, badges, eventType, DateTimeOffset.UtcNow);
        var history = _chats.GetOrAdd(Key(platform, channel), _ => []);
        lock (history) history.Add(post);
        Posted?.Invoke(post);
        return post;
    }

    public IReadOnlyList<ChatPost> History(string platform, string channel)
    {
        if (!_chats.TryGetValue(Key(platform, channel), out var history)) return [];
        lock (history) return history.ToList();
    }

    private static string Key(string platform, string channel) => platform + "/" + channel.Trim().TrimStart('#', '@');
}
