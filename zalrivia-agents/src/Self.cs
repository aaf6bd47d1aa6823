using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// This exe, and the exe another process runs, by path. The path of the process image is what
/// Windows reports for a process, so a worker or gate of this same exe is recognised by it.
/// </summary>
internal static class Self
{
  /// <summary>The full path of this exe.</summary>
  public static string Exe { get { return System.Reflection.Assembly.GetEntryAssembly().Location; } }

  /// <summary>The full path of the exe a process runs, or null when it can't be read.</summary>
  public static string Image(int pid)
  {
    IntPtr h = OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
    if (h == IntPtr.Zero) return null;
    try
    {
      var sb = new StringBuilder(1024);
      int size = sb.Capacity;
      return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
    }
    finally { CloseHandle(h); }
  }

  [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
}
