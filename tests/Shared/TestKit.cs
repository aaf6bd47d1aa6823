// Helpers shared by the test projects: scratch folders, the built programs in out/, a loopback
// page server, and running a program's Main with its windows on a UI thread of its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class TestKit
{
  public static readonly string Repo = FindRepo();
  public static string Out { get { return Path.Combine(Repo, "out"); } }

  static string FindRepo()
  {

    string d = AppDomain.CurrentDomain.BaseDirectory;
    while (d != null && !File.Exists(Path.Combine(d, "zalriVia.sln"))) d = Path.GetDirectoryName(d);
    return d;
  }

  public static string Scratch()
  {
    string d = Path.Combine(Path.GetTempPath(), "zalrivia-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    Directory.CreateDirectory(d);
    return d;
  }

  /// <summary>
  /// A scratch home for the programs this test starts, and for the %APPDATA% / %LOCALAPPDATA% the
  /// code reads from the environment, with stubs/bin first on PATH. Mono fixes this process's own
  /// special folders at start, so the test command gives the whole run a scratch HOME; this refuses
  /// to run in a real one.
  /// </summary>
  public static string Home()
  {
    string own = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    if (!own.StartsWith(Path.GetTempPath()) && !own.StartsWith("/tmp/"))
      throw new InvalidOperationException("run the tests with HOME=$(mktemp -d), not in " + own);
    string home = Scratch();
    Environment.SetEnvironmentVariable("HOME", home);
    Environment.SetEnvironmentVariable("APPDATA", Path.Combine(home, ".config"));
    Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(home, ".local", "share"));
    Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
    string bin = Path.Combine(Repo, "stubs", "bin");
    string path = Environment.GetEnvironmentVariable("PATH") ?? "";
    if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    return home;
  }

  /// <summary>Starts a built program under mono and returns its exit code, with what it printed.</summary>
  public static int Start(string exe, string args, out string output, int seconds = 60, string stdin = null)
  {
    var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
    {
      UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
      RedirectStandardInput = stdin != null
    };
    using (Process p = Process.Start(psi))
    {
      // Read line by line rather than to the end: a program may leave a child behind (a worker)
      // that holds the same output open long after the program itself has exited.
      var said = new StringBuilder();
      Action<StreamReader> pump = r => { string l; while ((l = r.ReadLine()) != null) lock (said) said.Append(l).Append('\n'); };
      new Thread(() => pump(p.StandardOutput)) { IsBackground = true }.Start();
      new Thread(() => pump(p.StandardError)) { IsBackground = true }.Start();
      if (stdin != null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
      if (!p.WaitForExit(seconds * 1000)) { try { p.Kill(); } catch { } throw new TimeoutException(exe + " " + args); }
      int was = -1;
      for (int i = 0; i < 20; i++) { Thread.Sleep(50); lock (said) { if (said.Length == was) break; was = said.Length; } }
      lock (said) output = said.ToString();
      return p.ExitCode;
    }
  }

  /// <summary>
  /// Runs a program's Main on a UI thread of its own, printing into output. Every 100 ms, while a
  /// window is open, step gets the first one; after the time allowed every window is closed.
  /// </summary>
  public static int RunMain(Type program, string[] args, Action<Form> step, out string output, int seconds = 30)
  {
    MethodInfo main = program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
    return Run(() => (int)main.Invoke(null, new object[] { args }), step, out output, seconds);
  }

  /// <summary>Shows a window the way its program does, stepping it as RunMain does; returns the window once closed.</summary>
  public static T RunForm<T>(Func<T> make, Action<Form> step, int seconds = 30) where T : Form
  {
    T form = null;
    string output;
    Run(() => { form = make(); Application.Run(form); return 0; }, f => { if (form != null && !form.IsDisposed) step(form); }, out output, seconds);
    return form;
  }

  static int Run(Func<int> body, Action<Form> step, out string output, int seconds)
  {
    int code = -1;
    Exception failure = null;
    var said = new StringWriter();
    TextWriter was = Console.Out;
    OnUiThread(() =>
    {
      try
      {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        ThreadExceptionEventHandler thrown = (o, e) => { failure = failure ?? e.Exception; };
        Application.ThreadException += thrown;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        DateTime end = DateTime.Now.AddSeconds(seconds);
        timer.Tick += delegate
        {
          Form f = Application.OpenForms.Cast<Form>().FirstOrDefault();
          if (DateTime.Now > end)
          {
            timer.Stop();
            failure = failure ?? new TimeoutException("the window was still open");
            foreach (Form x in Application.OpenForms.Cast<Form>().ToList()) x.Close();
            return;
          }
          if (f == null || step == null) return;
          try { step(f); } catch (Exception e) { failure = failure ?? e; timer.Stop(); f.Close(); }
        };
        timer.Start();
        Console.SetOut(said);
        code = body();
        timer.Stop();
        Application.ThreadException -= thrown;
      }
      catch (Exception e) { failure = failure ?? (e is TargetInvocationException ? e.InnerException : e); }
      finally { Console.SetOut(was); }
    });
    output = said.ToString();
    if (failure != null) throw new Exception("failed: " + failure.Message + "\n" + output, failure);
    return code;
  }

  // Each program's Main runs on a UI thread of its own, as it would in its own process.
  public static void OnUiThread(Action a)
  {
    var t = new Thread(() => a());
    t.SetApartmentState(ApartmentState.STA);
    t.Start();
    t.Join();
  }

  /// <summary>Ends every process whose environment holds the marker (a scratch folder), such as a scheduler a program left running.</summary>
  public static void KillByEnvironment(string marker)
  {
    foreach (string proc in Directory.GetDirectories("/proc"))
      try
      {
        if (File.ReadAllText(proc + "/environ").Contains(marker)) Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
      }
      catch { }
  }

  /// <summary>The controls of a form of the given type, at any depth.</summary>
  public static IEnumerable<T> All<T>(Control c) where T : Control
  {
    foreach (Control x in c.Controls)
    {
      if (x is T) yield return (T)x;
      foreach (T y in All<T>(x)) yield return y;
    }
  }
}

/// <summary>A loopback HTTP server answering each request from a function of its path.</summary>
internal sealed class PageServer : IDisposable
{
  readonly HttpListener listener = new HttpListener();
  public readonly string Url;
  public readonly List<string> Asked = new List<string>();

  public PageServer(Func<string, string> answer)
  {
    int port = FreePort();
    Url = "http://127.0.0.1:" + port + "/";
    listener.Prefixes.Add(Url);
    listener.Start();
    new Thread(() =>
    {
      while (listener.IsListening)
      {
        HttpListenerContext c;
        try { c = listener.GetContext(); } catch { return; }
        lock (Asked) Asked.Add(c.Request.Url.AbsolutePath);
        string body = answer(c.Request.Url.AbsolutePath);
        c.Response.StatusCode = body == null ? 404 : 200;
        byte[] b = Encoding.UTF8.GetBytes(body ?? "not found");
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
      }
    }) { IsBackground = true }.Start();
  }

  public static int FreePort()
  {
    var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int port = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return port;
  }

  public void Dispose() { try { listener.Stop(); } catch { } }
}
