/*
 * Builds a fresh in-process host for each test, loading the notice board, world map, salary coin
 * and contract mod systems against the built assets and a private temporary data folder, then
 * drives it through typed commands and captures every printed line. An optional configure callback
 * writes the mod's config file before the host starts, so the mod reads it when it loads. The
 * constructor resets static state (Term.Shift, Money.Info, Host.Print), so two worlds cannot run
 * side by side, which is why the assembly attribute turns off parallel tests. Dispose restores
 * console printing and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ContratsGages;
using NoticeBoard;
using SalaryCoin;
using Vintagestory.API.Client;
using Vintagestory.API.Host;
using Vintagestory.GameContent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContratsGages.Tests;

/// <summary>The stand-in host with the mod loaded as the game loads it, driven by the example's typed commands.</summary>
public sealed class TestWorld : IDisposable
{
    public readonly Host Host;
    public readonly HostCommands Commands;
    public readonly List<string> Output = new();
    /// <summary>
    /// A new GUID per world keeps saves and config from one test out of every other.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "cg-test-" + Guid.NewGuid().ToString("N"));

    public TestWorld(Action<CgConfig> configure = null, params string[] mods)
    {
        // Clears the clock offset and currency info left behind by the previous world.
        Term.Shift = 0;
        Money.Info = new CurrencyInfo();
        // Adding and reading (in Said) happen under the same lock on Output.
        Host.Print = line => { lock (Output) Output.Add(line); };
        Host = new Host(new[] { typeof(NoticeBoardModSystem), typeof(WorldMapManager), typeof(SalaryCoinModSystem), typeof(CgMod) },
            new[] { Path.Combine(AppContext.BaseDirectory, "assets") }, dir);
        // Real-time shifts the host asks for pile up in Term.Shift.
        Host.RealShift = seconds => Term.Shift += seconds;
        foreach (var m in mods) Host.Enable(m);
        // Only when a configure callback is given is a file written; otherwise the mod starts
        // without one.
        if (configure != null)
        {
            var cfg = new CgConfig();
            configure(cfg);
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            File.WriteAllText(Path.Combine(dir, "ModConfig", CgMod.ConfigFile), Newtonsoft.Json.JsonConvert.SerializeObject(cfg));
        }
        // Start must come after the mods are enabled and the config is written.
        Host.Start();
        Commands = new HostCommands(Host);
    }

    public CgServer Server => Host.ServerMod<CgMod>().Server;

    /// <summary>Runs typed commands; returns the last one's answer.</summary>
    public string Run(params string[] lines)
    {
        string last = null;
        foreach (var line in lines) last = Commands.Run(line);
        return last;
    }

    /// <summary>What the player's open dialogs show.</summary>
    public string Dialogs(string name) => Run("dialogs " + name);

    public bool Said(string text) { lock (Output) return Output.Any(l => l.Contains(text)); }

    /// <summary>Two players by a board at 0,110,2: Ann (with a form and a quill) and Bob.</summary>
    public TestWorld WithBoard()
    {
        Run("board 0 110 2 Market", "join Ann", "join Bob", "at Ann 0 110 0", "at Bob 1 110 0",
            "hold Ann contratsgages:formulaire 2", "lefthand Ann game:inkandquill");
        return this;
    }

    public void Dispose()
    {
        Host.Print = Console.WriteLine;
        // A folder that cannot be deleted is ignored, so cleanup never fails a test.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
