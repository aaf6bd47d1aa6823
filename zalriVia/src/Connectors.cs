using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// What connectors.json beside the toolbar lists as connected (email, calendar, ...). Changed fires
/// when a fresh read differs from what was known.
/// </summary>
internal static class Connectors
{
    public static event Action Changed;
    public static HashSet<string> Connected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    static DateTime readAt = DateTime.MinValue;

    static string FilePath { get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "connectors.json"); } }

    /// <summary>Reads the file again when it changed since the last read, and tells the screens when the list did.</summary>
    public static void CheckIfOld()
    {
        try
        {
            DateTime at = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
            if (at == readAt) return;
            readAt = at;
            var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(FilePath))
            {
                var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath)) as Dictionary<string, object>;
                object list;
                if (d != null && d.TryGetValue("connected", out list) && list is object[])
                    foreach (object k in (object[])list) now.Add(Convert.ToString(k));
            }
            if (now.SetEquals(Connected)) return;
            Connected = now;
            Action changed = Changed;
            if (changed != null) changed();
        }
        catch { }
    }
}
