// Stand-in for the Edge WebView2 runtime and its WinForms control: just the members the suite's
// windows use. It runs no script; it reads the page it is sent to (a file in a mapped virtual-host
// folder, or an HTTP answer) and paints the address it shows. What a page would do (post a
// message, open a window, ask to close, ask for a permission) is raised through the Page* methods.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
  public class WebView2 : Control
  {
    public Color DefaultBackgroundColor { get; set; } = Color.White;
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Uri Source
    {
      get { return CoreWebView2 == null || CoreWebView2.Source == null ? null : new Uri(CoreWebView2.Source); }
      // Before EnsureCoreWebView2Async has run, the address is dropped here, whereas the real
      // control starts initialization itself and navigates once it is ready.
      set { if (CoreWebView2 != null) CoreWebView2.Navigate(value.ToString()); }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
      // The environment is ignored and the task is already complete, whereas the real control
      // starts the browser process with that environment and completes later.
      if (CoreWebView2 == null)
      {
        CoreWebView2 = new CoreWebView2(this);
        CoreWebView2.Changed += delegate { Invalidate(); };
      }
      return Task.FromResult(0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      e.Graphics.Clear(DefaultBackgroundColor);
      string shown = CoreWebView2 == null ? "" : CoreWebView2.Source ?? "";
      TextRenderer.DrawText(e.Graphics, shown, Font, ClientRectangle, Color.FromArgb(60, 60, 64),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
  }
}

namespace Microsoft.Web.WebView2.Core
{
  public class WebView2RuntimeNotFoundException : Exception
  {
    public WebView2RuntimeNotFoundException(string message = null) : base(message ?? "WebView2 runtime not found") { }
  }

  public class CoreWebView2EnvironmentOptions
  {
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
    public string AdditionalBrowserArguments { get; set; }
  }

  public class CoreWebView2Environment
  {
    public string UserDataFolder { get; private set; }

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
                                                          CoreWebView2EnvironmentOptions options = null)
    {
      if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
      // This never fails: the browser folder and the options are ignored and no runtime is looked
      // for, whereas the real CreateAsync throws WebView2RuntimeNotFoundException when no runtime
      // is installed.
      return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }
  }

  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
  public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect = 12, ConnectionAborted = 9, OperationCanceled = 14 }

  public class CoreWebView2Settings
  {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Edg/120.0";
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs
  {
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public CoreWebView2PermissionState State { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
  {
    private readonly string text;
    internal CoreWebView2WebMessageReceivedEventArgs(string text) { this.text = text; }
    /// <summary>
    /// Only backslashes and quotes are escaped here, whereas the real property gives valid JSON
    /// with control characters such as newlines escaped as well.
    /// </summary>
    public string WebMessageAsJson { get { return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; } }
    public string TryGetWebMessageAsString() { return text; }
  }

  public class CoreWebView2
  {
    private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Control owner;

    internal CoreWebView2(Control owner) { this.owner = owner; }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; }
    /// <summary>The text of the page now shown (what was read for Source), or null when it could not be read.</summary>
    public string Document { get; private set; }
    /// <summary>Every script handed to ExecuteScriptAsync or AddScriptToExecuteOnDocumentCreatedAsync, in order.</summary>
    public List<string> Scripts { get; } = new List<string>();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<object> WindowCloseRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    internal event EventHandler Changed;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
      // The access kind is ignored, so every mapped folder can be read as if Allow were given.
      folders[hostName] = folderPath;
    }

    public void Navigate(string uri)
    {
      var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      if (NavigationStarting != null) NavigationStarting(this, start);
      if (start.Cancel) return;
      Source = uri;
      Raise(Changed, EventArgs.Empty);
      Task.Run(() => Read(uri)).ContinueWith(t => OnUi(() =>
      {
        if (Source != uri) return;
        Document = t.Result;
        Raise(Changed, EventArgs.Empty);
        if (NavigationCompleted != null)
          NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs
          {
            IsSuccess = t.Result != null,
            WebErrorStatus = t.Result != null ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect
          });
      }));
    }

    public void NavigateToString(string htmlContent)
    {
      var start = new CoreWebView2NavigationStartingEventArgs { Uri = "about:blank" };
      if (NavigationStarting != null) NavigationStarting(this, start);
      if (start.Cancel) return;
      Source = "about:blank";
      Document = htmlContent;
      Raise(Changed, EventArgs.Empty);
      OnUi(() => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }); });
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
      // No script runs: it is only recorded, and the result is always the JSON text null, whereas
      // the real call returns the script's result as JSON.
      Scripts.Add(javaScript);
      return Task.FromResult("null");
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
      Scripts.Add(javaScript);
      return Task.FromResult(Scripts.Count.ToString());
    }

    /// <summary>What a page's window.chrome.webview.postMessage(text) raises.</summary>
    public void PagePostsMessage(string text) { Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(text)); }

    /// <summary>What a page's window.open(uri) raises; true when the host handled it.</summary>
    public bool PageOpensWindow(string uri)
    {
      var a = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
      Raise(NewWindowRequested, a);
      return a.Handled;
    }

    /// <summary>What a page's window.close() raises.</summary>
    public void PageClosesWindow() { Raise(WindowCloseRequested, (object)null); }

    /// <summary>What a page asking for a device or permission raises; returns the host's answer.</summary>
    public CoreWebView2PermissionState PageRequestsPermission(CoreWebView2PermissionKind kind)
    {
      var a = new CoreWebView2PermissionRequestedEventArgs { Uri = Source, PermissionKind = kind };
      Raise(PermissionRequested, a);
      return a.State;
    }

    private void Raise<T>(EventHandler<T> handler, T args) { if (handler != null) handler(this, args); }
    private void Raise(EventHandler handler, EventArgs args) { if (handler != null) handler(this, args); }

    private void OnUi(Action a)
    {
      if (owner.IsHandleCreated && !owner.IsDisposed) owner.BeginInvoke(a); else a();
    }

    // The page's text: a file under a mapped host name, or the body of an HTTP(S) answer.
    private string Read(string address)
    {
      try
      {
        Uri u = new Uri(address);
        string folder;
        if (folders.TryGetValue(u.Host, out folder))
        {
          string file = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
          return File.Exists(file) ? File.ReadAllText(file) : null;
        }
        if (u.Scheme != "http" && u.Scheme != "https") return null;
        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(u);
        q.Proxy = null;
        q.Timeout = 5000;
        using (WebResponse r = q.GetResponse())
        using (StreamReader sr = new StreamReader(r.GetResponseStream()))
          return sr.ReadToEnd();
      }
      catch (Exception) { return null; }
    }
  }
}
