/*
 * Runs zalrivia-agents.exe gate-mcp as a child process and talks JSON-RPC over its standard input,
 * one message per line: initialize, the initialized notification, then one request per call. Each
 * test gets scratch folders for the run logs, written files, new desktop files and the file root.
 * The checks read both the replies and the logs the gate writes into the run folder. Gate returns
 * one text per call in reply order: the comma-joined tool names for a tools/list, or the first
 * content text of a tools/call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

public class GateTests
{
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  readonly string run = TestKit.Scratch(), files = TestKit.Scratch(), desktop = TestKit.Scratch(), root = TestKit.Scratch();

  /// <summary>Starts gate-mcp with the options given, makes the calls, and returns each call's text.</summary>
  List<string> Gate(string options, params string[] calls)
  {
    TestKit.Home();
    var lines = new List<string> {
      "{\"jsonrpc\":\"2.0\",\"id\":0,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}",
      "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}" };
    for (int i = 0; i < calls.Length; i++)
      lines.Add(calls[i].StartsWith("tools/") ? "{\"jsonrpc\":\"2.0\",\"id\":" + (i + 1) + ",\"method\":\"" + calls[i] + "\"}"
        : "{\"jsonrpc\":\"2.0\",\"id\":" + (i + 1) + ",\"method\":\"tools/call\",\"params\":" + calls[i] + "}");
    string output;
    // All lines go in at once with a trailing newline, and the exe is given 60 s.
    TestKit.Start(Path.Combine(TestKit.Out, "zalrivia-agents.exe"),
      "gate-mcp --write-dir \"" + files + "\" --log \"" + Path.Combine(run, "gate.log") + "\" --deliver --new-files-dir \"" + desktop + "\" " + options,
      out output, 60, string.Join("\n", lines) + "\n");
    // Only lines starting with { are parsed, so other output is skipped. The first reply answers
    // initialize and must name the server zalrivia.
    var replies = output.Split('\n').Where(l => l.StartsWith("{")).Select(l => (Dictionary<string, object>)Json.DeserializeObject(l)).ToList();
    Assert.Equal("zalrivia", ((Dictionary<string, object>)((Dictionary<string, object>)replies[0]["result"])["serverInfo"])["name"]);
    return replies.Skip(1).Select(r =>
    {
      var result = (Dictionary<string, object>)r["result"];
      if (result.ContainsKey("tools")) return string.Join(",", ((object[])result["tools"]).Select(t => ((Dictionary<string, object>)t)["name"]));
      return (string)((Dictionary<string, object>)((object[])result["content"])[0])["text"];
    }).ToList();
  }

  /// <summary>
  /// Builds the gate tool's arguments: the tool name, its input as raw JSON, and a fixed
  /// tool_use_id.
  /// </summary>
  static string Ask(string tool, string input) { return "{\"name\":\"gate\",\"arguments\":{\"tool_name\":\"" + tool + "\",\"input\":" + input + ",\"tool_use_id\":\"t1\"}}"; }
  static string Behavior(string text) { return (string)((Dictionary<string, object>)Json.DeserializeObject(text))["behavior"]; }
  /// <summary>
  /// Serializes a path as a JSON string, so backslashes and quotes are escaped.
  /// </summary>
  static string P(string path) { return Json.Serialize(path); }

  [Fact]
  public void ListsItsToolsByModeAndLogsEveryDecision()
  {
    // Without --act only gate and the two save tools are listed; --act adds the folder, move and
    // recycle tools.
    Assert.Equal("gate,save_word_doc,save_excel_sheet", Gate("", "tools/list")[0]);
    Assert.Equal("gate,save_word_doc,save_excel_sheet,make_folder,move,recycle", Gate("--act", "tools/list")[0]);
    // A write under the write dir is allowed and one under /etc is denied, and both decisions are
    // logged.
    var r = Gate("", Ask("Write", "{\"file_path\":" + P(Path.Combine(files, "a.md")) + "}"), Ask("Write", "{\"file_path\":\"/etc/a.md\"}"));
    Assert.Equal("allow", Behavior(r[0]));
    Assert.Equal("deny", Behavior(r[1]));
    string log = File.ReadAllText(Path.Combine(run, "gate.log"));
    Assert.Contains("ALLOW Write", log);
    Assert.Contains("DENY Write /etc/a.md", log);
  }

  [Fact]
  public void RefusesWhatTheRulesForbid()
  {
    var r = Gate("--self-email me@example.com --ask-calendar",
      Ask("WebFetch", "{\"url\":\"https://example.com\"}"),
      Ask("WebFetch", "{\"url\":\"https://example.org\"}"),
      Ask("mcp__gmail__send_email", "{\"to\":[\"me@example.com\"]}"),
      Ask("mcp__gmail__send_email", "{\"to\":[\"someone@example.com\"]}"),
      Ask("mcp__gcal__create_event", "{}"),
      Ask("mcp__gmail__archive_email", "{}"),
      Ask("PowerShell", "{\"command\":\"Get-ChildItem -Path 'C:\\\\x' | Sort-Object Length\"}"),
      Ask("PowerShell", "{\"command\":\"Remove-Item -Path 'C:\\\\x'\"}"),
      Ask("Read", "{\"file_path\":\"/home/pat/.ssh/id_rsa\"}"),
      Ask("Read", "{\"file_path\":\"\\\\\\\\server\\\\share\\\\a.txt\"}"));
    // Ten asks give ten answers in order. The self address passes and another fails. A calendar
    // event and an archive are denied. A PowerShell listing piped to a sort passes while
    // Remove-Item fails. The key file and the share path are both refused.
    Assert.Equal(new[] { "allow", "deny", "allow", "deny", "deny", "deny", "allow", "deny", "deny", "deny" }, r.Select(Behavior).ToArray());
    // In a session that has first read a file, even the example.com fetch allowed above is denied.
    var late = Gate("", Ask("Read", "{\"file_path\":\"/tmp/x\"}"), Ask("WebFetch", "{\"url\":\"https://example.com\"}"));
    Assert.Equal("deny", Behavior(late[1]));
  }

  [Fact]
  public void SavesRealWordAndExcelFilesAndListsThem()
  {
    var r = Gate("",
      "{\"name\":\"save_word_doc\",\"arguments\":{\"file_name\":\"Plan\",\"title\":\"My plan\",\"paragraphs\":[\"First.\",\"Second.\"]}}",
      "{\"name\":\"save_excel_sheet\",\"arguments\":{\"file_name\":\"Costs\",\"rows\":[[\"Item\",\"Cost\"],[\"Tea\",3]],\"on_desktop\":true}}",
      "{\"name\":\"save_word_doc\",\"arguments\":{\"file_name\":\"Away\",\"folder\":\"/etc\"}}");
    // The sheet sent with on_desktop goes to the new-files dir with today's local date in its
    // name, while the doc goes to the write dir under its plain name.
    string doc = Path.Combine(files, "Plan.docx"), sheet = Path.Combine(desktop, "Costs " + DateTime.Now.ToString("yyyy-MM-dd") + ".xlsx");
    // InnerText runs the title and paragraphs together with no separators.
    using (var d = WordprocessingDocument.Open(doc, false)) Assert.Equal("My planFirst.Second.", d.MainDocumentPart.Document.Body.InnerText);
    using (var x = SpreadsheetDocument.Open(sheet, false)) Assert.Contains("Tea", x.WorkbookPart.WorksheetParts.First().Worksheet.InnerText);
    // files.txt lists the saved files in the order they were saved, and the refused third save is
    // not listed.
    Assert.Equal(new[] { doc, sheet }, File.ReadAllLines(Path.Combine(run, "files.txt")));
    Assert.Contains("can only be saved", r[2]);
  }

  [Fact]
  public void ChangesFilesOnlyWithActAndOnlyUnderItsRoots()
  {
    File.WriteAllText(Path.Combine(root, "old.txt"), "x");
    var without = Gate("", "{\"name\":\"make_folder\",\"arguments\":{\"path\":" + P(Path.Combine(root, "Sorted")) + "}}");
    // Without --act the file tools are unknown altogether.
    Assert.StartsWith("Unknown tool", without[0]);
    var r = Gate("--act --file-root " + "\"" + root + "\"",
      "{\"name\":\"make_folder\",\"arguments\":{\"path\":" + P(Path.Combine(root, "Sorted")) + "}}",
      "{\"name\":\"move\",\"arguments\":{\"from\":" + P(Path.Combine(root, "old.txt")) + ",\"to\":" + P(Path.Combine(root, "Sorted")) + "}}",
      "{\"name\":\"recycle\",\"arguments\":{\"path\":" + P(Path.Combine(root, "Sorted", "old.txt")) + "}}",
      "{\"name\":\"make_folder\",\"arguments\":{\"path\":\"/tmp/elsewhere-zalrivia\"}}");
    Assert.True(Directory.Exists(Path.Combine(root, "Sorted")));
    Assert.False(File.Exists(Path.Combine(root, "Sorted", "old.txt")));
    // In the Recycle Bin, outside the run's folder that deleting the agent removes.
    Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local", "share", "Trash", "files", "old.txt")));
    Assert.Contains("only allowed inside", r[3]);
    // Three actions went through and appear in the log; the make_folder outside the root was
    // refused and is not logged.
    Assert.Equal(3, File.ReadAllLines(Path.Combine(run, "actions.log")).Length);
  }
}
