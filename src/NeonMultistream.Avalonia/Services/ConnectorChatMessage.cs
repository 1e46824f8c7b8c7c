/*
 * One chat message from a connector: platform, author, channel and text, plus optional media,
 * author colour, badges, event type and subscription months.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Win32;
using NeonMultistream.Avalonia.ViewModels;
namespace NeonMultistream.Avalonia.Services;
public sealed record ConnectorChatMessage(string Platform,string Author,string Channel,string Text,IReadOnlyList<ConnectorMedia>? Media=null,string? AuthorColor=null,IReadOnlyList<ConnectorBadge>? Badges=null,string? EventType=null,int? SubscriptionMonths=null);
