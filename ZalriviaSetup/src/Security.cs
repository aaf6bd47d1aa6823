using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The --security mode: a WebView2 window over Claude's that shows, as a page, what Claude (or
/// Codex) is allowed to do on this computer, read from its own settings the way the Status panel
/// reads them. It closes when the page asks, or on Escape.
/// </summary>
internal static class Security
{
    public const string WindowTitle = "zalriVia Security";

    /// <summary>This program's folder; its parent is the install folder, which holds the toolbar's connectors.json.</summary>
    public static string AppDir { get { return Setup.Folder; } }

    public static int Run(string[] args, Rectangle claudeBounds)
    {
        Native.MakeDpiAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        int code = 0;
        var form = new Form { Text = WindowTitle, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, KeyPreview = true, BackColor = Color.FromArgb(248, 248, 249) };
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        form.Bounds = claudeBounds.IsEmpty
            ? new Rectangle(area.Left + (area.Width - Math.Min(1280, area.Width)) / 2, area.Top + (area.Height - Math.Min(860, area.Height)) / 2, Math.Min(1280, area.Width), Math.Min(860, area.Height))
            : claudeBounds;
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = form.BackColor };
        form.Controls.Add(web);
        form.KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) form.Close(); };
        form.Shown += async delegate
        {
            try
            {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalriVia", "setup", "WebView2");
                await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, data));
            }
            catch (WebView2RuntimeNotFoundException) { code = 2; form.Close(); return; }
            catch (Exception) { code = 4; form.Close(); return; }
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The page is this window's own; it goes nowhere else.
            web.CoreWebView2.NavigationStarting += (o, a) => { if (a.Uri != "about:blank") a.Cancel = true; };
            web.CoreWebView2.NewWindowRequested += (o, a) => { a.Handled = true; };
            web.CoreWebView2.WindowCloseRequested += delegate { form.Close(); };
            web.CoreWebView2.WebMessageReceived += (o, a) => { if (a.TryGetWebMessageAsString() == "close") form.Close(); };
            web.CoreWebView2.NavigateToString(Page(Host.Codex ? CodexState.Read() : ClaudeState.Read()));
        };
        Application.Run(form);
        return code;
    }

    /// <summary>The page: one row per setting the state reader found, unknown where it couldn't tell.</summary>
    public static string Page(Dictionary<string, object> state)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>").Append(WindowTitle).Append("</title><style>")
          .Append("body{margin:0;background:#f8f8f9;color:#1c1c1e;font:15px 'Segoe UI',sans-serif}main{max-width:760px;margin:48px auto;padding:0 24px}")
          .Append("h1{font:600 26px 'Segoe UI Semibold','Segoe UI',sans-serif}table{width:100%;border-collapse:collapse;background:#fdfdfd;border:1px solid #d6d6da;border-radius:10px}")
          .Append("td{padding:10px 16px;border-top:1px solid #ececef}td:first-child{color:#5a5a60}button{font:600 14px 'Segoe UI',sans-serif;padding:8px 18px;margin-top:20px}")
          .Append("</style></head><body><main><h1>What ").Append(Host.Codex ? "Codex" : "Claude").Append(" may do on this computer</h1><table>");
        foreach (var kv in state)
            sb.Append("<tr><td>").Append(WebUtility.HtmlEncode(kv.Key)).Append("</td><td>").Append(WebUtility.HtmlEncode(Say(kv.Value))).Append("</td></tr>");
        sb.Append("</table><button onclick=\"window.chrome.webview.postMessage('close')\">Close</button></main></body></html>");
        return sb.ToString();
    }

    /// <summary>A setting as the page and the Status panel say it: on/off, a list, or unknown.</summary>
    internal static string Say(object v)
    {
        if (v == null) return "unknown";
        if (v is bool) return (bool)v ? "on" : "off";
        var list = v as System.Collections.IEnumerable;
        if (list != null && !(v is string))
        {
            var parts = new List<string>();
            foreach (object o in list) parts.Add(Convert.ToString(o));
            return parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray());
        }
        return Convert.ToString(v);
    }
}
