using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// An X screen of a test's own (Xvfb, 1600x1000, no window manager), where a built program is
/// started and driven as a person would, with xdotool. Positions are in the window's pixels.
/// </summary>
public sealed class XScreen : IDisposable
{
  readonly Process xvfb;
  public readonly string Display;

  public XScreen()
  {
    xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1600x1000x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
    Display = ":" + xvfb.StandardOutput.ReadLine().Trim();
  }

  public void Dispose() { try { xvfb.Kill(); } catch { } }

  public string Xdo(string args)
  {
    var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
    psi.EnvironmentVariables["DISPLAY"] = Display;
    using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }
  }

  /// <summary>A fingerprint of what the window shows now (its xwd dump), to tell whether it changed.</summary>
  public string Picture(string window)
  {
    var psi = new ProcessStartInfo("xwd", "-silent -id " + window) { UseShellExecute = false, RedirectStandardOutput = true };
    psi.EnvironmentVariables["DISPLAY"] = Display;
    using (Process p = Process.Start(psi))
    using (var sha = System.Security.Cryptography.SHA256.Create())
    {
      string hash = Convert.ToBase64String(sha.ComputeHash(p.StandardOutput.BaseStream));
      p.WaitForExit();
      return hash;
    }
  }

  /// <summary>The window of that title, waited for.</summary>
  public string Window(string title)
  {
    for (DateTime end = DateTime.Now.AddSeconds(40); DateTime.Now < end; )
    {
      string id = Xdo("search --name \"" + title + "\"").Split('\n')[0];
      if (id.Length > 0) return id;
      Thread.Sleep(100);
    }
    throw new TimeoutException("no window " + title);
  }

  public void Click(string window, int x, int y) { Xdo("windowraise " + window); Xdo("mousemove --window " + window + " " + x + " " + y + " click 1"); Thread.Sleep(700); }

  /// <summary>Asks a window to close, as its title bar's close box does (WM_DELETE_WINDOW); there is no window manager here to do it.</summary>
  public void Close(string window)
  {
    IntPtr d = XOpenDisplay(Display);
    var e = new ClientMessage { Type = 33, Window = (IntPtr)long.Parse(window), MessageType = XInternAtom(d, "WM_PROTOCOLS", false), Format = 32 };
    e.Data0 = XInternAtom(d, "WM_DELETE_WINDOW", false);
    XSendEvent(d, e.Window, false, IntPtr.Zero, ref e);
    XCloseDisplay(d);
  }

  [StructLayout(LayoutKind.Sequential, Size = 192)]   // an XClientMessageEvent in the XEvent union
  struct ClientMessage { public int Type; public IntPtr Serial; public int SendEvent; public IntPtr Display; public IntPtr Window; public IntPtr MessageType; public int Format; public IntPtr Data0; }
  [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
  [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
  [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessage e);
  [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
}
