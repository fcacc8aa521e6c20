using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsBelt.Tests;

using Console = System.Console;

// Runs the host in its own folder, in this process, and collects what it prints.
public sealed class Session : IDisposable
{
    /// <summary>
    /// The real console output is kept so Dispose can restore it.
    /// </summary>
    static readonly TextWriter Terminal = Console.Out;
    readonly StringWriter output = new();
    public readonly Host Host;
    public readonly string Folder;

    // The belt's records are written on the thread pool; a test runner's busy pool would hold them back.
    static Session() => System.Threading.ThreadPool.SetMinThreads(8, 8);

    public Session(string config = "", string folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("odinsbelt-").FullName;
        // Relative BepInEx paths resolve in this folder. The current directory is process-wide,
        // which is why tests run one at a time.
        Directory.SetCurrentDirectory(Folder);
        if (config != "") { Directory.CreateDirectory("BepInEx/config"); File.WriteAllText("BepInEx/config/selbedor.odinsbelt.cfg", config); }
        Console.SetOut(output);
        Host = new Host();
    }

    // A player with a crafted and equipped belt and the given items, the belt window open.
    public static Session Belted(string config = "", params string[] items)
    {
        var session = new Session(config);
        session.Do("give LeatherScraps 10", "give Bronze 7", "give Chain", "give Iron 2", "craft OdinsBelt", "rclick OdinsBelt");
        session.Do(items.Select(item => "give " + item).Append("open").ToArray());
        return session;
    }

    public string Log => output.ToString();
    public string Do(params string[] actions)
    {
        // Only the text printed by these actions is returned.
        int start = output.GetStringBuilder().Length;
        foreach (var action in actions) Host.Run(action);
        return output.ToString()[start..];
    }
    public string Show() => Do("show");

    public Session Restart(string config = "")
    {
        // The old host must be disposed before a new one opens the same folder. Keeping the folder
        // carries saved files over.
        Dispose();
        return new Session(config, Folder);
    }

    public void Dispose()
    {
        Host.Dispose();
        Console.SetOut(Terminal);
    }
}
