using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Strongbox;

/// <summary>The few Win32 calls WPF has no wrapper for.</summary>
public static unsafe partial class Native
{
    /// <summary>RegisterHotKey: a held combination fires once, not on every auto-repeat.</summary>
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>The message a registered hotkey sends; wParam is the id it was registered with.</summary>
    public const int WM_HOTKEY = 0x0312;

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterHotKey(nint hWnd, int id);

    // ---- idle time

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>Seconds since the last keyboard or mouse input anywhere in this Windows session.</summary>
    public static double IdleSeconds()
    {
        var info = new LastInputInfo { Size = (uint)sizeof(LastInputInfo) };
        if (!GetLastInputInfo(ref info)) return 0;
        // Both are the 32-bit tick count; unsigned subtraction stays right across its 49-day wrap.
        return unchecked((uint)Environment.TickCount - info.Time) / 1000.0;
    }

    // ---- foreground

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint hWnd, nint processId);

    [LibraryImport("kernel32.dll")]
    private static partial uint GetCurrentThreadId();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AttachThreadInput(uint from, uint to, [MarshalAs(UnmanagedType.Bool)] bool attach);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool BringWindowToTop(nint hWnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Brings a window to the front even when another program has the focus, as when a second launch or the
    /// tray hands over. Windows refuses SetForegroundWindow to a background process, so this briefly shares
    /// input with the foreground window's thread, which is allowed.
    /// </summary>
    public static void ForceForeground(nint hwnd)
    {
        uint them = GetWindowThreadProcessId(GetForegroundWindow(), 0);
        uint me = GetCurrentThreadId();
        bool attached = them != 0 && them != me && AttachThreadInput(me, them, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally { if (attached) AttachThreadInput(me, them, false); }
    }

    // ---- who holds a file (Restart Manager)

    const int ErrorMoreData = 234;

    [StructLayout(LayoutKind.Sequential)]
    struct RmProcessInfo
    {
        public uint ProcessId;
        public uint StartLow, StartHigh;     // FILETIME: two DWORDs, so 4-byte aligned, not a long
        public fixed char AppName[256];      // CCH_RM_MAX_APP_NAME + 1
        public fixed char ServiceName[64];   // CCH_RM_MAX_SVC_NAME + 1
        public int ApplicationType;
        public uint AppStatus;
        public uint SessionId;
        public int Restartable;
    }

    [LibraryImport("rstrtmgr.dll")]
    private static partial int RmStartSession(out uint session, int flags, char* key);

    [LibraryImport("rstrtmgr.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int RmRegisterResources(uint session, uint fileCount, string[] files, uint appCount, nint apps, uint serviceCount, nint services);

    [LibraryImport("rstrtmgr.dll")]
    private static partial int RmGetList(uint session, out uint needed, ref uint count, RmProcessInfo* list, out uint rebootReasons);

    [LibraryImport("rstrtmgr.dll")]
    private static partial int RmEndSession(uint session);

    /// <summary>The names of the programs that have this file open, as Windows shows them; empty when none or unknown.</summary>
    public static List<string> WhoHolds(string path)
    {
        var names = new List<string>();
        char* key = stackalloc char[33];   // CCH_RM_SESSION_KEY + 1
        if (RmStartSession(out uint session, 0, key) != 0) return names;
        try
        {
            if (RmRegisterResources(session, 1, [path], 0, 0, 0, 0) != 0) return names;
            var list = Array.Empty<RmProcessInfo>();
            // The first call only sizes the list. A program can open the file between the calls, which
            // asks for a bigger list again, so a few rounds are allowed.
            for (int round = 0; round < 3; round++)
            {
                uint count = (uint)list.Length, needed;
                int r;
                fixed (RmProcessInfo* p = list)
                {
                    r = RmGetList(session, out needed, ref count, p, out _);
                    if (r == 0) for (int i = 0; i < count; i++) names.Add(new string(p[i].AppName));
                }
                if (r != ErrorMoreData) break;
                list = new RmProcessInfo[needed];
            }
        }
        finally { RmEndSession(session); }
        return names.Distinct().ToList();
    }
}
