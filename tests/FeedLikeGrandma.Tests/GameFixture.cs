using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// One host for the test run: the plug-in's paths and singletons are process-wide, as in the game.
public sealed class GameFixture
{
    public GameHost Host { get; } = new GameHost(null);
    public GameFixture() => Host.Start();

    public string Rules => Path.Combine(Host.Folder, "config", "FeedLikeGrandma", "feed.yml");

    // Writes the file and runs frames until the plug-in's quiet period has passed and it reloaded.
    public void Rewrite(string path, string text)
    {
        File.WriteAllText(path, text);
        for (int i = 0; i < 40; i++)
        {
            System.Threading.Thread.Sleep(10);
            Host.Step(1, 0.05f);
        }
    }

    // A new folder for a host's process, removed once used.
    public static void InNewFolder(Action<string> use)
    {
        string folder = Path.Combine(Path.GetTempPath(), "flg-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try { use(folder); }
        finally { Directory.Delete(folder, true); }
    }

    // The host example in a process of its own, on the folder, in the mode ("graphics": a client with a screen),
    // typed the lines; what it printed.
    public static string RunHost(string folder, string mode, params string[] lines)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add(folder);
        start.ArgumentList.Add(mode);
        using Process host = Process.Start(start);
        foreach (string line in lines) host.StandardInput.WriteLine(line);
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    // The loader's part undone: the plug-in, started by GameHost.LoadPlugin, off the loaded list and gone.
    public static void Unload(GameObject plugin)
    {
        BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(plugin.GetComponent<BepInEx.BaseUnityPlugin>().Info.Metadata.GUID);
        UnityEngine.Object.Destroy(plugin);
    }

    // The host example in a process of its own, with the plug-in's DLL in its plug-in folder and the rules (or the default ones), typed the lines.
    public static string RunHostWithPlugin(string plugin, string rules, params string[] lines)
    {
        string output = null;
        InNewFolder(folder =>
        {
            Directory.CreateDirectory(Path.Combine(folder, "plugins"));
            Directory.CreateDirectory(Path.Combine(folder, "config", "FeedLikeGrandma"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, plugin + ".dll"), Path.Combine(folder, "plugins", plugin + ".dll"));
            if (rules != null) File.WriteAllText(Path.Combine(folder, "config", "FeedLikeGrandma", "feed.yml"), rules);
            output = RunHost(folder, string.Empty, lines);
        });
        return output;
    }

    public static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(line => line.Contains(text));
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
