/*
 * Builds preconfigured WPF elements in code from a shared palette, icon font and app icon. Text is
 * the base that Title, Rich and Link build on. Stack and Row lay children out with a given
 * spacing, and both treat null items specially. The rest covers opening links, disabling a button
 * during async work, and formatting minute counts as readable durations.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace MelriTec.Views;

/// <summary>A few helpers for building the UI from code rather than pages of XAML.</summary>
internal static class UI
{
    public static readonly Brush Primary = Brushes.White;
    public static readonly Brush Secondary = new SolidColorBrush(Color.FromRgb(0xA8, 0xA8, 0xB0));
    public static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A));
    public static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
    public static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x30, 0xD1, 0x58));
    public static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(0x40, 0x9C, 0xFF));
    public static readonly Brush CardBackground = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x28));
    public static readonly Brush PanelBackground = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
    /// <summary>
    /// Comma-separated families give a fallback, so the second icon font is used where the first is
    /// not installed.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// One shared image loaded from the app's embedded resources, used by windows and Icon alike.
    /// </summary>
    public static BitmapImage AppIcon { get; } = new(new Uri("pack://application:,,,/Assets/AppIcon.png"));

    public static TextBlock Text(string text, double size = 14, FontWeight? weight = null, Brush? color = null,
        bool wrap = true, double bottom = 0)
    {
        // Without wrapping, overflow is cut with an ellipsis instead of spilling out. Only the
        // bottom margin is settable.
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = color ?? Primary,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Margin = new Thickness(0, 0, 0, bottom),
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
        };
    }

    /// <summary>Runs the action on the element and returns it, so an element can be set up inline.</summary>
    public static T With<T>(this T element, Action<T> setup) where T : UIElement
    {
        setup(element);
        return element;
    }

    public static TextBlock Title(string text, double size = 22) =>
        Text(text, size, FontWeights.Bold);

    /// <summary>Plain words and **emphasised** words.</summary>
    public static TextBlock Rich(string text, double size = 14, Brush? color = null)
    {
        var block = Text("", size, color: color);
        // Splitting on the marker makes odd-indexed parts the emphasised ones. For example, "a
        // **b** c" gives "a ", "b" and " c", and only "b" is semibold. An unmatched marker makes
        // everything after it semibold.
        var parts = text.Split("**");
        for (var i = 0; i < parts.Length; i++)
            block.Inlines.Add(new Run(parts[i]) { FontWeight = i % 2 == 1 ? FontWeights.SemiBold : FontWeights.Normal });
        return block;
    }

    public static TextBlock Link(string text, Uri url, double size = 13)
    {
        var link = new Hyperlink(new Run(text)) { NavigateUri = url };
        // Clicks are routed through Open, so the link opens in the system's default handler.
        link.RequestNavigate += (_, e) => Open(e.Uri.ToString());
        var block = Text("", size);
        block.Inlines.Add(link);
        return block;
    }

    /// <summary>A single icon from the system icon font, so the app looks like the rest of the machine.</summary>
    public static TextBlock Glyph(string glyph, double size = 16, Brush? color = null) =>
        new()
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = size,
            Foreground = color ?? Primary,
            VerticalAlignment = VerticalAlignment.Center
        };

    public static Button Button(string text, Action click, bool accent = false, string? glyph = null,
        double minWidth = 0, string? tip = null)
    {
        // An optional glyph goes before the label with an 8 pixel gap.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph != null)
            content.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 14,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

        var button = new Button
        {
            Content = content,
            Padding = new Thickness(14, 7, 14, 7),
            MinWidth = minWidth,
            ToolTip = tip
        };
        // The accent style is applied only if the app's resources define it; otherwise the default
        // button style stays.
        if (accent && Application.Current.TryFindResource("AccentButtonStyle") is Style style)
            button.Style = style;
        button.Click += (_, _) => click();
        return button;
    }

    public static Button Plain(string text, Action click, double size = 13)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, Foreground = Secondary, FontSize = size },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
            }
        };
        button.Click += (_, _) => click();
        return button;
    }

    public static StackPanel Stack(double spacing, params UIElement?[] items)
    {
        var stack = new StackPanel();
        // Null items are skipped, so callers can pass elements that appear only under a condition.
        foreach (var item in items.Where(i => i != null))
            Add(stack, item!, spacing);
        return stack;
    }

    public static void Add(StackPanel stack, UIElement item, double spacing)
    {
        // The first child gets no added spacing. Each later one adds the spacing on top of its
        // existing top margin. Elements that are not FrameworkElements get no spacing.
        if (stack.Children.Count > 0 && item is FrameworkElement f)
            f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + spacing, f.Margin.Right, f.Margin.Bottom);
        stack.Children.Add(item);
    }

    public static DockPanel Row(double spacing, params UIElement?[] items)
    {
        // No child stretches, so the space between the left and right groups stays empty.
        var panel = new DockPanel { LastChildFill = false };
        var trailing = new List<UIElement>();
        var fill = false;
        foreach (var item in items)
        {
            if (item == null)
            {
                // Only the first null matters: every item after it docks right, and later nulls
                // are ignored.
                fill = true;
                continue;
            }

            if (fill)
            {
                trailing.Add(item);
                continue;
            }

            if (panel.Children.Count > 0 && item is FrameworkElement f)
                f.Margin = new Thickness(spacing, 0, 0, 0);
            if (item is FrameworkElement fe)
                fe.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(item, Dock.Left);
            panel.Children.Add(item);
        }

        // Right-docked children stack inward from the right edge in the order they are added.
        // Adding the list backwards keeps the caller's order. For A, B, C: C goes rightmost, then
        // B, then A. B and C carry the left gaps, and A has none.
        for (var i = trailing.Count - 1; i >= 0; i--)
        {
            if (trailing[i] is FrameworkElement fe)
            {
                fe.Margin = new Thickness(i > 0 ? spacing : 0, 0, 0, 0);
                fe.VerticalAlignment = VerticalAlignment.Center;
            }

            DockPanel.SetDock(trailing[i], Dock.Right);
            panel.Children.Add(trailing[i]);
        }

        return panel;
    }

    public static Border Panel(UIElement content, double padding = 18, Brush? background = null) =>
        new()
        {
            Child = content,
            Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(12),
            Background = background ?? PanelBackground
        };

    public static Border Card(UIElement content, double width, double padding = 30) =>
        new()
        {
            Child = content,
            Width = width,
            Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(20),
            Background = CardBackground,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 40, Opacity = 0.5, ShadowDepth = 8 }
        };

    public static Image Icon(double size) => new() { Source = AppIcon, Width = size, Height = size };

    public static TextBox TextBox(string text = "") =>
        new() { Text = text, Padding = new Thickness(8, 6, 8, 6), FontSize = 15 };

    public static PasswordBox PasswordBox() =>
        new() { Padding = new Thickness(8, 6, 8, 6), FontSize = 15 };

    public static StackPanel Field(string label, UIElement field) =>
        Stack(4,
            Text(label, 12, FontWeights.SemiBold),
            field);

    public static void Open(string url)
    {
        try
        {
            // Shell execution hands the URL to its default handler. Any failure is swallowed, so a
            // bad link simply does nothing.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>Run an async action on a button, ignoring the second click while it is working.</summary>
    public static async void Busy(Button button, Func<Task> work)
    {
        // The button stays disabled for the whole await, and finally re-enables it even when work
        // throws. That exception then leaves this async void method on the dispatcher.
        button.IsEnabled = false;
        try
        {
            await work();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    public static string Duration(double minutes)
    {
        // Minutes are floored, so 59.9 gives "59 min", 125 gives "2 h 5 min" and 120 gives "2 h".
        var whole = (int)Math.Floor(minutes);
        if (whole < 60)
            return $"{whole} min";
        if (whole % 60 != 0)
            return $"{whole / 60} h {whole % 60} min";
        return $"{whole / 60} h";
    }

    public static string TimeLeft(double? limit, double used) =>
        limit is { } cap
            ? $"{Duration(Math.Max(0, cap - used))} left of {Duration(cap)}"
            : "Unlimited";
}
