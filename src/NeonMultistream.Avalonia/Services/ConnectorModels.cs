/*
 * Immutable records for connector media links with optional start and end positions, and labeled
 * badges with a default color.
 */
namespace NeonMultistream.Avalonia.Services;

public sealed record ConnectorMedia(string Url, string Alt, int? Start = null, int? End = null);

public sealed record ConnectorBadge(
    string Label,
    string Color = "#283044",
    string? Url = null,
    string? Key = null,
    string? Version = null);
