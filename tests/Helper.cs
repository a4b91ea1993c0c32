// What the tests share: H, an unpaced example host on its own config folder, and short ways to script it and read
// what it printed. Set SC_TRACE to a file name to have every script and its output appended there.
using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

// The engine's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class H : IDisposable
{
    public const string Venue = "Level - Starlight Cabaret", Visit = "room 2;key F5;wait 0.5;";
    public readonly Host Host;
    public readonly string Config;
    readonly string made;
    int seen;

    /// <param name="cfg">Config file text to start from.</param>
    /// <param name="dir">A config folder to reuse; without one a new folder is made, and removed on Dispose.</param>
    public H(string cfg = null, string dir = null)
    {
        dir ??= made = Path.Combine(Path.GetTempPath(), "sc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Config = Path.Combine(dir, "winterevent.starlightcabaret.cfg");
        if (cfg != null) File.WriteAllText(Config, cfg);
        Host = new Host(TextWriter.Null, dir, false);
    }

    /// <summary>Runs host commands (';' or newline separated); returns the lines printed since the last call.</summary>
    public string Do(string script)
    {
        foreach (var l in script.Split('\n', ';')) Host.Run(l);
        var s = string.Join("\n", Host.Lines.Skip(seen));
        seen = Host.Lines.Count;
        if (Environment.GetEnvironmentVariable("SC_TRACE") is string t) File.AppendAllText(t, "> " + script + "\n" + s + "\n");
        return s;
    }

    /// <summary>Stand at a spot (world coordinates) and press E.</summary>
    public static string E(string spot) => "go " + spot + ";wait 0.1;key E;wait 0.5;";
    /// <summary>A room property, by its key after "StarlightCabaret.".</summary>
    public static object P(string key) => Host.Room.CustomProperties["StarlightCabaret." + key];
    /// <summary>A component of the first live object whose name starts so (disabled components too).</summary>
    public static T Find<T>(string name) where T : Component => UnityEngine.Object.FindObjectsOfType<Transform>()
        .Where(t => t.name.StartsWith(name, StringComparison.Ordinal)).Select(t => t.GetComponent<T>()).FirstOrDefault(c => c != null);
    /// <summary>The lines of text that start with any of the prefixes.</summary>
    public static string[] Lines(string text, params string[] starts) => text.Split('\n').Where(l => starts.Any(l.StartsWith)).ToArray();

    public void Dispose()
    {
        Host.Dispose();
        if (made != null) Directory.Delete(made, true);
    }
}
