/*
 * Checks the mod's start and the first sealing of a contract. The first fact reads the default
 * config written to ModConfig and opens a draft. It also keeps a contract injected into the
 * registry across a restart, and shows that a malformed config file is read as defaults and not
 * rewritten. The second fact fills the draft dialog, then checks the sealed contract, the issuer's
 * inventory and the board.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ContratsGages.Tests;

/// <summary>Job 1 (the mod's start) and job 2 (writing and sealing a contract through the draft dialog).</summary>
public class StartTests
{
    [Fact]
    public void Start_StoresDefaultConfig_AnswersOnTheChannel_AndKeepsTheRegistryInTheSave()
    {
        using var w = new TestWorld().WithBoard();
        // The config file lives in ModConfig beside the host's config directory and holds the
        // default MaxLots of 10.
        var stored = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(w.Host.State.ConfigDir)!, "ModConfig"), CgMod.ConfigFile);
        Assert.Contains("\"MaxLots\": 10", File.ReadAllText(stored.Single()));

        w.Run("use Ann");                                   // a request out, the draft context back
        Assert.Contains("GuiDialogDraft", w.Dialogs("Ann"));

        // A contract written straight into the registry survives the restart, so the registry is
        // saved with the world.
        w.Server.Service.Reg.Contracts[7] = new Contract { Id = 7, Title = "Kept" };
        w.Run("restart");
        Assert.Equal("Kept", w.Server.Service.Get(7).Title);

        File.WriteAllText(stored.Single(), "{\"MaxLots\": 3,");            // a slip in the owner's file
        w.Run("restart");
        Assert.Equal(10, w.Server.Config.MaxLots);
        Assert.Equal("{\"MaxLots\": 3,", File.ReadAllText(stored.Single()));   // read as defaults, never overwritten
    }

    [Fact]
    public void SealingADraft_PostsOnTheBoard_TakesFormAndEscrow_GivesTheSouche()
    {
        using var w = new TestWorld().WithBoard();
        w.Run("give Ann game:flint 8", "give Ann game:gear-rusty 20", "use Ann");

        // Sealing stays disabled, with that reason, until a title is given.
        Assert.Contains("\"Seal and post\" (disabled", w.Dialogs("Ann"));
        Assert.Contains("Give the contract a title.", w.Dialogs("Ann"));

        w.Run("type Ann title Firewood for the inn", "type Ann search fire", "choose Ann results Firewood",
            "type Ann quantity 4", "type Ann coins 5", "escrow Ann game:flint 4", "click Ann Seal and post");

        // The first contract is n° 0001, pinned to the board named Market.
        Assert.True(w.Said("Contract n° 0001 sealed and pinned to Market."));
        var c = w.Server.Service.Get(1);
        Assert.Equal(("Firewood for the inn", 4, 5), (c.Title, c.Wants.Single().Quantity, c.CoinsPerLot));
        Assert.Equal("game:flint", c.RewardPerLot.Single().Code);
        // Counted against the 8 flint and 20 gears given above.
        var inv = w.Run("inv Ann");
        Assert.Contains("1x contratsgages:formulaire", inv);        // one of the two forms used
        Assert.Contains("4x game:flint", inv);                      // four went into escrow
        Assert.Contains("15x game:gear-rusty", inv);                // five coins pledged
        Assert.Contains("contratsgages:souche", inv);
        Assert.Equal(1, w.Server.Boards.Get(c.BoardId).Papers);
    }
}
