/*
 * Runs a five-page first-run wizard inside a card, with a scrollable body above a footer of
 * progress dots and Later, Back and Continue buttons. Go clamps the page index, rebuilds the body
 * for that page and calls Refresh. Refresh also runs on every model Changed event until the view
 * is unloaded. It rebuilds the account or camera page only when the status that page last drew has
 * changed, then updates the dots and the buttons. Continue stays disabled on the account page
 * until signed in and on the camera page until the camera has started, and on the last page it
 * calls the finish callback instead of advancing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelriTec.Engine;

namespace MelriTec.Views;

/// <summary>First-run setup: welcome, account, camera and video conversation apps.</summary>
internal sealed class SetupView : ContentControl
{
    private readonly AppModel model;
    private readonly Action finish;
    /// <summary>
    /// Current page index, kept within 0..LastPage by Go.
    /// </summary>
    private int page;
    /// <summary>
    /// Index of the final page; the dot count and the Done label both follow from it, so adding a
    /// page means raising it and adding a case to Go's switch.
    /// </summary>
    private const int LastPage = 4;
    private readonly ContentControl body = new();
    private readonly StackPanel dots = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button back, next, later;
    /// <summary>
    /// The sign-in kind and camera state each page was last built with; Refresh compares the model
    /// against these so it rebuilds only on a real change, not on every Changed event.
    /// </summary>
    private Account.Kind shownKind;
    private bool shownCamera;

    public SetupView(AppModel model, Action finish)
    {
        this.model = model;
        this.finish = finish;
        back = UI.Button("Back", () => Go(page - 1));
        // On LastPage Continue stops advancing and calls finish, so Done ends the setup.
        next = UI.Button("Continue", () => { if (page < LastPage) Go(page + 1); else finish(); }, accent: true, minWidth: 110);
        next.IsDefault = true;
        // Later moves ahead one page without the checks that gate Continue; Refresh shows it only
        // on page 3 while the caption camera is off.
        later = UI.Plain("Later", () => Go(page + 1));
        var footer = UI.Row(10, dots, null, later, back, next);

        // Height follows the work area minus 140, kept between 480 and 620: a 1040 work area gives
        // 900, lowered to 620, and a 560 area gives 420, raised to 480.
        var card = new Grid { Width = 600, Height = Math.Min(620, Math.Max(480, SystemParameters.WorkArea.Height - 140)) };
        card.RowDefinitions.Add(new RowDefinition());
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetRow(footer, 1);
        card.Children.Add(footer);
        Content = UI.Card(card, 680, 36);
        // The handler is removed on Unload so the model's event stops calling into a view that has
        // left the screen.
        model.Changed += Refresh;
        Unloaded += (_, _) => model.Changed -= Refresh;
        // Going through Go rather than setting the body directly also runs Refresh, so the dots
        // and buttons are correct before first display.
        Go(0);
    }

    public void Go(int p)
    {
        // Out-of-range requests land on an end page: Back on page 0 asks for -1, which clamps to
        // 0.
        page = Math.Clamp(p, 0, LastPage);
        body.Content = page switch
        {
            0 => Welcome(),
            1 => AccountPage(),
            2 => CameraPage(),
            3 => CaptionCameraPage(),
            _ => HowToUse(),
        };
        Refresh();
    }

    private void Refresh()
    {
        // A page shows a live status (sign-in, camera), so redraw it when that status changes.
        if (page == 1 && model.Account.Current.Kind != shownKind) body.Content = AccountPage();
        // The camera page is rebuilt likewise when CameraStarted no longer matches what it showed.
        if (page == 2 && model.CameraStarted != shownCamera) body.Content = CameraPage();

        // Dots are recreated on each refresh, one per page from 0 to LastPage, with only the
        // current page's dot filled in blue.
        dots.Children.Clear();
        for (int i = 0; i <= LastPage; i++)
            dots.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7, Margin = new Thickness(0, 0, 6, 0),
                Fill = i == page ? UI.Blue : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, 0xA8, 0xA8, 0xB0)),
            });

        back.Visibility = page > 0 ? Visibility.Visible : Visibility.Hidden;
        later.Visibility = page == 3 && !model.CaptionCameraOn ? Visibility.Visible : Visibility.Hidden;
        // The label is taken as the last child of the StackPanel inside the button, so this
        // depends on UI.Button building its content that way; any other layout makes these casts
        // throw.
        var label = (TextBlock)((StackPanel)next.Content).Children[^1];
        label.Text = page == LastPage ? "Done" : "Continue";
        // Only the account and camera pages gate progress; every other page can always continue.
        next.IsEnabled = page switch { 1 => model.Account.IsSignedIn, 2 => model.CameraStarted, _ => true };
    }

    // --- pages ---

    private static UIElement Header(string title, string subtitle) =>
        UI.Stack(4, UI.Title(title), UI.Text(subtitle, 14, color: UI.Secondary));

    private UIElement Welcome()
    {
        // Local builder that puts a bold title and the detail, in the secondary color, into one
        // wrapping text block beside the glyph.
        UIElement Item(string glyph, string title, string detail) =>
            UI.Row(14, UI.Glyph(glyph, 18, UI.Blue),
                UI.Text("", 14, wrap: true).With(t =>
                {
                    t.Inlines.Add(new System.Windows.Documents.Run(title) { FontWeight = FontWeights.SemiBold });
                    t.Inlines.Add(new System.Windows.Documents.Run(", " + detail) { Foreground = UI.Secondary });
                }));

        return UI.Stack(20,
            UI.Icon(112).With(i => i.HorizontalAlignment = HorizontalAlignment.Center),
            UI.Stack(6,
                UI.Title("Welcome to MelriTec", 26).With(t => t.HorizontalAlignment = HorizontalAlignment.Center),
                UI.Text("Captions of your signing, under your video, in any video conversation.", 15, color: UI.Secondary)
                    .With(t => t.TextAlignment = TextAlignment.Center)),
            UI.Stack(14,
                Item("\uE77B", "Create an account or sign in", "then wait for Sam to approve a new account."),
                Item("\uE722", "Turn on your camera", "so the app can watch your signing."),
                Item("\uE714", "Turn on the caption camera", "a camera named MelriTec that Zoom, Teams, Webex and other apps can choose.")),
            UI.Text("It takes about two minutes. Nothing else on your PC is needed: no microphone, screen recording or other permissions.", 13, color: UI.Secondary)
                .With(t => t.TextAlignment = TextAlignment.Center),
            UI.Link("Read the user guide (PDF)", AppInfo.GuideUrl, 13).With(a => a.HorizontalAlignment = HorizontalAlignment.Center));
    }

    private UIElement AccountPage()
    {
        // Records the kind this page is built for, before building, so Refresh can spot a later
        // change.
        shownKind = model.Account.Current.Kind;
        var header = Header("Your account", "Captions work while this PC is signed in to your captions.example account.");
        // Signed-in and blocked states show a status line, needs-terms shows the terms view, and
        // any other kind shows the sign-in panel, with an empty TextBlock when AccountViews.For
        // returns null; both views get a callback that jumps to the camera page.
        UIElement body = model.Account.Current.Kind switch
        {
            Account.Kind.SignedIn => UI.Row(8, UI.Glyph("\uE73E", 16, UI.Green),
                UI.Text(model.Account.Current.Text.Length > 0 ? "Signed in as " + model.Account.Current.Text + "." : "Signed in.",
                    15, FontWeights.SemiBold, UI.Green)),
            Account.Kind.Blocked => UI.Row(8, UI.Glyph("\uE72E", 16, UI.Orange), UI.Text(model.Account.Current.Text, 14, color: UI.Orange)),
            Account.Kind.NeedsTerms => AccountViews.Terms(model, () => Go(2)),
            _ => UI.Panel(AccountViews.For(model, () => Go(2)) ?? new TextBlock(), 20),
        };
        return UI.Stack(22, header, body);
    }

    private UIElement CameraPage()
    {
        // Records the camera state this page is built for, the same way AccountPage does.
        shownCamera = model.CameraStarted;
        var header = Header("Your camera", "The app watches your signing through your camera.");
        UIElement body = model.CameraStarted
            ? UI.Row(16, UI.Glyph("\uE73E", 26, UI.Green),
                UI.Stack(8, UI.Text("Your camera is on.", 15, FontWeights.SemiBold), UI.Text("Using " + model.WebcamName + ". You can choose another camera in Settings.", 13, color: UI.Secondary)))
            : new Func<UIElement>(() =>
            {
                Button? start = null;
                // start is declared before assignment so the click handler can pass its own button
                // to UI.Busy; after StartCamera completes the page is rebuilt and Refresh
                // re-enables Continue. this.body names the field, not the local body.
                start = UI.Button("Turn on camera", () => UI.Busy(start!, async () => { await model.StartCamera(); this.body.Content = CameraPage(); Refresh(); }), accent: true);
                var problem = model.CameraProblem;
                return UI.Row(16, UI.Glyph(problem == null ? "\uE9AE" : "\uE7BA", 26, problem == null ? UI.Secondary : UI.Orange),
                    UI.Stack(8, UI.Text(problem ?? "Click Turn on camera.", 15, FontWeights.SemiBold),
                        problem?.Contains("Privacy") == true ? UI.Button("Open camera settings", () => UI.Open("ms-settings:privacy-webcam")) : null,
                        start));
            })();
        return UI.Stack(22, header, UI.Panel(body, 18),
            UI.Text("Your video isn't recorded or sent anywhere. Only the movement of your hands, face and body goes to captions.example to be read as signs.", 13, color: UI.Secondary));
    }

    private UIElement CaptionCameraPage()
    {
        var header = Header("The caption camera", "Your video with your captions underneath, as a camera your video conversation apps can choose.");
        var camera = model.Camera;
        // Refresh never rebuilds this page, so the status shown is the camera's state when the
        // page was entered.
        UIElement body = camera.IsOn
            ? UI.Row(16, UI.Glyph("\uE73E", 26, UI.Green),
                UI.Stack(8, UI.Text("The caption camera is on.", 15, FontWeights.SemiBold),
                    UI.Text("It appears as MelriTec in your video conversation apps while this app is open.", 13, color: UI.Secondary)))
            : UI.Row(16, UI.Glyph("\uE7BA", 26, UI.Orange),
                UI.Stack(8, UI.Text("The caption camera isn't on", 15, FontWeights.SemiBold), UI.Text(camera.Problem, 13, color: UI.Secondary)));
        return UI.Stack(22, header, UI.Panel(body, 18));
    }

    private UIElement HowToUse()
    {
        // The fixed 150-wide name column lines up the instructions across rows.
        UIElement AppRow(string app, string how) =>
            UI.Row(10, UI.Text(app, 14, FontWeights.SemiBold).With(t => t.Width = 150),
                UI.Text(how, 14, color: UI.Secondary));

        // Draws the step number centred in a 22-pixel circle, corner radius half the size, beside
        // text passed to UI.Rich, which the step texts use to mark button names with **.
        UIElement Step(int n, string text) =>
            UI.Row(10,
                new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x4D, 0x40, 0x9C, 0xFF)),
                    Child = new TextBlock { Text = n.ToString(), FontSize = 13, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                UI.Rich(text, 14));

        return UI.Stack(22,
            Header("Using it in a video conversation", "Do this once in each app. It remembers your choice."),
            UI.Panel(UI.Stack(12,
                AppRow("Zoom", "Settings > Video > Camera, choose MelriTec."),
                AppRow("Microsoft Teams", "Settings > Devices > Camera, choose MelriTec."),
                AppRow("Webex", "Settings > Video > Camera, choose MelriTec."),
                AppRow("In a browser", "The camera menu in the website's settings.")), 18),
            UI.Stack(10,
                Step(1, "Keep MelriTec open during the conversation."),
                Step(2, "Click **Start captions** when you're ready to sign."),
                Step(3, "Change the caption colors, font and size any time in **Settings**.")),
            UI.Text("Video conversation apps show your own video mirrored, so your captions read backwards to you there. The other person sees them the right way. Use the preview here, or the small caption window, to read your own captions.", 13, color: UI.Secondary));
    }
}
