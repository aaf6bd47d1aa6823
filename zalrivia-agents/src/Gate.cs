using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;

/// <summary>
/// The MCP server every agent run hands Claude Code (gate-mcp). Its gate tool is the permission
/// prompt: it allows or refuses each tool call by the rules the worker gives the agent, and logs
/// every decision beside the run. With --deliver it saves Word and Excel files, and with --act it
/// makes folders, moves and recycles, only under the --file-root folders.
/// </summary>
internal static class Gate
{
  static readonly List<string> writeDirs = new List<string>(), fileRoots = new List<string>();
  static string log, runDir, newFilesDir, selfEmail;
  static bool deliver, askCalendar, act, readSomething;
  static int pagesOpened;

  public static int Serve(string[] argv)
  {
    for (int i = 1; i < argv.Length; i++)
    {
      string v = i + 1 < argv.Length ? argv[i + 1] : null;
      switch (argv[i])
      {
        case "--write-dir": writeDirs.Add(Full(v)); i++; break;
        case "--file-root": fileRoots.Add(Full(v)); i++; break;
        case "--log": log = v; runDir = Path.GetDirectoryName(Path.GetFullPath(v)); i++; break;
        case "--new-files-dir": newFilesDir = Full(v); i++; break;
        case "--self-email": selfEmail = v; i++; break;
        case "--deliver": deliver = true; break;
        case "--ask-calendar": askCalendar = true; break;
        case "--act": act = true; break;
      }
    }
    var json = Store.Json();
    var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
    var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    string line;
    while ((line = stdin.ReadLine()) != null)
    {
      if (line.Trim().Length == 0) continue;
      Dictionary<string, object> msg;
      try { msg = (Dictionary<string, object>)json.DeserializeObject(line); }
      catch { stdout.WriteLine(json.Serialize(Error(null, -32700, "Parse error"))); continue; }
      // Notifications carry no id and get no answer.
      if (!msg.ContainsKey("id")) continue;
      object id = msg["id"];
      string method = msg.ContainsKey("method") ? msg["method"] as string : null;
      var p = msg.ContainsKey("params") ? msg["params"] as Dictionary<string, object> : null;
      object result;
      switch (method)
      {
        case "initialize":
          result = new Dictionary<string, object> {
            { "protocolVersion", p != null && p.ContainsKey("protocolVersion") ? p["protocolVersion"] : "2024-11-05" },
            { "capabilities", new Dictionary<string, object> { { "tools", new Dictionary<string, object>() } } },
            { "serverInfo", new Dictionary<string, object> { { "name", "zalrivia" }, { "version", "1" } } } };
          break;
        case "ping": result = new Dictionary<string, object>(); break;
        case "tools/list": result = new Dictionary<string, object> { { "tools", Tools() } }; break;
        case "tools/call":
          string name = p != null ? p["name"] as string : null;
          var args = p != null && p.ContainsKey("arguments") ? p["arguments"] as Dictionary<string, object> : null;
          result = Call(name, args ?? new Dictionary<string, object>());
          break;
        default:
          stdout.WriteLine(json.Serialize(Error(id, -32601, "Method not found: " + method)));
          continue;
      }
      stdout.WriteLine(json.Serialize(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "result", result } }));
    }
    return 0;
  }

  /// <summary>True for tools that only look, so an allowed look is not counted as work.</summary>
  public static bool LooksOnly(string tool)
  {
    if (tool == null) return true;
    if (Regex.IsMatch(tool, @"^(Read|Grep|Glob|LS|NotebookRead|WebSearch|WebFetch|TodoWrite|ToolSearch|PowerShell|gate)$")) return true;
    return Regex.IsMatch(tool, @"^(get|list|search|read|find|fetch|query|lookup|view)", RegexOptions.IgnoreCase);
  }

  static Dictionary<string, object> Error(object id, int code, string message)
  {
    return new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id },
      { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } };
  }

  static List<object> Tools()
  {
    var tools = new List<object> {
      Tool("gate", "Decides whether a tool call may go ahead.", "tool_name", "input", "tool_use_id") };
    if (deliver)
    {
      tools.Add(Tool("save_word_doc", "Saves a Word document for the customer. paragraphs: the text, one item per paragraph. on_desktop: a new dated file on the Desktop.", "file_name", "title", "paragraphs", "folder", "on_desktop"));
      tools.Add(Tool("save_excel_sheet", "Saves an Excel sheet for the customer. rows: a list of rows, each a list of cells, the first row the headings. on_desktop: a new dated file on the Desktop.", "file_name", "sheet", "rows", "folder", "on_desktop"));
    }
    if (act)
    {
      tools.Add(Tool("make_folder", "Makes a folder.", "path"));
      tools.Add(Tool("move", "Moves or renames a file or folder.", "from", "to"));
      tools.Add(Tool("recycle", "Sends a file or folder to the recycle bin, where it can be restored.", "path"));
    }
    return tools;
  }

  static Dictionary<string, object> Tool(string name, string description, params string[] fields)
  {
    var props = new Dictionary<string, object>();
    foreach (string f in fields)
      props[f] = new Dictionary<string, object> { { "type", f == "input" ? "object" : f == "paragraphs" || f == "rows" ? "array" : f == "on_desktop" ? "boolean" : "string" } };
    return new Dictionary<string, object> { { "name", name }, { "description", description },
      { "inputSchema", new Dictionary<string, object> { { "type", "object" }, { "properties", props } } } };
  }

  static Dictionary<string, object> Text(string text, bool error = false)
  {
    var r = new Dictionary<string, object> { { "content", new object[] { new Dictionary<string, object> { { "type", "text" }, { "text", text } } } } };
    if (error) r["isError"] = true;
    return r;
  }

  static Dictionary<string, object> Call(string name, Dictionary<string, object> a)
  {
    try
    {
      switch (name)
      {
        case "gate": return Decide(Str(a, "tool_name") ?? "", a.ContainsKey("input") ? a["input"] as Dictionary<string, object> : null);
        case "save_word_doc": if (deliver) return Text("Saved " + SaveWord(a)); break;
        case "save_excel_sheet": if (deliver) return Text("Saved " + SaveExcel(a)); break;
        case "make_folder": if (act) return Text(MakeFolder(Str(a, "path"))); break;
        case "move": if (act) return Text(Move(Str(a, "from"), Str(a, "to"))); break;
        case "recycle": if (act) return Text(Recycle(Str(a, "path"))); break;
      }
      return Text("Unknown tool: " + name, true);
    }
    catch (Exception e) { return Text(e.Message, true); }
  }

  /// <summary>The permission prompt: allow with the input unchanged, or deny with the reason.</summary>
  static Dictionary<string, object> Decide(string tool, Dictionary<string, object> input)
  {
    input = input ?? new Dictionary<string, object>();
    string why = Refusal(tool, input);
    Log((why == null ? "ALLOW " : "DENY ") + tool + " " + Summary(input) + (why == null ? "" : " : " + why));
    var answer = why == null
      ? new Dictionary<string, object> { { "behavior", "allow" }, { "updatedInput", input } }
      : new Dictionary<string, object> { { "behavior", "deny" }, { "message", why } };
    return Text(Store.Json().Serialize(answer));
  }

  /// <summary>Why a call is refused, or null when it may go ahead.</summary>
  static string Refusal(string tool, Dictionary<string, object> input)
  {
    string path = Str(input, "file_path") ?? Str(input, "notebook_path") ?? Str(input, "path");
    switch (tool)
    {
      case "Write": case "Edit": case "MultiEdit": case "NotebookEdit":
        return path != null && writeDirs.Any(d => Inside(path, d)) ? null : "Files can only be saved in " + string.Join(" or ", writeDirs) + ".";
      case "Read": case "Grep": case "Glob": case "LS": case "NotebookRead":
        if (path != null && Secret(path)) return "Sign-ins, keys and passwords are never readable.";
        if (path != null && Regex.IsMatch(path, @"^[\\/]{2}")) return "Network locations are never opened.";
        readSomething = true;
        return null;
      case "WebSearch":
        readSomething = true;
        return null;
      case "WebFetch":
        if (pagesOpened > 0) return "Only one web page may be opened in a run. Use web search instead.";
        if (readSomething) return "A web page may only be opened before anything else is read. Use web search instead.";
        pagesOpened++;
        return null;
      case "PowerShell":
        readSomething = true;
        return LookOnlyCommand(Str(input, "command") ?? "") ? null : "PowerShell is for looking only.";
      case "TodoWrite": case "ToolSearch":
        return null;
    }
    if (!tool.StartsWith("mcp__")) return "That tool isn't available to agents.";
    string action = tool.Substring(tool.LastIndexOf("__", StringComparison.Ordinal) + 2).ToLowerInvariant();
    if (tool.StartsWith("mcp__zalrivia__")) return null;
    if (Regex.IsMatch(action, @"send|reply|forward"))
    {
      if (Regex.IsMatch(action, @"draft")) return null;
      var to = Recipients(input);
      if (selfEmail == null) return "The customer's address isn't set up, so make a draft instead.";
      return to.Count > 0 && to.All(t => t.Equals(selfEmail, StringComparison.OrdinalIgnoreCase)) ? null : "Email may only go to " + selfEmail + ".";
    }
    if (Regex.IsMatch(tool, @"calendar|event", RegexOptions.IgnoreCase) && Regex.IsMatch(action, @"create|add|insert|update|modify|patch|delete|remove|move"))
    {
      if (askCalendar) return "The customer chose Ask me first: list the calendar entries under NEEDS YOU.";
      return Regex.IsMatch(action, @"create|add|insert") ? null : "Calendar entries are never changed or deleted.";
    }
    if (Regex.IsMatch(action, @"pay|purchase|buy|cancel|share|permanent|empty"))
      return "Agents never buy, pay, cancel, share or delete for good.";
    if (LooksOnly(action) || Regex.IsMatch(action, @"draft")) { readSomething = true; return null; }
    // Tidying email (archive, label, move, trash, unsubscribe) is for agents that may go ahead.
    return act ? null : "The customer chose Ask me first: put this under NEEDS YOU.";
  }

  static bool LookOnlyCommand(string command)
  {
    if (Regex.IsMatch(command, @"[>`]|\$(?!_)|\b(cmd|python|git|iex)\b|=", RegexOptions.IgnoreCase)) return false;
    foreach (string part in command.Split('|', ';'))
    {
      string verb = part.Trim().Split(' ')[0];
      if (!Regex.IsMatch(verb, @"^(Get|Select|Where|Sort|Measure|Format|Group|Test|Resolve|ConvertTo)-\w+$|^Out-String$", RegexOptions.IgnoreCase)) return false;
    }
    return true;
  }

  static bool Secret(string path)
  {
    return Regex.IsMatch(path, @"[\\/]\.(ssh|aws|gnupg|azure)[\\/]|credential|password|passwd|\.pem$|\.key$|id_rsa|Login Data|\.env$|secrets?\.", RegexOptions.IgnoreCase);
  }

  static List<string> Recipients(Dictionary<string, object> input)
  {
    var all = new List<string>();
    foreach (string k in new[] { "to", "cc", "bcc", "recipients", "recipient" })
    {
      object v;
      if (!input.TryGetValue(k, out v) || v == null) continue;
      IEnumerable<object> items = v is object[] ? (object[])v : new[] { v };
      foreach (object o in items)
        foreach (Match m in Regex.Matches(Convert.ToString(o), @"[^@\s<>,;""]+@[^@\s<>,;""]+")) all.Add(m.Value);
    }
    return all;
  }

  static string SaveWord(Dictionary<string, object> a)
  {
    string file = Target(a, ".docx");
    using (var doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document))
    {
      var body = new W.Body();
      string title = Str(a, "title");
      if (!string.IsNullOrEmpty(title))
        body.AppendChild(new W.Paragraph(new W.Run(new W.RunProperties(new W.Bold(), new W.FontSize { Val = "32" }), new W.Text(title))));
      foreach (object o in List(a, "paragraphs"))
        body.AppendChild(new W.Paragraph(new W.Run(new W.Text(Convert.ToString(o)) { Space = SpaceProcessingModeValues.Preserve })));
      doc.AddMainDocumentPart().Document = new W.Document(body);
    }
    return Delivered(file);
  }

  static string SaveExcel(Dictionary<string, object> a)
  {
    string file = Target(a, ".xlsx");
    using (var doc = SpreadsheetDocument.Create(file, SpreadsheetDocumentType.Workbook))
    {
      var book = doc.AddWorkbookPart();
      book.Workbook = new X.Workbook();
      var sheet = book.AddNewPart<WorksheetPart>();
      var data = new X.SheetData();
      foreach (object row in List(a, "rows"))
      {
        var r = new X.Row();
        foreach (object cell in (row as object[]) ?? new[] { row })
        {
          double n;
          bool number = cell != null && !(cell is string) && double.TryParse(Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n);
          r.AppendChild(new X.Cell {
            CellValue = new X.CellValue(Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture) ?? ""),
            DataType = number ? X.CellValues.Number : X.CellValues.String });
        }
        data.AppendChild(r);
      }
      sheet.Worksheet = new X.Worksheet(data);
      book.Workbook.AppendChild(new X.Sheets(new X.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = Str(a, "sheet") ?? "Sheet1" }));
    }
    return Delivered(file);
  }

  /// <summary>Where a delivered file goes: a dated new file on the Desktop, or the folder asked for inside the write folders.</summary>
  static string Target(Dictionary<string, object> a, string ext)
  {
    string name = Worker.Safe(Path.GetFileNameWithoutExtension(Str(a, "file_name") ?? "Report"));
    bool desktop = a.ContainsKey("on_desktop") && a["on_desktop"] is bool && (bool)a["on_desktop"];
    string folder;
    if (desktop)
    {
      if (newFilesDir == null) throw new InvalidOperationException("There is no Desktop to save on.");
      folder = newFilesDir;
      name += " " + DateTime.Now.ToString("yyyy-MM-dd");
    }
    else
    {
      folder = Str(a, "folder") != null ? Full(Str(a, "folder")) : writeDirs.Last();
      if (!writeDirs.Any(d => Inside(folder, d))) throw new InvalidOperationException("Files can only be saved in " + string.Join(" or ", writeDirs) + ".");
    }
    Directory.CreateDirectory(folder);
    string file = Path.Combine(folder, name + ext);
    // On the Desktop a file is always new: a second one the same day gets a number.
    for (int n = 2; desktop && File.Exists(file); n++) file = Path.Combine(folder, name + " (" + n + ")" + ext);
    return file;
  }

  static string Delivered(string file)
  {
    if (runDir != null) File.AppendAllText(Path.Combine(runDir, "files.txt"), file + Environment.NewLine);
    return file;
  }

  static string MakeFolder(string path)
  {
    string p = Rooted(path);
    Directory.CreateDirectory(p);
    Acted("make_folder " + p);
    return "Made " + p;
  }

  static string Move(string from, string to)
  {
    string f = Rooted(from), t = Rooted(to);
    if (Directory.Exists(t) && !Directory.Exists(f)) t = Path.Combine(t, Path.GetFileName(f));
    if (Directory.Exists(f)) Directory.Move(f, t);
    else File.Move(f, t);
    Acted("move " + f + " -> " + t);
    return "Moved " + f + " to " + t;
  }

  /// <summary>Sends the item to the Recycle Bin, the Windows way, so it can be put back.</summary>
  static string Recycle(string path)
  {
    string f = Rooted(path);
    if (!Directory.Exists(f) && !File.Exists(f)) throw new FileNotFoundException("There is nothing at " + f + ".");
    // FO_DELETE with FOF_ALLOWUNDO, and no confirmation, progress or error dialogs.
    var op = new FileOp { func = 3, from = f + "\0", flags = 0x40 | 0x10 | 0x4 | 0x400 };
    if (SHFileOperationW(ref op) != 0 || op.aborted) throw new IOException("The Recycle Bin didn't take " + f + ".");
    Acted("recycle " + f);
    return "Sent " + f + " to the recycle bin.";
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct FileOp { public IntPtr hwnd; public uint func; public string from, to; public ushort flags; public bool aborted; public IntPtr mappings; public string title; }
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHFileOperationW(ref FileOp op);

  static string Rooted(string path)
  {
    if (string.IsNullOrEmpty(path)) throw new ArgumentException("A path is needed.");
    string p = Full(path);
    if (!fileRoots.Any(r => Inside(p, r) && !p.Equals(r, StringComparison.OrdinalIgnoreCase)))
      throw new UnauthorizedAccessException("Changes are only allowed inside " + string.Join(", ", fileRoots) + ".");
    return p;
  }

  static void Acted(string line)
  {
    if (runDir != null) File.AppendAllText(Path.Combine(runDir, "actions.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
  }

  static void Log(string line)
  {
    try { if (log != null) File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine); } catch { }
  }

  static string Summary(Dictionary<string, object> input)
  {
    string s = Str(input, "file_path") ?? Str(input, "path") ?? Str(input, "command") ?? Str(input, "url") ?? Str(input, "query") ?? "";
    return Regex.Replace(s, @"\s+", " ");
  }

  static string Full(string p) { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(p)).TrimEnd(Path.DirectorySeparatorChar); }

  static bool Inside(string path, string dir)
  {
    string p = Full(path), d = dir.TrimEnd(Path.DirectorySeparatorChar);
    return p.Equals(d, StringComparison.OrdinalIgnoreCase) || p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
  }

  static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v as string : null; }

  static object[] List(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v is object[] ? (object[])v : new object[0]; }
}
