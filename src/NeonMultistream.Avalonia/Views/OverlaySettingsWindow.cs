/*
 * Builds, in code, a fixed-width dialog for editing the view model's overlay settings. The
 * constructor loads each current setting into a combo box, slider, numeric box or check box and
 * lays them out as labelled rows. Nothing is written to the settings object until Save runs, so
 * Cancel, which only closes the window, leaves it untouched. Save copies every control's value
 * onto that same object, falls back to a default for any empty or unparsable selection, passes the
 * object to the view model to persist, and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Views;

public sealed class OverlaySettingsWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Taken from the view model and changed in place by Save, then handed back to
    /// SaveOverlaySettings.
    /// </summary>
    private readonly OverlaySettings _settings;
    private readonly ComboBox _theme;
    private readonly ComboBox _fade;
    private readonly Slider _fontSize;
    private readonly ComboBox _maxMessages;
    private readonly ComboBox _direction;
    private readonly NumericUpDown _columnWidth;
    private readonly ComboBox _position;
    private readonly CheckBox _badges;
    private readonly CheckBox _platforms;
    private readonly CheckBox _timestamps;
    private readonly CheckBox _alwaysOnTop;

    public OverlaySettingsWindow(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
        _settings = viewModel.OverlaySettings;
        Title = "OBS Overlay Settings";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#101521");
        // Select falls back to the first item when the stored value is not in the list, so an
        // unknown theme opens showing "horizontal".
        _theme = Select(["horizontal", "vertical-clean", "glass", "clean", "glow", "solid"], _settings.Theme);
        // The number is turned into a string so it can match one of the string items; a stored 15
        // matches nothing, so "0" is shown.
        _fade = Select(["0", "10", "20", "30", "60"], _settings.FadeSeconds.ToString());
        // Snapping to ticks of 1 keeps the slider on whole sizes from 12 to 32.
        _fontSize = new Slider { Minimum = 12, Maximum = 32, Value = _settings.FontSize, TickFrequency = 1, IsSnapToTickEnabled = true };
        _maxMessages = Select(["4", "6", "8", "12", "20"], _settings.MaxMessages.ToString());
        _direction = Select(["bottom-up", "top-down"], _settings.Direction);
        // The range is 240 to 600 in steps of 10; Save reads this nullable value back.
        _columnWidth = new NumericUpDown { Minimum = 240, Maximum = 600, Increment = 10, Value = _settings.ColumnWidth };
        _position = Select(["left", "right", "bottom", "top"], _settings.Position);
        _badges = new CheckBox { Content = "Show author and subscriber badges", IsChecked = _settings.ShowBadges };
        _platforms = new CheckBox { Content = "Show platform labels", IsChecked = _settings.ShowPlatformIcons };
        _timestamps = new CheckBox { Content = "Show timestamps", IsChecked = _settings.ShowTimestamps };
        _alwaysOnTop = new CheckBox { Content = "Keep pop-out overlay on top", IsChecked = _settings.AlwaysOnTop };
        var container = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        container.Children.Add(new TextBlock { Text = "OBS OVERLAY", Foreground = Brush.Parse("#00F3FF"), FontWeight = FontWeight.Bold, FontSize = 11 });
        container.Children.Add(new TextBlock { Text = "These settings are shared by the beta pop-out and its OBS Browser Source URL.", Foreground = Brush.Parse("#AAB4C7"), TextWrapping = TextWrapping.Wrap });
        container.Children.Add(Row("Theme style", _theme));
        container.Children.Add(Row("Message fade time", _fade));
        container.Children.Add(Row("Font size", _fontSize));
        container.Children.Add(Row("Maximum messages", _maxMessages));
        container.Children.Add(Row("Chat flow direction", _direction));
        container.Children.Add(Row("Maximum width", _columnWidth));
        container.Children.Add(Row("Position", _position));
        container.Children.Add(new TextBlock { Text = "VISIBLE ELEMENTS", Foreground = Brush.Parse("#00F3FF"), FontWeight = FontWeight.Bold, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
        container.Children.Add(_badges);
        container.Children.Add(_platforms);
        container.Children.Add(_timestamps);
        container.Children.Add(_alwaysOnTop);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Close();
        var save = new Button { Content = "Save settings", Background = Brush.Parse("#00C9E8"), Foreground = Brush.Parse("#041016"), FontWeight = FontWeight.Bold };
        save.Click += Save;
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        container.Children.Add(actions);
        Content = container;
    }

    private static ComboBox Select(IEnumerable<string> values, string selected)
    {
        // The list is materialised so the items can be matched against the stored string; when
        // nothing matches, SelectedItem is left null.
        var box = new ComboBox { ItemsSource = values.ToList(), SelectedItem = selected, MinWidth = 220 };
        // This guarantees a selection whenever the list has items, so Save's fallbacks only apply
        // if a selection is somehow cleared.
        if (box.SelectedItem is null) box.SelectedIndex = 0;
        return box;
    }

    private static Control Row(string label, Control control)
    {
        // The first column is a fixed 170 pixels for labels, so every row's control lines up in
        // the remaining star-sized column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("170,*"), ColumnSpacing = 12 };
        var text = new TextBlock { Text = label, Foreground = Brush.Parse("#C7D1E5"), VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(text);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    private void Save(object? sender, RoutedEventArgs e)
    {
        // Each combo value is read back as its string item, with a literal default used only when
        // there is no selection.
        _settings.Theme = _theme.SelectedItem?.ToString() ?? "glass";
        // The selected string is parsed back to a number, and 20 is used if parsing fails.
        _settings.FadeSeconds = int.TryParse(_fade.SelectedItem?.ToString(), out var fade) ? fade : 20;
        // The slider holds a double, so the value is rounded (for example, 17.6 becomes 18) before
        // being stored as an int.
        _settings.FontSize = (int)Math.Round(_fontSize.Value);
        _settings.MaxMessages = int.TryParse(_maxMessages.SelectedItem?.ToString(), out var maximum) ? maximum : 8;
        _settings.Direction = _direction.SelectedItem?.ToString() ?? "bottom-up";
        // The decimal is truncated by the cast, and a cleared box (null) stores 380.
        _settings.ColumnWidth = (int)(_columnWidth.Value ?? 380);
        _settings.Position = _position.SelectedItem?.ToString() ?? "left";
        // IsChecked is a nullable bool, so an indeterminate (null) state is saved as false.
        _settings.ShowBadges = _badges.IsChecked == true;
        _settings.ShowPlatformIcons = _platforms.IsChecked == true;
        _settings.ShowTimestamps = _timestamps.IsChecked == true;
        _settings.AlwaysOnTop = _alwaysOnTop.IsChecked == true;
        // Persistence runs only after every field has been assigned, so the view model receives
        // the complete set of edits in one call.
        _viewModel.SaveOverlaySettings(_settings);
        Close();
    }
}
