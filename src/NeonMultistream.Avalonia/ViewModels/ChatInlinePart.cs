/*
 * Holds one piece of a chat message's inline content, which is plain text, a link or a media item,
 * along with flags the view can bind to when choosing how to draw it. When the part has media, it
 * subscribes to that media's change notifications. It then re-raises IsPlainText and IsMediaLoaded
 * once the image arrives.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace NeonMultistream.Avalonia.ViewModels;

public sealed class ChatInlinePart : INotifyPropertyChanged
{
    public ChatInlinePart(string? text, ChatMedia? media, string? url = null)
    {
        Text = text;
        Media = media;
        Url = url;
        if (Media is not null)
        {
            Media.PropertyChanged += MediaPropertyChanged;
        }
    }

    public string? Text { get; }
    public ChatMedia? Media { get; }
    public string? Url { get; }
    public bool IsText => Media is null;
    /// <summary>
    /// Media whose image has not loaded yet also counts as plain text, so its alt text can show
    /// until HasImage becomes true.
    /// </summary>
    public bool IsPlainText => IsText && !IsLink || IsMedia && !IsMediaLoaded;
    public bool IsLink => !string.IsNullOrWhiteSpace(Url);
    public System.Windows.Input.ICommand? OpenCommand => IsLink
        ? new RelayCommand(_ => Process.Start(new ProcessStartInfo
        {
            FileName = Url,
            UseShellExecute = true
        }))
        : null;
    public bool IsMedia => Media is not null;
    public bool IsMediaLoaded => Media?.HasImage == true;
    public string DisplayText => IsText ? Text ?? string.Empty : Media?.Alt ?? string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public static ChatInlinePart TextPart(string text) => new(text, null);

    public static ChatInlinePart MediaPart(ChatMedia media) => new(null, media);

    /// <summary>
    /// The URL serves as both the shown text and the link target.
    /// </summary>
    public static ChatInlinePart LinkPart(string url) => new(url, null, url);

    private void MediaPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is nameof(ChatMedia.HasImage) or nameof(ChatMedia.Image))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlainText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMediaLoaded)));
        }
    }
}
