/*
 * The ready check that hangs below the main window's pill: one row for each part that captions
 * need (the account, the camera, the caption camera, the captions engine and its connection), each
 * with a check, a waiting mark or what is wrong, read from the model. Refresh builds the rows again
 * from the model as it is; the button at the bottom runs setup again.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelriTec.Views;

/// <summary>Is everything working? One row per part, and a way back into setup.</summary>
internal sealed class ReadyCheck : ContentControl
{
    private readonly AppModel model;
    private readonly Action setup;

    public ReadyCheck(AppModel model, Action setup)
    {
        this.model = model;
        this.setup = setup;
        Width = 380;
        Refresh();
    }

    public void Refresh()
    {
        var account = model.Account;
        var display = model.Display;
        var signedIn = account.Current.Kind is Account.Kind.SignedIn or Account.Kind.Free;
        var rows = UI.Stack(14,
            UI.Title("Ready check", 17),
            Row(account.Current.Kind is Account.Kind.Checking or Account.Kind.Pending ? null : signedIn, "Account", account.Current.Kind switch
            {
                _ when signedIn => account.Current.Text.Length > 0 ? "Signed in as " + account.Current.Text + "." : "Signed in.",
                Account.Kind.Checking => "Checking your account…",
                Account.Kind.NeedsTerms => "Accept the Terms of Use in the main window.",
                Account.Kind.Unverified => "Enter the code sent to " + account.Current.Text + ".",
                Account.Kind.Pending => "Your account is waiting for approval.",
                Account.Kind.Blocked => account.Current.Text,
                _ => "Not signed in.",
            }),
            Row(model.CameraStarted, "Camera", model.CameraStarted
                ? "Using " + model.WebcamName + "."
                : model.CameraProblem ?? "Not turned on yet."),
            Row(model.CaptionCameraOn, "Caption camera", model.CaptionCameraOn
                ? "On. Choose MelriTec as the camera in your video conversation app."
                : model.Camera.Problem.Length > 0 ? model.Camera.Problem : "Not turned on yet."),
            Row(display switch { EngineDisplay.Offline => false, EngineDisplay.Off or EngineDisplay.Warming => null, _ => true },
                "Captions engine", display switch
                {
                    EngineDisplay.Offline => model.Status,
                    EngineDisplay.Off => "Off. Click Start captions.",
                    EngineDisplay.Warming => "Starting…",
                    _ => "Running.",
                }),
            Row(display switch { EngineDisplay.Reconnecting => false, EngineDisplay.Ready or EngineDisplay.Watching => true, _ => null },
                "Connection", display switch
                {
                    EngineDisplay.Reconnecting => "The connection to the captions server dropped. Reconnecting…",
                    EngineDisplay.Ready or EngineDisplay.Watching => "Connected to the captions server.",
                    _ => "Connects when captions start.",
                }),
            UI.Row(0, null, UI.Button("Set up again", setup)));
        rows.Margin = new Thickness(18);
        Content = rows;
    }

    /// <summary>A part and how it stands: working (true), waiting (null) or with a problem (false).</summary>
    private static UIElement Row(bool? ok, string title, string detail)
    {
        var mark = UI.Glyph(ok switch { true => "\uE73E", false => "\uE7BA", _ => "\uE916" }, 16,
            ok switch { true => UI.Green, false => UI.Orange, _ => UI.Secondary });
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 2, 0, 0);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var text = UI.Stack(2, UI.Text(title, 14, FontWeights.SemiBold), UI.Text(detail, 12, color: UI.Secondary));
        Grid.SetColumn(text, 1);
        grid.Children.Add(mark);
        grid.Children.Add(text);
        return grid;
    }
}
