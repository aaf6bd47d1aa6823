/*
 * Runs the agents program's verbs as child processes against scratch folders, and reads back both
 * what each verb printed and what it saved. The constructor points the program at its own root and
 * usage folder through environment variables that later children inherit; Do parses the last
 * printed line that starts with "{", while Agent and Finished read agents.json directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>Runs out/zalrivia-agents.exe verbs against a scratch agents root, usage folder and home.</summary>
internal class Runner
{
  public readonly string Root = TestKit.Scratch(), Usage = TestKit.Scratch(), Home;
  public string Exe = Path.Combine(TestKit.Out, "zalrivia-agents.exe");
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  public Runner()
  {
    Home = TestKit.Home();
    // Children started by Start inherit these, so each test's runs stay in that test's own
    // folders.
    Environment.SetEnvironmentVariable("ZALRIVIA_AGENTS_ROOT", Root);
    Environment.SetEnvironmentVariable("ZALRIVIA_USAGE_DIR", Usage);
  }

  public Dictionary<string, object> Do(string args, string stdin = null)
  {
    string output;
    TestKit.Start(Exe, args, out output, 60, stdin);
    string line = output.Split('\n').Last(l => l.StartsWith("{"));
    return (Dictionary<string, object>)Json.DeserializeObject(line);
  }

  public Dictionary<string, object> Agent(string id)
  {
    var file = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Root, "agents.json")));
    return ((object[])file["agents"]).Cast<Dictionary<string, object>>().Single(a => (string)a["id"] == id);
  }

  /// <summary>Waits until the agent's run is over, and returns it.</summary>
  public Dictionary<string, object> Finished(string id, int seconds = 60)
  {
    DateTime end = DateTime.Now.AddSeconds(seconds);
    while (DateTime.Now < end)
    {
      var a = Agent(id);
      // A non-null lastRunAt tells a finished run from one that has not yet begun.
      if (!(bool)a["running"] && !(bool)a["queued"] && a["lastRunAt"] != null) return a;
      Thread.Sleep(300);
    }
    throw new TimeoutException("agent " + id + " never finished");
  }

  public string Add(string name, string more = "") { return (string)Do("add --name \"" + name + "\" --request \"look at my files\" --no-run " + more)["id"]; }
}
