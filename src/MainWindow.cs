/*
 * Builds the main window in code and keeps it in step with the model: the constructor lays out the
 * top bar, the 16:9 viewfinder, the status line and the buttons, then hooks model.Changed to
 * Refresh. Refresh reads the model into the buttons, the account badge, the ready-check pill and
 * the glow, then calls RefreshOverlay. RefreshOverlay decides what covers the window, picking
 * setup, then the account gate, then the update card, or nothing. Window keys are bound here, and
 * any other key goes to the model's hotkeys only while nothing covers the window. Closing is held
 * back until the model has shut down or five seconds have passed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Brushes = System.Windows.Media.Brushes;
using Key = System.Windows.Input.Key;
using UI = MelriTec.Views.UI;

namespace MelriTec;

/// <summary>
/// The viewfinder, the way FaceTime and Meet show your own camera: the video
/// you send, given the largest rectangle inside the window, with the controls
/// around it. While the engine's state calls for it, the border glows in the
/// color of that state.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly AppModel model;
    private readonly Border previewFrame;
    private readonly StackPanel placeholder;
    private readonly Border glow;
    /// <summary>
    /// Drawn above the layout and the glow, so while it has children it dims and blocks the whole
    /// window; its Tag ("setup", "gate", "update" or null) names what it holds so RefreshOverlay
    /// can tell whether to rebuild it.
    /// </summary>
    private readonly Grid overlay = new();
    private readonly TextBlock status = UI.Text("", 15, FontWeights.Medium, UI.Secondary, true);
    private readonly Button startButton, stopButton, clearButton, smallButton, settingsButton;
    private readonly Border settingsDot;
    private readonly Image preview = new() { Stretch = Stretch.Uniform };
    private readonly Button pill;
    private readonly TextBlock pillGlyph, pillTitle, pillSubtitle;
    private readonly Button accountBadge;
    private readonly Popup readyPopup;
    private readonly Views.ReadyCheck readyCheck;
    /// <summary>
    /// True while setup should cover the window; it starts true until Settings records onboarding,
    /// and ShowSetup sets it again.
    /// </summary>
    private bool showSetup;
    /// <summary>
    /// Set only after shutdown has run, so the second Closing raised by
    /// Application.Current.Shutdown is let through.
    /// </summary>
    private bool closingDone;
    /// <summary>
    /// The account kind last handled by RefreshOverlay; ShowSetup resets it to -1 cast to the enum
    /// so the gate card is built again once setup is left.
    /// </summary>
    private Account.Kind gateKind = (Account.Kind)(-1);
    /// <summary>
    /// Starts at -1 cast to the enum; Refresh only repaints the pill, the frame and the glow when
    /// the display state differs from this one.
    /// </summary>
    private EngineDisplay lastDisplay = (EngineDisplay)(-1);

    public MainWindow(AppModel model)
    {
        this.model = model;
        Title = "MelriTec";
        Icon = UI.AppIcon;
        // Open at 1000x800, or the screen's work area if that is smaller,
        // centered in it.
        var area = SystemParameters.WorkArea;
        // Each size is capped by the work area; for example, a 1366x728 work area gives Width
        // 1000, Height 728, MinWidth 900 and MinHeight 728, with Left 183 past the area's left
        // edge and Top at its top.
        Width = Math.Min(1000, area.Width);
        Height = Math.Min(800, area.Height);
        MinWidth = Math.Min(900, area.Width);
        MinHeight = Math.Min(740, area.Height);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
        Background = new SolidColorBrush(Color.FromRgb(28, 28, 30));

        // The top bar: the app, its version, the account badge and the pill
        // that opens the ready check (Ctrl+K).
        var brand = UI.Stack(1,
            UI.Text("MelriTec", 20, FontWeights.Bold),
            UI.Text("v" + AppInfo.Version, 12, FontWeights.Medium, UI.Secondary, true));
        pillGlyph = UI.Glyph("", 16);
        pillGlyph.Width = 22;
        pillTitle = UI.Text("", 13, FontWeights.SemiBold);
        pillSubtitle = UI.Text("", 11, null, UI.Secondary);
        pill = new Button
        {
            Content = UI.Row(10, pillGlyph, UI.Stack(1, pillTitle, pillSubtitle),
                UI.Glyph("\uE9D5", 13, UI.Secondary)),
            Padding = new Thickness(12, 6, 12, 6),
            ToolTip = "Ready check (Ctrl+K): is everything working?",
        };
        // The ready check's callback closes the popup and brings setup back through
        // ShowSetup(true).
        readyCheck = new Views.ReadyCheck(model, () => ShowSetup(true));
        // The popup hangs below the pill, moved 260 to the left, and with StaysOpen false it
        // closes on a click outside it.
        readyPopup = new Popup
        {
            PlacementTarget = pill,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Child = readyCheck,
                Background = UI.CardBackground,
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
                BorderThickness = new Thickness(1),
            },
            HorizontalOffset = -260,
            VerticalOffset = 6,
        };
        pill.Click += (_, _) => ToggleReadyCheck();
        // While the popup is open, a click on the pill only closes it; the pill would open it again.
        readyPopup.Opened += (_, _) => pill.IsHitTestVisible = false;
        readyPopup.Closed += (_, _) => pill.IsHitTestVisible = true;
        accountBadge = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4, 6, 4) };
        // A fresh menu is built on each click, so the time-left line reflects the account at that
        // moment.
        accountBadge.Click += (_, _) => AccountMenu().IsOpen = true;

        var more = new Button { Content = UI.Glyph("\uE712", 16), Padding = new Thickness(10, 8, 10, 8),
            ToolTip = "More" };
        more.Click += (_, _) => MoreMenu(more).IsOpen = true;
        var top = UI.Row(12, UI.Icon(40), brand, null, accountBadge, pill, more);

        placeholder = UI.Stack(10, UI.Glyph("\uE8AA", 40, UI.Secondary),
            UI.Text("The video others see appears here", 16, FontWeights.Medium, UI.Secondary, true));
        placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        preview.Source = model.Preview;
        var viewfinder = new Grid { Background = Brushes.Black };
        // The placeholder is added first, so the preview image draws over it; Refresh also
        // collapses it once the model has a preview.
        viewfinder.Children.Add(placeholder);
        viewfinder.Children.Add(preview);

        // The viewfinder is laid out at 1920x1080 and scaled by the Viewbox; in a 956x600 space
        // the scale is min(956/1920, 600/1080) ≈ 0.498, giving about 956x538.
        previewFrame = new Border
        {
            CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2),
            Background = Brushes.Black, ClipToBounds = true,
            // Always 16:9 (the webcam's native shape, so an image is never cut
            // off), scaled to fit the space the window gives it.
            Child = new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = new Grid
                {
                    Width = Engine.Layout.FrameWidth, Height = Engine.Layout.FrameHeight,
                    Children = { new Border { Width = Engine.Layout.FrameWidth, Height = Engine.Layout.FrameHeight, Child = viewfinder } },
                },
            },
        };
        var stage = new Grid();
        stage.Children.Add(previewFrame);

        startButton = UI.Button("Start captions", model.StartCaptions, true, "\uE7F0",
            tip: "Start captions (Space, or Ctrl+Alt+Space in another app)");
        // As the default button, Start is pressed by Enter when the focused control doesn't take
        // the key itself.
        startButton.IsDefault = true;
        stopButton = UI.Button("Stop", model.StopCaptions, glyph: "\uE71A",
            tip: "Stop captions (S, or Ctrl+Alt+S in another app)");
        clearButton = UI.Button("Clear", model.ClearCaptions, glyph: "\uE75C",
            tip: "Clear captions (C, or Ctrl+Alt+C in another app)");
        smallButton = UI.Button("Small window", () => Views.SmallWindow.Show(model, this), false, "\uE944",
            tip: "A small window with only your captions, to keep beside your video conversation (Ctrl+Shift+M).");
        settingsButton = UI.Button("Settings", () => Views.SettingsWindow.Open(model, this),
            glyph: "\uE713");
        // A small accent dot marks an available update.
        settingsDot = new Border
        {
            Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5),
            Background = UI.Blue, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -3, -3, 0),
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        // The dot sits in the same grid cell as the Settings button, over its top right corner,
        // and ignores the mouse so clicks reach the button.
        var settingsWrap = new Grid();
        settingsWrap.Children.Add(settingsButton);
        settingsWrap.Children.Add(settingsDot);
        var buttons = UI.Row(12, startButton, stopButton, clearButton, null,
            smallButton, settingsWrap);

        // Rows: the top bar and the status and button rows take their natural height, and the
        // stage gets all the height left over.
        var layout = new Grid { Margin = new Thickness(22) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(top, 0); layout.Children.Add(top);
        Grid.SetRow(stage, 1); layout.Children.Add(stage);
        Grid.SetRow(status, 2); layout.Children.Add(status);
        Grid.SetRow(buttons, 3); layout.Children.Add(buttons);
        stage.Margin = new Thickness(0, 16, 0, 16);
        status.Margin = new Thickness(4, 0, 4, 16);
        status.MaxHeight = 44;

        // Has no brush until the first Refresh, and ignores the mouse so it never blocks the
        // controls beneath it.
        glow = new Border
        {
            BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(8),
            IsHitTestVisible = false,
            Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 4 },
        };

        // Order sets the drawing order: the layout, then the glow over it, then the overlay over
        // everything.
        var root = new Grid();
        root.Children.Add(layout);
        root.Children.Add(glow);
        root.Children.Add(overlay);
        Content = root;

        // Window shortcuts: Ctrl+K the ready check, Ctrl+. stops captions,
        // Ctrl+Shift+M the small window, Ctrl+, Settings. Other keys go to the
        // hotkeys while nothing covers the window.
        Bind(Key.K, ModifierKeys.Control, ToggleReadyCheck);
        Bind(Key.OemPeriod, ModifierKeys.Control, model.StopCaptions);
        Bind(Key.M, ModifierKeys.Control | ModifierKeys.Shift,
            () => Views.SmallWindow.Toggle(model, this));
        Bind(Key.OemComma, ModifierKeys.Control,
            () => Views.SettingsWindow.Open(model, this));
        // A key goes to the hotkeys only when no handler has taken it and nothing covers the
        // window, so typing in setup, the gate or the update card never starts or stops captions.
        PreviewKeyDown += (_, e) =>
        {
            if (!e.Handled && overlay.Children.Count == 0 && model.Hotkeys.HandleKey(e))
            {
                e.Handled = true;
            }
        };
        // Hotkeys are attached on SourceInitialized, when the window first has its native handle.
        SourceInitialized += (_, _) => model.Hotkeys.Attach(this);
        model.Changed += Refresh;
        // Set before Loaded so that the first Refresh already covers the window with setup when
        // onboarding isn't done.
        showSetup = !Settings.Current.Onboarded;
        Loaded += (_, _) => Refresh();
        Closing += OnClosing;
    }

    /// <summary>Registers a window-level command bound to a shortcut.</summary>
    private void Bind(Key key, ModifierKeys mods, Action action)
    {
        // Each shortcut gets its own RoutedCommand: the CommandBinding runs the action and the
        // KeyBinding maps the key chord to the command.
        var command = new RoutedCommand();
        CommandBindings.Add(new CommandBinding(command, (_, _) => action()));
        InputBindings.Add(new KeyBinding(command, key, mods));
    }

    /// <summary>Opens the ready check.</summary>
    public void OpenReadyCheck()
    {
        // The check is refreshed before it opens, so it never shows results from the last time it
        // was open.
        readyCheck.Refresh();
        readyPopup.IsOpen = true;
    }

    /// <summary>Closes the ready check.</summary>
    public void CloseReadyCheck() => readyPopup.IsOpen = false;

    private void ToggleReadyCheck()
    {
        readyCheck.Refresh();
        readyPopup.IsOpen = !readyPopup.IsOpen;
    }

    /// <summary>
    /// The setup view while setup covers the window, found as the ScrollViewer content that Cover
    /// put there; null when the overlay is empty or holds something else.
    /// </summary>
    public Views.SetupView? Setup =>
        overlay.Children.OfType<ScrollViewer>().FirstOrDefault()?.Content as Views.SetupView;

    public void ShowSetup(bool on)
    {
        readyPopup.IsOpen = false;
        showSetup = on;
        // Clears the remembered kind, so that when setup is turned off the gate card is made again
        // and not kept from before.
        gateKind = (Account.Kind)(-1);
        Refresh();
    }

    /// <summary>
    /// Runs on every model change and on Loaded; it reads the Start button's label as the last
    /// TextBlock of a StackPanel content, so the cast throws if UI.Button lays the button out
    /// another way.
    /// </summary>
    private void Refresh()
    {
        var display = model.Display;
        status.Text = model.Status;
        placeholder.Visibility = model.HasPreview ? Visibility.Collapsed : Visibility.Visible;

        // While captions run, the Start button reads "Captions on".
        var startText = ((StackPanel)startButton.Content).Children;
        ((TextBlock)startText[^1]).Text = model.CaptionsActive ? "Captions on" : "Start captions";
        startButton.IsEnabled = !model.CaptionsActive && !model.Busy;
        stopButton.IsEnabled = model.CaptionsActive && !model.Busy;
        // While the model is busy every action button is disabled; Start and Stop also follow
        // CaptionsActive, so only one of them is enabled at a time.
        clearButton.IsEnabled = smallButton.IsEnabled = settingsButton.IsEnabled = !model.Busy;
        settingsDot.Visibility = model.Updates.Notice != null ? Visibility.Visible : Visibility.Collapsed;
        settingsButton.ToolTip = model.Updates.Notice is { } u
            ? "Version " + u.Version + " is available: see Settings > Updates (Ctrl+,)"
            : "Caption colors, font and size, your camera, account (Ctrl+,)";

        // The badge says who you are and, when there is a limit, how much
        // captioning is left.
        if (model.Account.IsSignedIn && model.Account.Current.Text.Length > 0)
        {
            // Shown only when signed in with a name to show; a null MinutesLeft means no limit, so
            // no time suffix is added.
            var who = model.Account.Current.Text;
            accountBadge.Content = UI.Row(6, UI.Glyph("\uE77B", 13, UI.Secondary),
                UI.Text(who + (model.Account.MinutesLeft is { } left
                    ? " · " + UI.Duration(left) + " left" : ""), 12, FontWeights.Medium, UI.Secondary));
            accountBadge.Visibility = Visibility.Visible;
            accountBadge.ToolTip = "Signed in as " + who;
        }
        else accountBadge.Visibility = Visibility.Collapsed;

        // The pill, the frame and the glow are rebuilt only on a change of state, so frequent
        // status updates don't restart the glow animation.
        if (display != lastDisplay)
        {
            lastDisplay = display;
            var color = EngineDisplayInfo.Color(display);
            pillGlyph.Text = EngineDisplayInfo.Glyph(display);
            pillGlyph.Foreground = new SolidColorBrush(color);
            pillTitle.Text = EngineDisplayInfo.Title(display);
            pillSubtitle.Text = EngineDisplayInfo.Subtitle(display);
            // A glowing state tints the pill at alpha 72 of its color and the frame at 230 with a
            // soft shadow; otherwise the pill gets a faint white at 24 and the frame the color at
            // 64 with no effect.
            pill.Background = new SolidColorBrush(EngineDisplayInfo.Glows(display)
                ? Color.FromArgb(72, color.R, color.G, color.B) : Color.FromArgb(24, 255, 255, 255));
            previewFrame.BorderBrush = new SolidColorBrush(
                Color.FromArgb(EngineDisplayInfo.Glows(display) ? (byte)230 : (byte)64, color.R, color.G, color.B));
            previewFrame.Effect = EngineDisplayInfo.Glows(display)
                ? new DropShadowEffect { Color = color, BlurRadius = 24, ShadowDepth = 0, Opacity = 0.5 }
                : null;
            glow.BorderBrush = new SolidColorBrush(color);
            // Fades the glow's opacity to 0.85 or 0 over half a second, starting from wherever the
            // last fade left it.
            glow.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                EngineDisplayInfo.Glows(display) ? 0.85 : 0.0, TimeSpan.FromSeconds(0.5)));
            // Only Watching pulses the glyph between 1 and 0.45 every 1.2 seconds, back and forth
            // without end; passing null in every other state removes the pulse.
            pillGlyph.BeginAnimation(OpacityProperty, display == EngineDisplay.Watching
                ? new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.45, TimeSpan.FromSeconds(1.2))
                { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever }
                : null);
        }
        // An open ready check is kept current, and the overlay is worked out again on each
        // refresh.
        if (readyPopup.IsOpen) readyCheck.Refresh();
        RefreshOverlay();
    }

    /// <summary>
    /// What is covering the window right now, most important first: setup,
    /// then the account gate, then an update.
    /// </summary>
    private void RefreshOverlay()
    {
        if (showSetup)
        {
            // The setup view is built only when it isn't already showing, so later refreshes keep
            // the user's place in it.
            if (overlay.Children.Count == 0 || overlay.Tag as string != "setup")
            {
                Cover("setup", new Views.SetupView(model, async () =>
                {
                    // When setup finishes, onboarding is saved and the tag is cleared before the
                    // camera starts; the Refresh after that falls through to the gate, the update
                    // or an empty overlay.
                    Settings.Current.Onboarded = true;
                    Settings.Current.Save();
                    showSetup = false;
                    overlay.Tag = null;
                    await model.StartCamera();
                    Refresh();
                }));
            }
            return;
        }
        var kind = model.Account.Current.Kind;
        // After onboarding, any account kind other than Free or SignedIn covers the window with
        // the account gate, and nothing below it is shown until the kind changes.
        if (Settings.Current.Onboarded && kind is not (Account.Kind.Free or Account.Kind.SignedIn))
        {
            // The card is rebuilt when the kind changes, for example from NeedsTerms to another
            // gated kind, or when something else was showing; NeedsTerms gets UI.Card with 680 and
            // the others 440 and 32.
            if (kind != gateKind || overlay.Tag as string != "gate")
            {
                gateKind = kind;
                var s = Views.AccountViews.For(model, null);
                Cover("gate", kind == Account.Kind.NeedsTerms ? UI.Card(s, 680) : UI.Card(s, 440, 32));
            }
            return;
        }
        // Remembering the ungated kind means that a later move into a gated kind always counts as
        // a change and builds the card.
        gateKind = kind;
        // An available update, offered after the gates and not while captions run.
        if (model.Updates.ShouldAsk && !model.CaptionsActive)
        {
            // WindowOpen stays set once asked, so an offer hidden while captions run comes back
            // after they stop.
            model.Updates.WindowOpen = true;
        }
        if (model.Updates.WindowOpen && !model.CaptionsActive)
        {
            // An update card already showing is refreshed in place, not replaced; any other
            // overlay is swapped for a new card.
            if (overlay.Tag as string != "update")
            {
                Cover("update", Views.UpdateView.Card(model, Refresh));
            }
            else Views.UpdateView.Refresh(overlay, Refresh);
            return;
        }
        // Nothing is needed, so the overlay is emptied and the hotkeys work again.
        overlay.Children.Clear(); overlay.Tag = null;
    }

    private void Cover(string tag, UIElement content)
    {
        // Whatever was covering the window is removed first, so the overlay only ever holds one
        // cover.
        overlay.Children.Clear();
        overlay.Tag = tag;
        // A dark backdrop at alpha 204 of 255 (about 80%) fills the window under the content and
        // takes the clicks meant for the controls beneath.
        overlay.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(204, 16, 16, 18)) });
        overlay.Children.Add(new ScrollViewer
        {
            Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(20),
        });
    }

    private ContextMenu AccountMenu()
    {
        var menu = new ContextMenu { PlacementTarget = accountBadge, Placement = PlacementMode.Bottom };
        // A disabled item serves only as a label for the time left, worked out from the limit and
        // the minutes used.
        menu.Items.Add(new MenuItem
        {
            Header = UI.TimeLeft(model.Account.MinutesLimit, model.Account.MinutesUsed),
            IsEnabled = false,
        });
        menu.Items.Add(new Separator());
        var sign = new MenuItem { Header = "Sign out" };
        sign.Click += (_, _) => model.SignOut();
        menu.Items.Add(sign);
        return menu;
    }

    /// <summary>
    /// The less-used controls for the main window, kept off the toolbar.
    /// </summary>
    private ContextMenu MoreMenu(UIElement target)
    {
        // Built again on each click of More; the local Add gives each item its header, its
        // shortcut text and its action.
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        void Add(string header, Action a, string? gesture = null)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture };
            item.Click += (_, _) => a();
            menu.Items.Add(item);
        }
        Add("Small caption window", () => Views.SmallWindow.Toggle(model, this), "Ctrl+Shift+M");
        Add("Ready check", ToggleReadyCheck, "Ctrl+K");
        Add("Settings", () => Views.SettingsWindow.Open(model, this), "Ctrl+,");
        menu.Items.Add(new Separator());
        Add("Setup", () => ShowSetup(true));
        Add("User guide", () => UI.Open(AppInfo.GuideUrl.ToString()));
        Add("About MelriTec", About);
        // Sign out appears here only for account kinds other than Free and SignedIn, the same
        // kinds RefreshOverlay covers with the gate.
        if (model.Account.Current.Kind is not (Account.Kind.Free or Account.Kind.SignedIn))
        {
            menu.Items.Add(new Separator());
            Add("Sign out", model.SignOut);
        }
        return menu;
    }

    private void About()
    {
        var icon = UI.Icon(96);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var title = UI.Title("MelriTec", 18);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var version = UI.Text("Version " + AppInfo.Version, 13, null, UI.Secondary, true);
        version.HorizontalAlignment = HorizontalAlignment.Center;
        var about = UI.Text("Created by Chris Sylezo\n\nA Deaf-led prototype showing that sign language recognition can work on any device. Not for sale.",
            12, null, UI.Secondary, true);
        about.TextAlignment = TextAlignment.Center;
        // A fixed-width, modal window owned by and centered on this one, as tall as its content,
        // using the main window's background and icon.
        var window = new Window
        {
            Title = "About MelriTec", Owner = this, Width = 360,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background,
            Icon = UI.AppIcon,
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = UI.Stack(10, icon, title, version, about),
            },
        };
        window.ShowDialog();
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // The first Closing is always cancelled, and the close is done by hand below.
        if (closingDone) return;
        e.Cancel = true;
        // While busy the window stays open; otherwise the small windows close
        // and the model shuts down (waiting at most 5 seconds) before the app exits.
        if (model.Busy) return;
        // Small windows close first; waiting on WhenAny with a 5000 ms delay means a slow model
        // shutdown only holds the exit up to five seconds, and a failed one throws nothing here.
        Views.SmallWindow.CloseAll();
        await Task.WhenAny(model.Shutdown(), Task.Delay(5000));
        // Set before Shutdown closes this window again, so that second Closing passes the check at
        // the top and isn't cancelled.
        closingDone = true;
        Application.Current.Shutdown();
    }
}
