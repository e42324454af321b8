/*
 * The captions shortcuts. A bare Space, S or C starts, stops or clears captions while the main
 * window is in front and the keyboard is not in a text box. With the global shortcuts setting on,
 * Ctrl+Alt with the same key does so from any app: Update registers each one with Windows for the
 * main window's handle, and the window's WM_HOTKEY messages run them. A key another app already
 * holds can't be registered and is listed in Taken.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace MelriTec;

/// <summary>Space, S and C in the window, and Ctrl+Alt with them in any app.</summary>
internal sealed class Hotkeys
{
    public enum Shortcut { Start, Stop, Clear }

    /// <summary>Each shortcut, its key and the key's name as shown to the person.</summary>
    public static readonly (Shortcut Shortcut, Key Key, string Keys)[] All =
    [
        (Shortcut.Start, Key.Space, "Space"),
        (Shortcut.Stop, Key.S, "S"),
        (Shortcut.Clear, Key.C, "C"),
    ];

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    /// <summary>The id of the first shortcut's registration; the others follow in the order of All.</summary>
    private const int FirstId = 0x4D54;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    private readonly AppModel model;
    private nint handle;

    public Hotkeys(AppModel model) => this.model = model;

    /// <summary>The Ctrl+Alt keys that another app already holds, for example "Ctrl+Alt+S".</summary>
    public List<string> Taken { get; } = [];

    /// <summary>Runs the shortcut of a key pressed without modifiers, unless the keyboard is in a
    /// text box; true when the key was taken.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.None || Keyboard.FocusedElement is TextBoxBase or PasswordBox)
            return false;
        foreach (var (shortcut, key, _) in All)
        {
            if (e.Key != key) continue;
            Run(shortcut);
            return true;
        }
        return false;
    }

    /// <summary>Takes the window's WM_HOTKEY messages and registers the global shortcuts.</summary>
    public void Attach(Window window)
    {
        handle = new WindowInteropHelper(window).Handle;
        HwndSource.FromHwnd(handle).AddHook(WndProc);
        Update();
    }

    /// <summary>Registers the Ctrl+Alt shortcuts when the setting is on, and takes them back when
    /// it is off.</summary>
    public void Update()
    {
        if (handle == 0) return;
        Taken.Clear();
        for (var i = 0; i < All.Length; i++)
        {
            UnregisterHotKey(handle, FirstId + i);
            if (Settings.Current.GlobalShortcuts &&
                !RegisterHotKey(handle, FirstId + i, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(All[i].Key)))
                Taken.Add("Ctrl+Alt+" + All[i].Keys);
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        var index = (int)wParam - FirstId;
        if (msg == WM_HOTKEY && index >= 0 && index < All.Length)
        {
            Run(All[index].Shortcut);
            handled = true;
        }
        return 0;
    }

    private void Run(Shortcut shortcut)
    {
        switch (shortcut)
        {
            case Shortcut.Start: model.StartCaptions(); break;
            case Shortcut.Stop: model.StopCaptions(); break;
            case Shortcut.Clear: model.ClearCaptions(); break;
        }
    }
}
