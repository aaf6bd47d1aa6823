/*
 * Declares Win32 constants, structs and P/Invoke entry points from user32, dwmapi, shell32 and
 * kernel32, plus small helpers built on them. The helpers read a window's visible bounds, move
 * windows without touching z-order, report DPI, and pick the host app's main window.
 * FindClaudeWindow takes its process IDs from Host.Pids, so Host.Codex must already be set. It
 * walks every top-level window and keeps only visible, unowned, titled, non-tool, non-minimized
 * ones. Among those it returns the window matching a bounds hint, or the largest window when there
 * is no hint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal static class Native
{
  /// <summary>
  /// Raw Win32 values for GetWindowLongPtr, SetWindowPos, GetWindow, DWM attributes and win-event
  /// hooks; each must equal its Windows SDK definition or the calls act on the wrong field or
  /// event.
  /// </summary>
  public const int GWL_EXSTYLE = -20;
  public const int GWLP_HWNDPARENT = -8;
  public const int WS_EX_TOOLWINDOW = 0x80;
  public const int WS_EX_TOPMOST = 0x8;
  public const uint SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOZORDER = 4, SWP_NOACTIVATE = 0x10;
  public const uint SWP_NOOWNERZORDER = 0x200;
  public const uint GW_HWNDPREV = 3, GW_OWNER = 4;
  public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
  public const uint EVENT_SYSTEM_FOREGROUND = 0x3;
  public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
  public const uint WINEVENT_OUTOFCONTEXT = 0x0;
  public const int OBJID_WINDOW = 0;

  /// <summary>
  /// Sequential layout lets this marshal as the Win32 RECT. Right and Bottom are exclusive edges,
  /// so width is Right minus Left.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct RECT { public int Left, Top, Right, Bottom; }

  public delegate bool EnumProc(IntPtr h, IntPtr l);

  [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
  [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
  [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
  [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
  [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
  [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
  [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(IntPtr h);
  [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern IntPtr GetWindowLongPtr(IntPtr h, int i);
  [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);

  /// <summary>
  /// Marshaled as a native function pointer. The managed delegate must stay referenced for as long
  /// as the hook exists, or the garbage collector may free it while Windows still calls it.
  /// </summary>
  public delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);
  [DllImport("user32.dll")]
  public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr mod, WinEventProc cb, uint pid, uint tid, uint flags);
  [DllImport("user32.dll")] public static extern bool UnhookWinEvent(IntPtr hook);
  [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);
  /// <summary>DWMWA_CLOAK (13) hides or shows a window without unmapping it; false when DWM refused.</summary>
  public static bool Cloak(IntPtr h, bool on) { int v = on ? 1 : 0; try { return DwmSetWindowAttribute(h, 13, ref v, 4) == 0; } catch { return false; } }

  [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);
  [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
  [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
  /// <summary>Makes owner the owner of win, so win stays above it and minimizes with it.</summary>
  public static void SetOwner(IntPtr win, IntPtr owner) { SetWindowLongPtr(win, GWLP_HWNDPARENT, owner); }

  public const uint MONITOR_DEFAULTTONEAREST = 2;
  [StructLayout(LayoutKind.Sequential)]
  public struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
  [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO mi);

  public const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3;
  [StructLayout(LayoutKind.Sequential)]
  public struct APPBARDATA { public int cbSize; public IntPtr hWnd; public uint uCallbackMessage, uEdge; public RECT rc; public IntPtr lParam; }
  [DllImport("shell32.dll")] public static extern UIntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);

  [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
  [DllImport("kernel32.dll")] public static extern bool AttachConsole(int pid);
  [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
  [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr h);
  /// <summary>
  /// Falls back to 96 (100% scale) when GetDpiForWindow returns 0 or is missing and throws. At 144
  /// DPI, callers get a 1.5 scale factor.
  /// </summary>
  public static int DpiOf(IntPtr h) { try { uint d = GetDpiForWindow(h); if (d > 0) return (int)d; } catch {} return 96; }
  /// <summary>
  /// Tries per-monitor v2 awareness first and falls back to system-wide awareness. Main calls this
  /// before any window exists, so coordinates are in physical pixels.
  /// </summary>
  public static void MakeDpiAware()
  {
    try { if (SetProcessDpiAwarenessContext((IntPtr)(-4))) return; } catch {}  // PER_MONITOR_AWARE_V2
    try { SetProcessDPIAware(); } catch {}
  }

  /// <summary>
  /// Turns edges into position and size. For example, {100,50,1380,910} becomes 1280x860 at
  /// (100,50). Z-order and activation are left unchanged.
  /// </summary>
  public static void Place(IntPtr win, RECT r)
  {
    SetWindowPos(win, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                 SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
  }
  public static bool Same(RECT a, RECT b)
  {
    return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
  }
  /// <summary>
  /// DWM extended frame bounds exclude the invisible resize borders, so these are the edges the
  /// user sees. GetWindowRect is used when DWM returns a failing HRESULT.
  /// </summary>
  public static RECT VisibleBounds(IntPtr hwnd)
  {
    RECT r;
    if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) != 0)
      GetWindowRect(hwnd, out r);
    return r;
  }
  /// <summary>
  /// Filled on the first call only, so toolbar processes started after that call are not
  /// recognized.
  /// </summary>
  private static HashSet<uint> toolbarPids;
  public static bool IsToolbar(IntPtr h)
  {
    if (toolbarPids == null)
    {
      toolbarPids = new HashSet<uint>();
      foreach (Process t in Process.GetProcessesByName("zalriVia")) { toolbarPids.Add((uint)t.Id); t.Dispose(); }
    }
    uint pid;
    GetWindowThreadProcessId(h, out pid);
    return toolbarPids.Contains(pid);
  }
  /// <summary>
  /// With a hint, returns only the window whose visible bounds match the hint, or zero; it never
  /// falls back to the largest window. Without a hint, returns the largest candidate. Returns zero
  /// when the host has no processes.
  /// </summary>
  public static IntPtr FindClaudeWindow(RECT? hint)
  {
    HashSet<uint> pids = new HashSet<uint>(Host.Pids());
    if (pids.Count == 0) return IntPtr.Zero;
    IntPtr best = IntPtr.Zero, match = IntPtr.Zero;
    long bestArea = 0;
    EnumWindows(delegate (IntPtr h, IntPtr l)
    {
      uint pid;
      GetWindowThreadProcessId(h, out pid);
      // These filters drop other processes' windows, hidden ones, owned popups and dialogs,
      // untitled windows, tool windows and minimized windows.
      if (!pids.Contains(pid) || !IsWindowVisible(h)) return true;
      if (GetWindow(h, GW_OWNER) != IntPtr.Zero) return true;
      if (GetWindowTextLength(h) == 0) return true;
      if ((GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0) return true;
      if (IsIconic(h)) return true;
      RECT b = VisibleBounds(h);
      // Each edge may differ by up to 2 pixels. The first match in enumeration order is kept and
      // later ones are ignored.
      if (hint.HasValue && match == IntPtr.Zero &&
          Math.Abs(b.Left - hint.Value.Left) <= 2 && Math.Abs(b.Top - hint.Value.Top) <= 2 &&
          Math.Abs(b.Right - hint.Value.Right) <= 2 && Math.Abs(b.Bottom - hint.Value.Bottom) <= 2)
        match = h;
      RECT wr;
      GetWindowRect(h, out wr);
      // Area uses the full window rect, not the visible bounds. The long arithmetic keeps large
      // sizes from overflowing int.
      long area = (long)(wr.Right - wr.Left) * (wr.Bottom - wr.Top);
      if (area > bestArea) { bestArea = area; best = h; }
      return true;
    }, IntPtr.Zero);
    return hint.HasValue ? match : best;
  }
}
