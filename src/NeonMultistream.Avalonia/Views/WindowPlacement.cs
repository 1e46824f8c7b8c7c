namespace NeonMultistream.Avalonia.Views;

/// The main window's position and size; each mode (full, compact) keeps its own last size.
public sealed record WindowPlacement(
    int X,
    int Y,
    int Width,
    int Height,
    bool Compact,
    int FullWidth,
    int FullHeight,
    int CompactWidth,
    int CompactHeight)
{
    public static WindowPlacement Default { get; } = new(-1, -1, 1180, 760, false, 1180, 760, 380, 640);

    public WindowPlacement Remember(int x, int y, int width, int height) => Compact
        ? this with { X = x, Y = y, Width = width, Height = height, CompactWidth = width, CompactHeight = height }
        : this with { X = x, Y = y, Width = width, Height = height, FullWidth = width, FullHeight = height };

    public WindowPlacement ToggleCompact(int x, int y, int width, int height)
    {
        var current = Remember(x, y, width, height);
        return current.Compact
            ? current with { Compact = false, Width = current.FullWidth, Height = current.FullHeight }
            : current with { Compact = true, Width = current.CompactWidth, Height = current.CompactHeight };
    }

    /// The area is in pixels, the size in DIPs; the result keeps the window on the area, no smaller than the minimum.
    public static (int X, int Y, int Width, int Height) ClampToScreen(
        int x, int y, int width, int height,
        int areaX, int areaY, int areaWidth, int areaHeight,
        int minWidth, int minHeight, double scaling)
    {
        var scale = scaling > 0 ? scaling : 1;
        width = Math.Max(minWidth, Math.Min(width, (int)(areaWidth / scale)));
        height = Math.Max(minHeight, Math.Min(height, (int)(areaHeight / scale)));
        if (x < 0 || y < 0) return (x, y, width, height);
        x = Math.Max(areaX, Math.Min(x, areaX + areaWidth - (int)(width * scale)));
        y = Math.Max(areaY, Math.Min(y, areaY + areaHeight - (int)(height * scale)));
        return (x, y, width, height);
    }
}
