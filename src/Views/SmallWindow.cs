/*
 * Shows a single shared caption window that stands in for the main window while it is visible. The
 * static members keep one instance and swap visibility between it and the main window. The
 * constructor builds the controls, restores the saved placement and subscribes to the model.
 * Refresh then redraws the engine indicator, the start/stop button and the captions on every model
 * change. Closing by the user only hides the window and brings the main window back. Only CloseAll
 * really closes it and clears the instance.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelriTec.Views;

internal sealed class SmallWindow : Window
{
    /// <summary>
    /// The one instance, created on first Show and reused until CloseAll sets it back to null.
    /// </summary>
    private static SmallWindow? current;

    public static void Show(AppModel model, Window main)
    {
        if (current == null)
            current = new SmallWindow(model, main);
        current.Show();
        main.Hide();
    }

    /// <summary>
    /// If the window is hidden or not yet created, this goes through Show, which also creates it on
    /// first use.
    /// </summary>
    public static void Toggle(AppModel model, Window main)
    {
        if (current?.IsVisible == true)
            current.BackToFull();
        else
            Show(model, main);
    }

    public static SmallWindow? Current => current;

    public static void CloseAll()
    {
        if (current != null)
        {
            // Set first so the Closing handler lets this close go through instead of cancelling
            // it.
            current.closing = true;
            current.Close();
            current = null;
        }
    }

    private readonly AppModel model;
    private readonly Window main;
    private readonly TextBlock title;
    private readonly TextBlock glyph;
    private readonly TextBlock captions;
    private readonly ScrollViewer scroll;
    private readonly Button startStop;
    private readonly Border frame;
    /// <summary>
    /// True only after CloseAll; while false, any close request is turned into a hide.
    /// </summary>
    private bool closing;

    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Extended style bit that stops clicks on the window from activating it, so focus stays in
    /// whatever app has it.
    /// </summary>
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    private SmallWindow(AppModel model, Window main)
    {
        this.model = model;
        this.main = main;

        Title = "Captions";
        Icon = UI.AppIcon;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        MinWidth = 320;
        MinHeight = 150;

        // Saved bounds are used only when there are exactly four values, in the order left, top,
        // width, height. Otherwise the window is 460 by 200, placed 480 in from the right edge of
        // the work area, which leaves a 20 pixel margin.
        if (Settings.Current.SmallWindowBounds is { Length: 4 } b)
        {
            Left = b[0];
            Top = b[1];
            Width = b[2];
            Height = b[3];
        }
        else
        {
            Width = 460;
            Height = 200;
            Left = SystemParameters.WorkArea.Right - 480;
            Top = SystemParameters.WorkArea.Top + 20;
        }

        // Focusable is false so clicking a toolbar button never pulls keyboard focus into this
        // window.
        Button IconButton(string i, string tip, Action a)
        {
            var b = new Button
            {
                Content = UI.Glyph(i, size: 13),
                Padding = new Thickness(6, 4, 6, 4),
                ToolTip = tip,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false
            };
            b.Click += (_, _) => a();
            return b;
        }

        title = UI.Text("", 12, FontWeights.SemiBold, UI.Secondary, wrap: false, bottom: 0);
        glyph = UI.Glyph("", size: 13);

        // The glyph and tooltip set here are replaced by Refresh to match the current caption
        // state.
        startStop = IconButton("\uE768", "Start captions", model.ToggleCaptions);

        // The null splits the row: glyph and title dock left, the buttons dock right.
        var top = UI.Row(8,
            glyph,
            title,
            null,
            IconButton("\uE8E7", "Smaller text", () => SetFont(Settings.Current.MonitorFontSize - 2)),
            IconButton("\uE8E8", "Larger text", () => SetFont(Settings.Current.MonitorFontSize + 2)),
            startStop,
            IconButton("\uE75C", "Clear", model.ClearCaptions),
            IconButton("\uE73F", "Back to the full window (Ctrl+Shift+M)", BackToFull));
        // A transparent brush, unlike no brush, makes the empty parts of the row respond to the
        // mouse, so the whole bar can be dragged.
        top.Background = Brushes.Transparent;
        top.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove is valid only while the left button is down, so the press state is checked
            // first.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };

        captions = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        scroll = new ScrollViewer { Content = captions, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };

        var inner = new DockPanel { Margin = new Thickness(14, 8, 14, 12) };
        DockPanel.SetDock(top, Dock.Top);
        top.Margin = new Thickness(0, 0, 0, 8);
        // The bar is added before the scroll viewer so the viewer, as the last child, fills the
        // remaining space.
        inner.Children.Add(top);
        inner.Children.Add(scroll);

        frame = new Border
        {
            Child = inner,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0))
        };
        Content = frame;

        SetFont(Settings.Current.MonitorFontSize);

        model.Changed += Refresh;
        Refresh();

        // The extended style can only be changed once the native handle exists, which is first
        // guaranteed here.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        };
        Closing += (_, e) =>
        {
            // Bounds are written and saved on every close attempt, including the ones that are
            // cancelled below.
            Settings.Current.SmallWindowBounds = new[] { Left, Top, Width, Height };
            Settings.Current.Save();
            if (!closing)
            {
                e.Cancel = true;
                BackToFull();
            }
        };
        // This only updates the in-memory settings; they are written to disk in BackToFull or on
        // closing.
        LocationChanged += (_, _) => Remember();
        SizeChanged += (_, _) => Remember();
    }

    private void Remember()
    {
        // Placement changes while hidden, such as the initial sizing in the constructor, are not
        // recorded.
        if (IsVisible)
            Settings.Current.SmallWindowBounds = new[] { Left, Top, Width, Height };
    }

    private void BackToFull()
    {
        // Saving here persists the bounds that Remember collected while the window was shown.
        Settings.Current.Save();
        Hide();
        main.Show();
        main.Activate();
    }

    private void SetFont(double size)
    {
        size = Math.Clamp(size, 14, 48);
        Settings.Current.MonitorFontSize = size;
        Settings.Current.Save();
        captions.FontSize = size;
        // After the text reflows at the new size, the newest captions are kept in view.
        scroll.ScrollToEnd();
    }

    private void Refresh()
    {
        var display = model.Display;
        glyph.Text = EngineDisplayInfo.Glyph(display);
        glyph.Foreground = new SolidColorBrush(EngineDisplayInfo.Color(display));
        title.Text = EngineDisplayInfo.Title(display);

        var color = EngineDisplayInfo.Color(display);
        // The border is drawn in the engine's colour at alpha 0xCC when it glows and 0x33
        // otherwise.
        frame.BorderBrush = new SolidColorBrush(
            Color.FromArgb(EngineDisplayInfo.Glows(display) ? (byte)0xCC : (byte)0x33, color.R, color.G, color.B));

        startStop.Content = UI.Glyph(model.CaptionsActive ? "\uE71A" : "\uE768", 13);
        startStop.ToolTip = model.CaptionsActive ? "Stop captions" : "Start captions";

        captions.Inlines.Clear();
        if (model.CaptionText.Length == 0)
        {
            captions.Inlines.Add(new Run(model.CaptionsActive ? "Sign, and your words appear here." : "Captions are off.")
            { Foreground = UI.Secondary });
        }
        else
        {
            var finalText = model.CommittedText;
            // When the caption text begins with the committed text, the remainder is the pending
            // part. For example, committed "Hello" and caption "Hello there" give "there".
            // Otherwise the whole caption text is shown as pending.
            var pending = model.CaptionText.StartsWith(finalText, StringComparison.Ordinal)
                ? model.CaptionText[finalText.Length..].Trim()
                : model.CaptionText;
            captions.Inlines.Add(new Run(finalText) { Foreground = Brushes.White });
            // A space separates the parts only when committed text exists. Pending text is
            // half-transparent white.
            captions.Inlines.Add(new Run((finalText.Length > 0 ? " " : "") + pending)
            { Foreground = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)) });
        }

        scroll.ScrollToEnd();
    }
}
