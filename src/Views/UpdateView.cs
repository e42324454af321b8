/*
 * Builds the release prompt card from the model's update state and can rebuild it in place. Card
 * wraps a ContentControl tagged with the model, and Build fills that host with a header, the
 * changelog or notes, Progress's status line and a button row that depends on the state. Refresh
 * walks the logical tree to find that same tagged host and calls Build again, so the card follows
 * a new state without being recreated.
 */
using System.Windows;
using System.Windows.Controls;
using MelriTec.Engine;

namespace MelriTec.Views;

/// <summary>
/// A themed prompt for a new release: what changed, Later, or Update.
/// </summary>
internal static class UpdateView {
	public static UIElement Card(AppModel model, Action refresh) {
		// The model rides on Tag so FindHost can later pick out this host, and Build can rerun
		// from the host alone.
		var host = new ContentControl { Tag = model };
		Build(host, model, refresh);
		return UI.Card(host, 520);
	}

	/// <summary>Rebuild just the popup card.</summary>
	public static void Refresh(Grid overlay, Action refresh) {
		var host = FindHost(overlay);
		// Rebuilds driven from here take the window's refresh as Card does, so their Hide and Done
		// buttons close the card.
		if (host?.Tag is AppModel model)
			Build(host, model, refresh);
	}

	private static ContentControl? FindHost(DependencyObject root) {
		// Depth-first: the root is checked before its logical children, the first tagged
		// ContentControl found wins, and null comes back when none exists.
		if (root is ContentControl { Tag: AppModel } found)
			return found;
		foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) {
			if (FindHost(child) is { } hit)
				return hit;
		}

		return null;
	}

	private static void Build(ContentControl host, AppModel model, Action refresh) {
		var u = model.Updates;
		var latest = u.Latest;
		// With no release known there is nothing to offer, so the card is emptied.
		if (latest is null) {
			host.Content = null;
			return;
		}

		// Each download state gets its own buttons; any other state gets an empty TextBlock in
		// their place.
		var actions = u.State switch {
			Updates.Kind.Available => UI.Row(10,
				UI.Button("Skip this version", u.Skip),
				null,
				UI.Button("Later", u.AskLater),
				UI.Button("Update", () => u.Download(), accent: true)),
			Updates.Kind.Downloading => UI.Row(10,
				null,
				UI.Button("Hide", () => {
					u.WindowOpen = false;
					refresh();
				})),
			Updates.Kind.Downloaded => UI.Row(10,
				null,
				UI.Button("Open installer", () => { if (u.DownloadedFile is { } file) UI.Open(file); }),
				UI.Button("Done", () => {
					u.WindowOpen = false;
					refresh();
				}, accent: true)),
			Updates.Kind.Failed => UI.Row(10,
				null,
				UI.Button("Later", u.AskLater),
				UI.Button("Try again", () => u.Download(), accent: true)),
			_ => (UIElement)new TextBlock()
		};

		host.Content = UI.Stack(16, [
			UI.Row(14,
				UI.Icon(56),
				UI.Stack(2,
					UI.Title($"Version {latest.Version} is available"),
					UI.Text($"You have version {AppInfo.Version}.", 13, color: UI.Secondary, wrap: true))),
			latest.ChangeList.Count > 0
				? new ScrollViewer { Content = Changelog(latest.ChangeList), MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
				: latest.Notes.Length > 0 ? UI.Text(latest.Notes, 14, wrap: true) : null,
			Progress(u),
			actions]);
	}

	/// <summary>The download progress or the thing that went wrong, under the notes.</summary>
	public static UIElement? Progress(Updates u) => u.State switch {
		Updates.Kind.Downloading => UI.Stack(4,
			UI.Text("Downloading…", 12, wrap: true),
			new ProgressBar { Value = u.Progress * 100, Height = 6 }),
		Updates.Kind.Downloaded => UI.Text("It's in your Downloads folder and open. Follow the installer to replace this version, then open the app again.", 13, wrap: true),
		Updates.Kind.Failed => UI.Text(u.Error ?? "The download didn't work.", 13, wrap: true, color: UI.Orange),
		_ => null
	};

	/// <summary>Everything between the version already installed and this one,
	/// grouped by version and by heading.</summary>
	public static UIElement Changelog(List<Updates.Changes> changes) {
		var stack = new StackPanel();
		foreach (var version in changes) {
			var block = new StackPanel();
			// A version heading appears only when several releases are listed; a single release
			// shows just its groups.
			if (changes.Count > 1)
				UI.Add(block, UI.Text($"Version {version.Version}", 15, FontWeights.Bold), 0);
			foreach (var (heading, items) in version.Groups) {
				// Each heading is spaced 8 from what comes before it, and each bullet row below it
				// is spaced 3.
				UI.Add(block, UI.Text(heading, 12, FontWeights.SemiBold, UI.Secondary), 8);
				foreach (var item in items)
					UI.Add(block, UI.Row(7, UI.Text("•", 14, color: UI.Secondary, wrap: false), UI.Text(item, 14, wrap: true)), 3);
			}
			UI.Add(stack, block, 14);
		}

		return stack;
	}
}
