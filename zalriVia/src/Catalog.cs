using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// catalog.json beside the exe: the agents on offer, the order of their categories, and the ids
/// merged into others. A missing or unreadable file offers nothing.
/// </summary>
internal static class Catalog
{
    public static readonly Dictionary<string, int> CategoryOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> Merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static List<Suggestion> Load(string path)
    {
        var list = new List<Suggestion>();
        Dictionary<string, object> root;
        try { root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>; }
        catch { return list; }
        if (root == null) return list;
        object[] cats = Get(root, "categories") as object[] ?? new object[0];
        for (int i = 0; i < cats.Length; i++) CategoryOrder[Convert.ToString(cats[i])] = i;
        foreach (object m in Get(root, "merged") as object[] ?? new object[0])
        {
            var mm = m as Dictionary<string, object>;
            if (mm != null && Get(mm, "id") is string && Get(mm, "into") is string) Merged[(string)mm["id"]] = (string)mm["into"];
        }
        foreach (object o in Get(root, "agents") as object[] ?? new object[0])
        {
            var a = o as Dictionary<string, object>;
            if (a == null || !(Get(a, "id") is string)) continue;
            var s = new Suggestion {
                Id = (string)a["id"], Title = Text(a, "title") ?? (string)a["id"], LongTitle = Text(a, "longTitle"), Say = Text(a, "say") ?? "",
                ShortSay = Text(a, "shortSay"), Category = Text(a, "category") ?? "", CostLine = Text(a, "costLine"),
                GoScreen = Number(a, "goScreen"), Rank = Number(a, "rank", 999), Starter = Flag(a, "starter"), Reusable = Flag(a, "reusable"),
                Repeats = Flag(a, "repeats"), NeedsText = Text(a, "needsSay") };
            foreach (object n in Get(a, "needs") as object[] ?? new object[0]) s.NeedsKinds.Add(Convert.ToString(n));
            foreach (object q in Get(a, "questions") as object[] ?? new object[0])
            {
                var qq = q as Dictionary<string, object>;
                if (qq == null) continue;
                var question = new SetupQuestion { Text = Text(qq, "question") ?? "", Kind = Text(qq, "kind"), FreeText = Flag(qq, "freeText") };
                foreach (object c in Get(qq, "choices") as object[] ?? new object[0]) question.Choices.Add(Convert.ToString(c));
                question.Default = Get(qq, "default") is string ? question.Choices.IndexOf((string)qq["default"]) : Number(qq, "default", -1);
                s.Questions.Add(question);
            }
            list.Add(s);
        }
        return list;
    }

    /// <summary>The id an older catalog id was merged into, or the id itself.</summary>
    public static string Resolve(string id)
    {
        string into;
        return id != null && Merged.TryGetValue(id, out into) ? into : id;
    }

    static object Get(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v : null; }
    static string Text(Dictionary<string, object> d, string k) { return Get(d, k) as string; }
    static bool Flag(Dictionary<string, object> d, string k) { return Get(d, k) is bool && (bool)d[k]; }
    static int Number(Dictionary<string, object> d, string k, int none = 0) { object v = Get(d, k); return v is int ? (int)v : v is bool ? ((bool)v ? 1 : 0) : none; }
}
