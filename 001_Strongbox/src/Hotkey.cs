using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using WinInput = System.Windows.Input;

namespace Strongbox;

/// <summary>
/// A system-wide key combination that locks everything.
/// </summary>
public sealed class Hotkey : IDisposable
{
    private readonly HwndSource _window;

    /// <summary>Raised on the UI thread.</summary>
    public event Action? Pressed;

    /// <summary>True while the combination is actually registered. A setting that cannot hold its
    /// shortcut must say so, not silently do nothing.</summary>
    public bool Held { get; private set; }

    public nint Handle => _window.Handle;

    /// <summary>Why the combination could not be taken, if it could not.</summary>
    public string Problem { get; private set; } = "";

    const int Id = 1;

    public Hotkey()
    {
        // A message-only window receives WM_HOTKEY without a visible window, so it works while the
        // main window is closed.
        _window = new HwndSource(new HwndSourceParameters("Strongbox.Hotkey")
        {
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE: never shows
            WindowStyle = 0,
        });
        _window.AddHook(WndProc);
    }

    /// <summary>"Ctrl+Alt+F12" to (modifiers, virtual key). Null if unusable.</summary>
    public static (uint Mods, uint Vk)? Parse(string combo)
    {
        const uint alt = 0x1, ctrl = 0x2, shift = 0x4, win = 0x8;
        uint mods = 0;
        uint vk = 0;
        foreach (string word in combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (word.ToLowerInvariant())
            {
                case "alt": mods |= alt; continue;
                case "ctrl": case "control": mods |= ctrl; continue;
                case "shift": mods |= shift; continue;
                case "win": case "windows": mods |= win; continue;
            }
            // A digit names its key (D0 to D9); no number is read as the enum's value.
            string name = word.Length == 1 && char.IsAsciiDigit(word[0]) ? "D" + word : word;
            if (int.TryParse(name, out _) || !Enum.TryParse(name, true, out WinInput.Key k) || k == WinInput.Key.None) return null;
            vk = (uint)KeyInterop.VirtualKeyFromKey(k);
        }
        // A bare key without a modifier is refused, as is a combination that is only modifiers. If
        // several keys are named, the last one wins.
        return vk != 0 && mods != 0 ? (mods, vk) : null;
    }

    /// <summary>"Ctrl+Alt+F12" from something the keyboard produced, or null if it cannot be one: the
    /// modifier must be something other than Shift alone.</summary>
    public static string? Describe(WinInput.Key key, WinInput.ModifierKeys mods)
    {
        if (key is WinInput.Key.LeftShift or WinInput.Key.RightShift or
                  WinInput.Key.LeftCtrl or WinInput.Key.RightCtrl or
                  WinInput.Key.LeftAlt or WinInput.Key.RightAlt or
                  WinInput.Key.LWin or WinInput.Key.RWin or WinInput.Key.System or WinInput.Key.None)
            return null;
        // Shift alone is refused because it would swallow ordinary typing system-wide.
        if (mods == ModifierKeys.None || mods == ModifierKeys.Shift) return null;

        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>Registers the combination or is told why not. An empty combination just unregisters.</summary>
    public void Take(string combo)
    {
        // Any earlier registration is released first, so re-taking never leaves two combinations
        // live. Problem is also cleared, so it always reflects this attempt.
        Release();
        if (combo.Trim().Length == 0) return;
        if (Parse(combo) is not (var mods, var vk))
        {
            Problem = "“" + combo + "” is not a usable shortcut.";
            return;
        }
        // MOD_NOREPEAT stops a held combination from firing repeatedly.
        if (Native.RegisterHotKey(_window.Handle, Id, mods | Native.MOD_NOREPEAT, vk)) { Held = true; return; }
        int why = Marshal.GetLastWin32Error();
        // Error 1409 is the Win32 code for a hotkey already registered elsewhere.
        Problem = why == 1409 ? combo + " is already taken by another program." : "Windows would not register " + combo + ".";
    }

    public void Release()
    {
        // Unregistering is done only when held, so Release is safe to call repeatedly, including
        // from Dispose.
        if (Held) Native.UnregisterHotKey(_window.Handle, Id);
        Held = false;
        Problem = "";
    }

    public void Dispose()
    {
        Release();
        _window.Dispose();
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == Native.WM_HOTKEY && wParam.ToInt32() == Id)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return 0;
    }
}
