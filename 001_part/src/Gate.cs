using System;

/// <summary>The permission gate MCP server. (Members only for now: the gate-mcp issue writes it.)</summary>
internal static class Gate
{
  public static int Serve(string[] argv) { return 1; }

  public static bool LooksOnly(string tool) { return false; }
}
