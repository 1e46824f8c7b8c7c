/*
 * Code-behind for a floating overlay window: named controls are looked up after the XAML loads,
 * and handlers close, drag, fade and pin the window. Copying and clearing the overlay go through
 * the MainWindowViewModel set as DataContext, and those handlers do nothing under any other
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Views;

public class OverlayWindow : Window
{
    internal Border? OverlayCard;
    internal Button? PinButton;
    internal Slider? OpacitySlider;

    public OverlayWindow()
    {
        InitializeComponent();
    }

    private void CloseOverlay(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BeginOverlayDrag(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the move, so other buttons leave the window in place.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void IgnoreHeaderPointer(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps bubbling handlers on ancestors from acting on it.
        e.Handled = true;
    }

    private void OverlayOpacityChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (OverlayCard is not null)
        {
            // The slider value is applied unscaled, so 0 hides the card and 1 makes it opaque.
            OverlayCard.Opacity = e.NewValue;
        }
    }

    private async void CopyOverlayLink(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(viewModel.OverlayUrl);
        }
    }

    private void ClearOverlay(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ClearOverlay();
        }
    }

    private void ToggleAlwaysOnTop(object? sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        // The label follows the new state: "Pin" while topmost, "Float" otherwise.
        PinButton!.Content = Topmost ? "Pin" : "Float";
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        OverlayCard = this.FindNameScope()?.Find<Border>("OverlayCard");
        PinButton = this.FindNameScope()?.Find<Button>("PinButton");
        OpacitySlider = this.FindNameScope()?.Find<Slider>("OpacitySlider");
    }
}
