using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>The agent's report window. (Members only for now: its window is the show issue's work.)</summary>
internal class ReportWindow : Form
{
  public string SnapshotPath;
  public bool Opened;

  public ReportWindow(string id, Rectangle claudeBounds, float scale) { Text = "zalriVia Agent"; }

  public static string ContextFile(Agent a, string runFolder, string toolId) { return null; }
}
