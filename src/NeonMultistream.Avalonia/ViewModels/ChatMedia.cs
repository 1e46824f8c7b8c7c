/*
 * Loads one image for a chat message, and if the data has more than one frame it plays it as an
 * animation. A UI-thread timer swaps Image and sets its interval from each frame's duration.
 * Nothing is fetched until LoadAsync runs. StopAnimation stops a running timer and sets a flag
 * that keeps a later load from starting one. Any failure leaves Image null, so the text fallback
 * stays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace NeonMultistream.Avalonia.ViewModels;

public sealed class ChatMedia : INotifyPropertyChanged
{
    private static readonly HttpClient Http = new();
    private Bitmap? _image;
    private IReadOnlyList<AnimatedFrame>? _frames;
    private DispatcherTimer? _animationTimer;
    private int _frameIndex;
    /// <summary>
    /// Checked when the timer is created, so a load that finishes after StopAnimation never starts
    /// it.
    /// </summary>
    private bool _stopped;

    public ChatMedia(string url, string alt, int? start = null, int? end = null)
    {
        Url = url;
        Alt = alt;
        Start = start;
        End = end;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Url { get; }
    public string Alt { get; }
    public int? Start { get; }
    public int? End { get; }
    public Bitmap? Image
    {
        get => _image;
        private set
        {
            _image = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasImage)));
        }
    }

    public bool HasImage => Image is not null;

    public async Task LoadAsync()
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(Url);
            // An empty list for single-frame or undecodable data sends the load to the plain
            // bitmap path below.
            var frames = DecodeAnimationFrames(bytes);
            if (frames.Count > 1)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Stops the timer from an earlier load, so two timers do not swap frames at
                    // once.
                    _animationTimer?.Stop();
                    _frames = frames;
                    _frameIndex = 0;
                    Image = frames[0].Image;
                    _animationTimer = new DispatcherTimer
                    {
                        Interval = frames[0].Duration
                    };
                    _animationTimer.Tick += (_, _) =>
                    {
                        if (_frames is null || _frames.Count < 2)
                        {
                            return;
                        }

                        // Example: 4 frames run 0, 1, 2, 3, 0.
                        _frameIndex = (_frameIndex + 1) % _frames.Count;
                        var frame = _frames[_frameIndex];
                        Image = frame.Image;
                        _animationTimer.Interval = frame.Duration;
                    };
                    if (!_stopped) _animationTimer.Start();
                });
                return;
            }

            await using var memory = new MemoryStream(bytes);
            // The bitmap is decoded inside this call while memory is still open; it is disposed
            // only after the await.
            await Dispatcher.UIThread.InvokeAsync(() => Image = new Bitmap(memory));
        }
        catch (Exception)
        {
            // Keep the text fallback if the image cannot be loaded.
        }
    }

    /// Stops the animation for good once the message leaves the chat, so its timer no longer keeps it and its frames alive.
    public void StopAnimation()
    {
        _stopped = true;
        _animationTimer?.Stop();
    }

    private static IReadOnlyList<AnimatedFrame> DecodeAnimationFrames(byte[] bytes)
    {
        var frames = new List<AnimatedFrame>();
        try
        {
            using var data = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(data);
            if (codec is null || codec.FrameCount < 2)
            {
                return frames;
            }

            for (var index = 0; index < codec.FrameCount; index++)
            {
                // Decodes each frame at full image size by frame index, then re-encodes it as PNG
                // so an Avalonia Bitmap can be read from a stream.
                using var bitmap = new SKBitmap(codec.Info);
                codec.GetPixels(codec.Info, bitmap.GetPixels(), bitmap.RowBytes, new SKCodecOptions(index));
                using var image = SKImage.FromBitmap(bitmap);
                using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                using var frameStream = new MemoryStream(encoded.ToArray());
                // Frames with no positive duration get 100 ms.
                var duration = TimeSpan.FromMilliseconds(100);
                if (codec.GetFrameInfo(index, out var frameInfo) && frameInfo.Duration > 0)
                {
                    duration = TimeSpan.FromMilliseconds(frameInfo.Duration);
                }
                frames.Add(new AnimatedFrame(new Bitmap(frameStream), duration));
            }
        }
        catch
        {
            // A failure on any frame drops every frame, so the media is shown as a single bitmap
            // instead.
            frames.Clear();
        }

        return frames;
    }

    private sealed record AnimatedFrame(Bitmap Image, TimeSpan Duration);
}
