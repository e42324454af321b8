/*
 * Takes the screenshots the user guide shows, for App's --guide-shots DIR. Run stages each state
 * through the staging members the parts already have (Account.Stage, Updates.Stage,
 * CaptionCamera.StageOn, WebcamCapture.Staged), so it starts no camera, engine or network call, and
 * then saves the window's own rendering as a PNG named after what it shows. Before each shot it
 * lets the dispatcher run the model's changes and render.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelriTec.Engine;

namespace MelriTec.Views;

/// <summary>The user guide's screenshots.</summary>
internal static class GuideShots
{
    /// <summary>Makes the folder that the shots, and error.txt on a failure, go to.</summary>
    public static void SetFolder(string dir) => Directory.CreateDirectory(dir);

    public static async Task Run(string dir, AppModel model, MainWindow window)
    {
        WebcamCapture.Staged = [("guide-camera", "Integrated Camera")];

        // Setup, page by page: signed out on the account page, then signed in with the caption
        // camera on for the pages after it.
        string[] pages = ["welcome", "account", "camera", "caption-camera", "how-to-use"];
        window.ShowSetup(true);
        for (var page = 0; page < pages.Length; page++)
        {
            if (page == 1) model.Account.Stage(Account.Kind.SignedOut);
            if (page == 2) model.Account.Stage(Account.Kind.SignedIn, "alex");
            if (page == 3) model.Camera.StageOn();
            window.Setup!.Go(page);
            await Shot(dir, $"setup-{page + 1}-{pages[page]}", window);
        }
        window.ShowSetup(false);
        await Shot(dir, "main-window", window);

        window.OpenReadyCheck();
        await Settle();
        // The ready check is a popup with a window of its own, so its own rendering is taken.
        var popup = PresentationSource.CurrentSources.OfType<HwndSource>()
            .First(source => source.RootVisual is FrameworkElement root && root is not Window && root.IsVisible);
        await Shot(dir, "ready-check", popup.RootVisual);
        window.CloseReadyCheck();

        SettingsWindow.Open(model, window);
        var settings = Application.Current.Windows.OfType<SettingsWindow>().First();
        var tabs = (TabControl)settings.Content;
        foreach (TabItem tab in tabs.Items)
        {
            tabs.SelectedItem = tab;
            await Shot(dir, "settings-" + ((string)tab.Header).ToLowerInvariant(), settings);
        }
        settings.Close();

        SmallWindow.Show(model, window);
        await Shot(dir, "small-window", SmallWindow.Current!);
        SmallWindow.Toggle(model, window);

        var version = Version.Parse(AppInfo.Version);
        var next = $"{version.Major}.{version.Minor + 1}.0";
        model.Updates.Stage(new Updates.Release(next, "", [
            new Updates.Changes(next, ["A small caption window to keep beside your video conversation."],
                ["Captions scroll up more smoothly."], ["The caption camera comes back after the PC wakes up."], []),
        ]), Updates.Kind.Available);
        await Shot(dir, "update", window);
    }

    /// <summary>Lets the model's posted changes run and the windows lay out and render.</summary>
    private static async Task Settle()
    {
        await Dispatcher.Yield(DispatcherPriority.Background);
        await Dispatcher.Yield(DispatcherPriority.Background);
    }

    /// <summary>Saves what the element draws, at the screen's scale, as NAME.png in the folder.</summary>
    private static async Task Shot(string dir, string name, Visual visual)
    {
        await Settle();
        var element = (FrameworkElement)visual;
        var dpi = VisualTreeHelper.GetDpi(visual);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(dir, name + ".png"));
        encoder.Save(file);
    }
}
