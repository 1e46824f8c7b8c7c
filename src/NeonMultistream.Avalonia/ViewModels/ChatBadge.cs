/*
 * Holds a chat badge's label, colour and tooltip, and loads its image in the background. A static
 * cache shares one download task per URL, compared without regard to case, across all badges.
 * Setting the image raises change notices for Image, HasImage and ShouldShow. A badge built by
 * Slideshow keeps a list of child badges, and each child points back to it. When a child's image
 * arrives the parent refreshes, and a timer steps the parent through the children that have
 * images.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace NeonMultistream.Avalonia.ViewModels;

public sealed class ChatBadge : INotifyPropertyChanged
{
    /// <summary>
    /// One client serves every badge and sends a fixed User-Agent header.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Maps each URL to its in-flight or finished download, so badges with the same URL share one
    /// download; LoadImageAsync removes null results.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> ImageCache = new(StringComparer.OrdinalIgnoreCase);
    private Bitmap? _image;
    /// <summary>
    /// Set only on badges built by Slideshow: the children it cycles through.
    /// </summary>
    private IReadOnlyList<ChatBadge>? _slideshowItems;
    /// <summary>
    /// Points a child at its slideshow, so the child's image arriving refreshes that slideshow.
    /// </summary>
    private ChatBadge? _slideshowParent;
    /// <summary>
    /// Counts ticks modulo the child count; RefreshSlideshow reduces it again modulo the number of
    /// children that have images.
    /// </summary>
    private int _slideshowIndex;
    private DispatcherTimer? _slideshowTimer;

    public ChatBadge(
        string label,
        string color,
        string? imageUrl = null,
        string? key = null,
        string? version = null,
        bool isOverflow = false,
        string? tooltip = null)
    {
        Label = label;
        Color = color;
        Key = key;
        Version = version;
        IsOverflow = isOverflow;
        Tooltip = tooltip ?? label;
        ImageUrl = imageUrl;

        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            // Runs without being awaited, so the constructor returns at once and Image is set
            // later; LoadImageAsync catches its own exceptions.
            _ = LoadImageAsync(imageUrl);
        }
    }

    public string Label { get; }
    public string Color { get; }
    public string? Key { get; }
    public string? Version { get; }
    public bool IsOverflow { get; }
    public bool IsSlideshow { get; private set; }
    public string Tooltip { get; private set; }
    public string? ImageUrl { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public Bitmap? Image
    {
        get => _image;
        private set
        {
            _image = value;
            PropertyChanged?.Invoke(this, new(nameof(Image)));
            PropertyChanged?.Invoke(this, new(nameof(HasImage)));
            PropertyChanged?.Invoke(this, new(nameof(ShouldShow)));
            // Lets a slideshow that holds this badge show the new image now instead of at the next
            // tick.
            _slideshowParent?.RefreshSlideshow();
        }
    }

    public bool HasImage => Image is not null;
    /// <summary>
    /// Overflow badges show without an image; other badges stay hidden until their image loads.
    /// </summary>
    public bool ShouldShow => HasImage || IsOverflow;

    public void SetImageUrl(string url)
    {
        // Returns early only when the URL is unchanged and the image is already loaded; the same
        // URL with no image loads again.
        if (string.Equals(ImageUrl, url, StringComparison.Ordinal) && Image is not null)
        {
            return;
        }

        ImageUrl = url;
        PropertyChanged?.Invoke(this, new(nameof(ImageUrl)));
        _ = LoadImageAsync(url);
    }

    private async Task LoadImageAsync(string url)
    {
        try
        {
            // Awaits the task stored for this URL and starts a download only if none is stored.
            var bitmap = await ImageCache.GetOrAdd(url, DownloadImageAsync);
            if (bitmap is null)
            {
                // A failed download is not kept: the next load of this image tries again.
                ImageCache.TryRemove(url, out _);
                return;
            }

            // The setter raises notices the UI binds to, so it runs on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => Image = bitmap);
            // On a slideshow badge, the current child's image then replaces the image just set.
            if (_slideshowItems is not null)
            {
                await Dispatcher.UIThread.InvokeAsync(RefreshSlideshow);
            }
        }
        catch (Exception)
        {
            // Keep text-only fallback.
        }
    }

    private static async Task<Bitmap?> DownloadImageAsync(string url)
    {
        try
        {
            // Copies the whole response into memory and rewinds it, so Bitmap decodes from
            // position zero; any failure returns null.
            await using var stream = await Http.GetStreamAsync(url);
            await using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            memory.Position = 0;
            return new Bitmap(memory);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NeonMultistream-Avalonia-Beta/0.1");
        return client;
    }

    public static ChatBadge Overflow(string label, string tooltip) =>
        new(label, "#283044", isOverflow: true, tooltip: tooltip);

    public static ChatBadge Slideshow(IEnumerable<ChatBadge> badges)
    {
        // ToList copies the children, so later changes to the source do not reach the slideshow.
        var slideshow = new ChatBadge(
            "Velora badges",
            "#E2AF00",
            tooltip: "Velora current and entitled badges")
        {
            IsSlideshow = true,
            _slideshowItems = badges.ToList()
        };

        foreach (var item in slideshow._slideshowItems)
        {
            item._slideshowParent = slideshow;
        }

        // Ticks every 2.5 seconds until StopSlideshow; the refresh that follows shows a child that
        // already has an image, if there is one.
        slideshow._slideshowTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.5)
        };
        slideshow._slideshowTimer.Tick += (_, _) => slideshow.AdvanceSlideshow();
        slideshow._slideshowTimer.Start();
        slideshow.RefreshSlideshow();
        return slideshow;
    }

    /// Stops the slideshow once its message leaves the chat, so its timer no longer keeps it alive.
    public void StopSlideshow() => _slideshowTimer?.Stop();

    private void AdvanceSlideshow()
    {
        if (_slideshowItems is null || _slideshowItems.Count == 0)
        {
            return;
        }

        // Example: with 3 children the index runs 0, 1, 2, 0.
        _slideshowIndex = (_slideshowIndex + 1) % _slideshowItems.Count;
        RefreshSlideshow();
    }

    private void RefreshSlideshow()
    {
        if (_slideshowItems is null || _slideshowItems.Count == 0)
        {
            return;
        }

        // Only children with loaded images take part; with none, the current image and tooltip
        // stay.
        var itemsWithImages = _slideshowItems.Where(b => b.Image is not null).ToList();
        if (itemsWithImages.Count == 0)
        {
            return;
        }
        // Example: 5 children, 2 of them with images, index 3 picks the second of those (3 % 2 =
        // 1).
        var current = itemsWithImages[_slideshowIndex % itemsWithImages.Count];
        // Writes the field and raises the notices here instead of going through the setter, which
        // would also call a parent slideshow.
        _image = current.Image;
        PropertyChanged?.Invoke(this, new(nameof(Image)));
        PropertyChanged?.Invoke(this, new(nameof(HasImage)));
        PropertyChanged?.Invoke(this, new(nameof(ShouldShow)));
        Tooltip = current.Tooltip;
        PropertyChanged?.Invoke(this, new(nameof(Tooltip)));
    }
}
