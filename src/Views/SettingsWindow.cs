/*
 * Builds a tabbed settings window over one shared AppModel, and Open keeps at most one instance,
 * reusing it on later calls. The Captions, Shortcuts and Camera tabs are built once with the
 * window and then rebuild themselves through local render functions when the user changes
 * something on them. The Account and Updates tabs are rebuilt by Refresh, which runs on every
 * model Changed event while the window is open. Every control writes straight to the model or its
 * settings, mostly saving at once, so there is no Apply or Cancel step. Small static helpers give
 * sections, labeled rows and check boxes the same layout across tabs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelriTec.Engine;

namespace MelriTec.Views;

sealed class SettingsWindow : Window
{
    /// <summary>
    /// The open window, or null when there is none; Open reuses it so repeated calls bring the same
    /// window forward instead of stacking copies.
    /// </summary>
    static SettingsWindow? current;

    public static void Open(AppModel model, Window owner)
    {
        if (current is null)
        {
            current = new SettingsWindow(model) { Owner = owner };
            // Clearing the field on close is required because a closed WPF window cannot be shown
            // again; the next Open then builds a fresh window from the current settings.
            current.Closed += (_, _) => current = null;
        }
        current.Show();
        // Show does nothing for a window that is already visible, so Activate is what brings a
        // reused window back to the front.
        current.Activate();
    }

    readonly AppModel model;
    readonly TabControl tabs = new() { Margin = new Thickness(16), Background = Brushes.Transparent };
    readonly TabItem accountTab, updatesTab;
    /// <summary>
    /// The account state the Account tab was last built from; Refresh compares the model against it
    /// and rebuilds the tab only when the two differ.
    /// </summary>
    Account.State shownAccount;
    /// <summary>
    /// Starts at -1 cast to the enum so that the first Refresh sees a difference and builds the
    /// Updates tab, as long as no state has that value.
    /// </summary>
    Updates.Kind shownUpdate = (Updates.Kind)(-1);
    /// <summary>When the Updates tab was last built, as of its last check; a check that finds
    /// nothing newer changes only this.</summary>
    DateTime? shownChecked;

    SettingsWindow(AppModel model)
    {
        this.model = model;
        Title = "Settings";
        Icon = UI.AppIcon;
        Width = 660;
        // Capped at the screen's work area so that on a short screen the window still fits; the
        // tabs scroll instead.
        Height = Math.Min(820, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(28, 28, 30));
        tabs.Items.Add(new TabItem { Header = "Captions", Content = Scroll(CaptionSettings()) });
        tabs.Items.Add(new TabItem { Header = "Shortcuts", Content = Scroll(ShortcutSettings()) });
        tabs.Items.Add(new TabItem { Header = "Camera", Content = Scroll(CameraSettings()) });
        accountTab = new TabItem { Header = "Account" };
        updatesTab = new TabItem { Header = "Updates" };
        tabs.Items.Add(accountTab);
        tabs.Items.Add(updatesTab);
        Content = tabs;
        // Unhooked on close so the model stops calling Refresh on a window nobody can see, and
        // stops keeping that window alive.
        model.Changed += Refresh;
        Closed += (_, _) => model.Changed -= Refresh;
        Refresh();
    }

    static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = new Border { Child = content, Padding = new Thickness(8, 16, 8, 16) },
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    void Refresh()
    {
        // Rebuilds the whole Account tab, so its content always matches the state stored in
        // shownAccount.
        if (model.Account.Current != shownAccount) { shownAccount = model.Account.Current; accountTab.Content = Scroll(AccountSettings()); }
        // While downloading, the state stays the same across many Changed events, so the tab is
        // rebuilt on each of them anyway to keep the progress current.
        if (model.Updates.State != shownUpdate || model.Updates.LastChecked != shownChecked || model.Updates.State == Updates.Kind.Downloading)
        {
            shownUpdate = model.Updates.State;
            shownChecked = model.Updates.LastChecked;
            updatesTab.Content = Scroll(UpdateSettings());
        }
        // The dot marks a pending notice on the tab header, so the user sees it without opening
        // the tab.
        updatesTab.Header = model.Updates.Notice is not null ? "Updates ●" : "Updates";
    }

    static UIElement Section(string title, params UIElement[] items)
    {
        return UI.Stack(10, UI.Text(title, 13, FontWeights.SemiBold, UI.Secondary),
            UI.Panel(UI.Stack(12, items)));
    }

    static UIElement Labeled(string label, UIElement control)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var text = UI.Text(label, 14);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    static CheckBox Toggle(string title, string? detail, bool value, Action<bool> set)
    {
        var box = new CheckBox
        {
            IsChecked = value,
            Content = detail is null ? UI.Text(title, 14)
                : UI.Stack(2, UI.Text(title, 14), UI.Text(detail, 12, color: UI.Secondary)),
        };
        // Click fires only on user input, and IsChecked is a nullable bool, so comparing it with
        // true turns the indeterminate state into false.
        box.Click += (_, _) => set(box.IsChecked == true);
        return box;
    }

    UIElement ShortcutSettings()
    {
        var table = new Grid();
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Header cells are small gray text; other cells are normal weight in the name column and
        // semibold in the two key columns.
        void cell(string text, int row, int col, bool head = false)
        {
            var label = head ? UI.Text(text, 12, FontWeights.SemiBold, UI.Secondary) : UI.Text(text, 14, col == 0 ? FontWeights.Normal : FontWeights.SemiBold);
            label.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(label, row);
            Grid.SetColumn(label, col);
            table.Children.Add(label);
        }
        cell("", 0, 0);
        cell("In this app", 0, 1, head: true);
        cell("In another app", 0, 2, head: true);
        // Every shortcut in Hotkeys.All needs an entry here, because the lookup below throws for a
        // missing key.
        var names = new Dictionary<Hotkeys.Shortcut, string>
        {
            [Hotkeys.Shortcut.Start] = "Start captions",
            [Hotkeys.Shortcut.Stop] = "Stop captions",
            [Hotkeys.Shortcut.Clear] = "Clear captions",
        };
        // Row 0 holds the headers, so with three shortcuts the rows run from 1 to 3 and the grid
        // ends with four row definitions.
        int row = 1;
        foreach (var (shortcut, _, keys) in Hotkeys.All)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cell(names[shortcut], row, 0);
            cell(keys, row, 1);
            // The global form is the same key with Ctrl+Alt in front, for example S becomes
            // Ctrl+Alt+S.
            cell($"Ctrl+Alt+{keys}", row, 2);
            row++;
        }
        var taken = UI.Text("", 12, color: UI.Orange);
        void updateTaken()
        {
            var list = model.Hotkeys.Taken;
            // With one taken key the text says "it doesn't"; with two, they are joined by " and "
            // and it says "they don't".
            taken.Text = list.Count == 0 ? "" :
                $"Another app already uses {string.Join(" and ", list)}, so {(list.Count == 1 ? "it doesn't" : "they don't")} work here. Close that app, then turn this off and on again.";
            // Collapsed rather than left empty so that no blank gap stays under the check box.
            taken.Visibility = list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        updateTaken();
        var global = Toggle("Use the Ctrl+Alt shortcuts while another app is in front",
            "For example while your video conversation app is in front.",
            model.Settings.GlobalShortcuts,
            on =>
            {
                model.Settings.GlobalShortcuts = on;
                model.Settings.Save();
                // The order matters: the setting is stored first, then Update registers the keys
                // again, and only after that does Taken reflect the result shown by updateTaken.
                model.Hotkeys.Update();
                updateTaken();
            });
        return UI.Stack(22,
            Section("Keyboard shortcuts", table, global, taken),
            UI.Text("Space, S and C work while this app's window is in front, but not while you type in a box. The Ctrl+Alt shortcuts work in any app, also while the small window is showing.", 12, color: UI.Secondary));
    }

    UIElement CaptionSettings()
    {
        var host = new ContentControl();
        // Rebuilds the whole tab from the stored style, so every control and the sample reflect
        // the latest change.
        void render()
        {
            var style = model.Settings.Style;
            // Every font Windows has. That's the whole point of this control,
            // so don't guess at which ones the font library happens to ship.
            var fonts = new ComboBox { IsEditable = false };
            foreach (var family in Fonts.SystemFontFamilies.Select(f => f.Source).Order(StringComparer.OrdinalIgnoreCase))
                fonts.Items.Add(family);
            // If the stored family is not among the installed fonts, nothing is selected.
            fonts.SelectedItem = style.FontFamily;
            fonts.SelectionChanged += (_, _) =>
            {
                // The comparison stops a selection of the font already in use from re-rendering
                // the tab.
                if (fonts.SelectedItem is string family && family != style.FontFamily)
                    apply(style with { FontFamily = family });
            };
            // Mouse up, not the slider's own event: that one fires on every drag
            // pixel, and redrawing the sample on each would stall the drag.
            var sizeLabel = UI.Text($"{style.FontSize:0} pt, {style.Lines} {(style.Lines == 1 ? "line" : "lines")}", 13, null, UI.Secondary, false);
            sizeLabel.Width = 110;
            sizeLabel.TextAlignment = TextAlignment.Right;
            // Snapping to ticks keeps sizes on even points from 36 to 96, so dragging to 47.3
            // stores 48.
            var size = new Slider { Minimum = CaptionStyle.MinSize, Maximum = CaptionStyle.MaxSize, Value = style.FontSize, TickFrequency = 2, IsSnapToTickEnabled = true, Width = 300 };
            size.ValueChanged += (_, e) =>
            {
                // Reads the model's style rather than the one captured by render, because several
                // drag steps can happen before the next render.
                var bigger = model.Settings.Style with { FontSize = e.NewValue };
                model.SetStyle(bigger);
                sizeLabel.Text = $"{bigger.FontSize:0} pt, {bigger.Lines} {(bigger.Lines == 1 ? "line" : "lines")}";
            };
            // Rebuilding also replaces this slider, so after release the new one starts from the
            // stored size.
            size.PreviewMouseUp += (_, _) => render();
            // The arrow keys move one step a press, so the sample follows each; the slider stays,
            // and keeps the keyboard.
            var sample = new ContentControl { Content = Sample(style) };
            size.PreviewKeyUp += (_, _) => sample.Content = Sample(model.Settings.Style);
            var samples = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var (name, text, bg) in Presets)
            {
                var swatch = new Button
                {
                    Content = new TextBlock { Text = "Aa", Foreground = new SolidColorBrush(text.Color()), FontWeight = FontWeights.Bold },
                    Background = new SolidColorBrush(bg.Color()),
                    Width = 44, Height = 30, Margin = new Thickness(0, 0, 8, 0), ToolTip = name,
                };
                // The with expression replaces only the two colors and keeps font, size and the
                // other fields.
                swatch.Click += (_, _) => apply(model.Settings.Style with { TextColor = text, BackgroundColor = bg });
                samples.Children.Add(swatch);
            }
            host.Content = UI.Stack(22,
                UI.Stack(8, sample,
                    UI.Text("This is how the other person sees your captions. Gray words are still being read; they turn solid when the sentence is done.", 12, color: UI.Secondary)),
                Section("Text",
                    Labeled("Font", fonts),
                    Labeled("Size", UI.Row(10, size, sizeLabel)),
                    Toggle("Bold", null, style.Bold, on => apply(model.Settings.Style with { Bold = on })),
                    Toggle("Show words still being read in gray", null, style.DimPending, on => apply(model.Settings.Style with { DimPending = on }))),
                Section("Colors",
                    Labeled("Text", ColorButton(style.TextColor, c => apply(model.Settings.Style with { TextColor = c }))),
                    Labeled("Background", ColorButton(style.BackgroundColor, c => apply(model.Settings.Style with { BackgroundColor = c }))),
                    Labeled("Quick choices", samples)),
                Section("Recognition",
                    Toggle("Only caption while my face is in view",
                        "Stray movement with nobody in front of the camera can be read as signing.",
                        model.Settings.RequireFace, on => { model.Settings.RequireFace = on; model.Settings.Save(); }),
                    Toggle("Show swear words in full", "When off, they are masked, for example \"f*** you\".",
                        model.Settings.ShowOffensive, on => model.SetShowOffensive(on))),
                UI.Row(0, null, UI.Button("Reset to default look", () => apply(new CaptionStyle()))));
        }
        // Stores the style through the model first, then re-renders, so the sample is drawn from
        // the value that was just stored.
        void apply(CaptionStyle s) { model.SetStyle(s); render(); }
        render();
        return host;
    }

    /// <summary>
    /// The channel values are fractions from 0 to 1, as the 0.2 and 0.5 of the blue preset show.
    /// </summary>
    static readonly (string Name, CaptionStyle.Rgb Text, CaptionStyle.Rgb Background)[] Presets = new[]
    {
        ("White on black", new CaptionStyle.Rgb(1, 1, 1), new CaptionStyle.Rgb(0, 0, 0)),
        ("Yellow on black", new CaptionStyle.Rgb(1, 1, 0), new CaptionStyle.Rgb(0, 0, 0)),
        ("Black on white", new CaptionStyle.Rgb(0, 0, 0), new CaptionStyle.Rgb(1, 1, 1)),
        ("White on blue", new CaptionStyle.Rgb(1, 1, 1), new CaptionStyle.Rgb(0, 0.2, 0.5)),
    };

    // What the captions will look like, using the bar's own drawing.
    static UIElement Sample(CaptionStyle style)
    {
        var bar = new CaptionBar(style);
        // The second string is the leading part of the first, so the sample shows finished words
        // as well as words after them.
        bar.Update("Hi, nice to meet you. Thanks for meeting with me today. I have a few questions about the", "Hi, nice to meet you. Thanks for meeting with me today.");
        // Pbgra32 uses four bytes per pixel, so the stride is the width times 4; a bar 1000 pixels
        // wide would give 4000 bytes per row.
        var pixels = System.Windows.Media.Imaging.BitmapSource.Create(
            Layout.Bar.Width, Layout.Bar.Height, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32, null, bar.Pixels, Layout.Bar.Width * 4);
        // The border clips the image to rounded corners.
        return new Border
        {
            Child = new Image { Source = pixels, Stretch = System.Windows.Media.Stretch.Uniform },
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
        };
    }

    UIElement ColorButton(CaptionStyle.Rgb rgb, Action<CaptionStyle.Rgb> set)
    {
        var button = new Button
        {
            Width = 64,
            Height = 28,
            Background = new SolidColorBrush(rgb.Color()),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) =>
        {
            var current = rgb.Color();
            // The WinForms dialog uses System.Drawing colors, so the color is converted in and
            // back out, and alpha is dropped both ways; using disposes the dialog once it closes.
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                set(CaptionStyle.Rgb.From(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B)));
        };
        return button;
    }

    UIElement CameraSettings()
    {
        var host = new ContentControl();
        // Async because listing cameras is awaited, so the tab stays empty until the list arrives.
        async void render()
        {
            var cameras = await WebcamCapture.Cameras();
            UIElement camera;
            if (cameras.Count == 0)
            {
                camera = UI.Text("No camera found. Connect a webcam.", 14, color: UI.Orange);
            }
            else
            {
                var box = new ComboBox();
                foreach (var (device, name) in cameras) box.Items.Add(new ComboBoxItem { Content = name, Tag = device });
                // If the saved camera is no longer present, the first one is shown as selected,
                // but the model is not switched to it.
                int chosen = cameras.ToList().FindIndex(c => c.Id == model.Settings.WebcamID);
                // Set before the handler is attached, so picking the initial item does not switch
                // cameras.
                box.SelectedIndex = chosen >= 0 ? chosen : 0;
                box.SelectionChanged += async (_, _) =>
                {
                    // The Tag holds the device id; choosing the camera already in use does
                    // nothing.
                    if (box.SelectedItem is ComboBoxItem { Tag: string device } && device != model.Settings.WebcamID)
                        await model.SwitchWebcam(device);
                };
                camera = Labeled("Your camera", box);
            }
            // Refresh does not rebuild this tab, so the status and Repair button show the model as
            // it was when render ran; Repair runs on a worker thread through Task.Run, starts the
            // camera only when it reports success, and then re-renders to show the result.
            host.Content = UI.Stack(22,
                UI.Stack(8, UI.Panel(camera),
                    UI.Text("The camera that watches your signing: built-in, USB or a phone used as a webcam.", 12, color: UI.Secondary)),
                UI.Stack(8,
                    UI.Panel(UI.Stack(12,
                        Labeled("Caption camera", model.Camera.IsOn
                            ? UI.Row(6, UI.Glyph("\uE73E", 14, UI.Green), UI.Text("On", 14, color: UI.Green))
                            : UI.Row(6, UI.Glyph("\uE7BA", 14, UI.Orange), UI.Text("Not on", 14, color: UI.Orange))),
                        model.Camera.IsOn ? null : UI.Text(model.Camera.Problem, 13, color: UI.Orange),
                        model.Camera.State == CaptionCamera.Kind.NotRegistered
                            ? UI.Button("Repair camera", async () => { if (await Task.Run(CaptionCamera.Repair)) await model.StartCamera(); render(); }, accent: true)
                            : null)),
                    UI.Text("Choose MelriTec as the camera in Zoom, Teams, Webex or any other video conversation app. It's there while this app is open. It's the same camera MelriTec Traveler Edition uses, so it's installed once for both apps.", 12, color: UI.Secondary)));
        }
        render();
        return host;
    }

    UIElement AccountSettings()
    {
        // This local hides the field, so the button actions use this.model to reach the whole app
        // model.
        var model = this.model.Account;
        // Current.Text means a different thing in each arm: the sign-in name, the blocking
        // message, or the address the code was sent to; the last arm covers being signed out and
        // any other kind.
        UIElement card = model.Current.Kind switch
        {
            Account.Kind.SignedIn => UI.Stack(12,
                Labeled("Signed in as", UI.Text(model.Current.Text.Length > 0 ? model.Current.Text : "your account", 14)),
                Labeled("This PC", UI.Text(AppInfo.ComputerName, 14)),
                Labeled("Windows", UI.Text(AppInfo.WindowsVersion, 14)),
                Labeled("Captioning time", UI.Text(UI.TimeLeft(model.MinutesLimit, model.MinutesUsed), 14)),
                UI.Row(10,
                    UI.Button("Change password…", () => AccountViews.ChangePassword(this.model, this)),
                    UI.Button("Sign out", () => this.model.SignOut()))),
            Account.Kind.Blocked => UI.Stack(12,
                UI.Text(model.Current.Text, 14),
                UI.Row(0, UI.Button("Sign out", () => this.model.SignOut()))),
            Account.Kind.NeedsTerms => UI.Stack(12,
                Labeled("Signed in as", UI.Text(model.Current.Text, 14)),
                UI.Text("Accept the Terms of Use in the main window to use captions.", 14),
                UI.Row(0, UI.Button("Sign out", () => this.model.SignOut()))),
            Account.Kind.Unverified => UI.Stack(12,
                UI.Text($"Enter the code sent to {model.Current.Text} in the main window.", 14),
                UI.Row(0, UI.Button("Sign out", () => this.model.SignOut()))),
            Account.Kind.Pending => UI.Stack(12,
                UI.Text("Your account is waiting for approval. You'll get an email when it's ready.", 14),
                UI.Row(0, UI.Button("Sign out", () => this.model.SignOut()))),
            _ => UI.Text("Not signed in. Sign in from the main window.", 14),
        };
        var support = UI.Text("", 13, color: UI.Secondary);
        support.Inlines.Add("Questions about your account: ");
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("support@vendor.example")) { NavigateUri = new Uri("mailto:support@vendor.example") };
        // A Hyperlink in an ordinary window does not navigate by itself, so the click is handed to
        // UI.Open.
        link.RequestNavigate += (_, e) => UI.Open(e.Uri.ToString());
        support.Inlines.Add(link);
        return UI.Stack(16, UI.Panel(card), support);
    }

    UIElement UpdateSettings()
    {
        var u = model.Updates;
        var body = new List<UIElement> { Labeled("This version", UI.Text(AppInfo.Version, 14)) };
        // No latest release means either that no check has run yet or that the last check found
        // nothing newer.
        if (u.Latest is null) body.Add(Labeled("Latest", UI.Text(u.LastChecked is null ? "Not checked yet" : "You're up to date", 14)));
        else
        {
            body.Add(Labeled("Latest", UI.Text(u.Latest.Version, 14)));
            // An itemized change list takes precedence over the notes; the notes are shown only
            // when the list is empty.
            if (u.Latest.ChangeList.Count > 0) body.Add(UpdateView.Changelog(u.Latest.ChangeList));
            else if (u.Latest.Notes.Length > 0) body.Add(UI.Text(u.Latest.Notes, 14));
            body.Add(UpdateView.Progress(u));
            // The installer button needs both the finished state and a known file; while a
            // download runs, neither button is shown.
            if (u.State == Updates.Kind.Downloaded && u.DownloadedFile is { } file)
                body.Add(UI.Row(0, UI.Button("Open installer", () => UI.Open(file))));
            else if (u.State != Updates.Kind.Downloading)
                body.Add(UI.Row(0, UI.Button($"Download version {u.Latest.Version}", () => u.Download())));
        }
        // Declared first so that the click lambda can refer to the button it belongs to.
        Button? check = null;
        check = UI.Button("Check now", () => UI.Busy(check!, u.Check));
        body.Add(UI.Row(10,
            u.LastChecked is { } when ? UI.Text($"Checked {when:t}", 13, null, UI.Secondary, false) : null,
            null,
            check));
        return UI.Panel(UI.Stack(14, body.ToArray()));
    }
}
