/*
 * Checks the treasury chest, the tronc donation box, the comptes ledger and currency resolution.
 * Most tests play them out as typed player commands on a TestWorld; the rule tests call the
 * treasury book and the Money helpers directly. CrownContract builds a shared starting world: a
 * staff player names the chest at Chest, funds it and posts a crown contract drawing on it. The
 * helpers read the container inventories at Chest and Box and the registry entry for the chest.
 * Assertions look at slot contents, pending stacks, log entries, dialogs and printed messages.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Xunit;

namespace ContratsGages.Tests;

/// <summary>Issue 6: the Crown's treasury chest, the tronc, the comptes ledger and the currency modes.</summary>
public class TreasuryCurrencyTests
{
    /// <summary>
    /// Tests place the treasury chest at Chest and the tronc at Box.
    /// </summary>
    static readonly BlockPos Chest = new(1, 110, 1), Box = new(3, 110, 1);

    static IServerPlayer P(TestWorld w, string name) => w.Host.Server.PlayerView(w.Host.Player(name).Uid);
    /// <summary>
    /// Needs a container block entity at pos.
    /// </summary>
    static IInventory Inv(TestWorld w, BlockPos pos) => ((BlockEntityContainer)w.Host.Server.ServerWorld.GetBlockEntity(pos)).Inventory;
    /// <summary>
    /// Sums the stack sizes of non-empty slots whose item code matches exactly; for example, slots
    /// of 60 and 64 flint give 124.
    /// </summary>
    static int Count(IInventory inv, string code) => inv.Where(s => !s.Empty && s.Itemstack.Collectible.Code.ToString() == code).Sum(s => s.StackSize);
    /// <summary>
    /// The registry keys each chest by the id TreasuryBook derives from its position.
    /// </summary>
    static TreasuryInfo Info(TestWorld w) => w.Server.Service.Reg.Treasuries[TreasuryBook.IdOf(Chest)];

    /// <summary>Staff Ann by the board names a treasury, takes 24 gears from it and posts a crown contract on it (2 × 12 + 4 flint).</summary>
    static TestWorld CrownContract()
    {
        var w = new TestWorld();
        // The naming happens while sneaking, and sneaking is turned off before the chest is opened
        // for items. Ann puts in 40 gears and takes 24 back, leaving 16; the contract is 2 lots at
        // 12 coins, so 24, with 4 flint escrowed.
        w.Run("board 0 110 2 Market", "join Ann staff", "at Ann 0 110 0", "place contratsgages:treasury 1 110 1",
            "sneak Ann on", "useblock Ann 1 110 1", "type Ann input Coffre du Roi", "click Ann Name it", "sneak Ann off",
            "hold Ann contratsgages:formulaire", "give Ann game:gear-rusty 40", "give Ann game:flint 4",
            "useblock Ann 1 110 1", "put Ann game:gear-rusty 40", "take Ann game:gear-rusty 24", "close Ann",
            "use Ann", "choose Ann crown on", "type Ann title Wood for the Crown", "type Ann search fire",
            "choose Ann results Firewood", "type Ann coins 12", "type Ann lots 2", "escrow Ann game:flint 4", "click Ann Seal and post");
        return w;
    }

    // ------------------------------------------------------------------ the jobs, as players run them

    [Fact]
    public void CrownContract_FundedFromTheChest_CancelledRefundLandsInItAndInTheLedger()
    {
        using var w = CrownContract();
        // La Couronne, the name in the ledger check below, is the chest's name before the rename.
        Assert.True(w.Said("The treasury is now known as Coffre du Roi."));
        Assert.Equal(16, Count(Inv(w, Chest), "game:gear-rusty"));
        Assert.Equal("Coffre du Roi", w.Server.Service.Get(1).IssuerName);

        // Cancelling refunds the pledge into the chest, so the 16 gears left plus the 24 pledged
        // make 40, along with the 4 escrowed flint.
        w.Run("use Ann", "click Ann Cancel open places", "click Ann Cancel them");
        Assert.Equal((40, 4), (Count(Inv(w, Chest), "game:gear-rusty"), Count(Inv(w, Chest), "game:flint")));
        Assert.Contains("Coffre du Roi at 1, 110, 1: 40 × Rusty gear and 4 items; 0 item(s) waiting", w.Run("chat console /contrat tresor"));

        // The comptes form is held and used, so the player's dialog shows the ledger.
        w.Run("hold Ann contratsgages:comptes", "use Ann");
        var ledger = w.Dialogs("Ann");
        Assert.Contains("24 × Rusty gear and 4 items returned to Coffre du Roi from contract n° 0001.", ledger);
        Assert.Contains("Ann pledged 24 × Rusty gear and 4 items from Coffre du Roi on contract n° 0001.", ledger);
        Assert.Contains("Ann renamed the treasury La Couronne to Coffre du Roi.", ledger);
        Assert.Contains("Ann put 16 × Rusty gear into Coffre du Roi.", ledger);          // written when her chest dialog closed
    }

    [Fact]
    public void RefundWhileTheChestIsUnloaded_WaitsAndIsPutInWhenItLoads()
    {
        using var w = CrownContract();
        // With the chest unloaded the refund cannot be put in, so 24 gears plus 4 flint, 28 items,
        // wait as pending stacks.
        w.Run("unload 1 110 1", "use Ann", "click Ann Cancel open places", "click Ann Cancel them");
        Assert.Equal(28, Info(w).Pending.Sum(p => p.Size));
        Assert.Contains("28 item(s) waiting", w.Run("chat console /contrat tresor"));

        // Loading the chest again empties the pending list into it, giving the same 40 gears and 4
        // flint as a loaded refund.
        w.Run("load 1 110 1");
        Assert.Empty(Info(w).Pending);
        Assert.Equal((40, 4), (Count(Inv(w, Chest), "game:gear-rusty"), Count(Inv(w, Chest), "game:flint")));
    }

    [Fact]
    public void Tronc_CoinsSlidFromTheHand_AndAGiftFromThePurse()
    {
        // Both mods are enabled, so the purse and the coin items exist.
        using var w = new TestWorld(null, "salarycoin", "anycoin");
        w.Run("join Bob", "at Bob 3 110 0", "place contratsgages:tronc 3 110 1", "purse Bob 50",
            "hold Bob anycoin:coin-5 3", "useblock Bob 3 110 1");
        Assert.True(w.Said("Your gift drops into the box."));
        Assert.True(P(w, "Bob").InventoryManager.ActiveHotbarSlot.Empty);

        w.Run("useblock Bob 3 110 1");                                   // nothing in hand: the purse prompt
        Assert.Contains("How much will you give? You hold 50 coins.", w.Dialogs("Bob"));
        // Giving 30 from a purse of 50 leaves 20. The 30 lands as three coin-10, beside the three
        // coin-5 from the hand.
        w.Run("type Bob input 30", "click Bob Give");
        Assert.StartsWith("Bob holds 20", w.Run("purse Bob"));
        Assert.Equal((3, 3), (Count(Inv(w, Box), "anycoin:coin-5"), Count(Inv(w, Box), "anycoin:coin-10")));
        // Tronc gifts are logged in order, 15 and then 30.
        Assert.Equal(new[] { 15, 30 }, w.Server.Service.Reg.TreasuryLog.Where(e => e.Key == "treasury-log-tronc").Select(e => e.Amount));
    }

    [Fact]
    public void Tronc_NotEmptiedByANonStaffOutsideAClaim_EmptiedByTheClaimOwnerAndLogged()
    {
        using var w = new TestWorld();
        // With no coin mods the rusty gear counts as money, so the first use drops all 7 gears
        // into the box. Cid is neither staff nor on a claim, so the sneaking use opens nothing.
        w.Run("join Cid", "at Cid 3 110 0", "place contratsgages:tronc 3 110 1", "hold Cid game:gear-rusty 7",
            "useblock Cid 3 110 1", "sneak Cid on", "useblock Cid 3 110 1");
        Assert.DoesNotContain("open cgtronc", w.Run("inv Cid"));
        Assert.Equal("(no dialog)", w.Dialogs("Cid"));
        Assert.True(w.Said("Hold coins in your hand to slip them into the box."));

        // The claim spans x 0–10, y 100–120, z 0–10, which covers the box, so its owner Cid can
        // now open it.
        w.Run("claim Cid 0 100 0 10 120 10", "useblock Cid 3 110 1");
        Assert.Contains("slots slots: 7x Rusty gear, -", w.Dialogs("Cid"));
        // Closing after taking all 7 gears leaves the box empty and logs one emptying entry of 7
        // under Cid's name.
        w.Run("take Cid game:gear-rusty 7", "close Cid");
        Assert.Equal("(no dialog)", w.Dialogs("Cid"));
        Assert.Equal(0, Count(Inv(w, Box), "game:gear-rusty"));
        Assert.Contains(w.Server.Service.Reg.TreasuryLog, e => e.Key == "treasury-log-tronc-empty" && e.Amount == 7 && e.Name == "Cid");
    }

    [Fact]
    public void PayingFromBags_GivesChange()
    {
        // Iron is worth 10 and copper 1.
        using var w = new TestWorld(cfg => cfg.Currency = [new() { Code = "game:ingot-iron", Value = 10 }, new() { Code = "game:ingot-copper", Value = 1 }]);
        // Ann holds 2 iron and 1 copper, 21 in value, and posts a 13-coin contract with no lots
        // set.
        w.WithBoard().Run("give Ann game:ingot-iron 2", "give Ann game:ingot-copper 1", "use Ann",
            "type Ann title Help", "type Ann search fire", "choose Ann results Firewood", "type Ann coins 13", "click Ann Seal and post");
        // Both iron ingots and the copper are spent, and the 8 change comes back as copper.
        var bags = w.Run("inv Ann");
        Assert.Contains("8x game:ingot-copper", bags);                    // 21 paid for 13
        Assert.DoesNotContain("ingot-iron", bags);
    }

    [Fact]
    public void PurseSummary_HasThePledgedWorksAndToCollectLines()
    {
        using var w = new TestWorld(null, "salarycoin").WithBoard();
        // Two lots at 6 coins each put 12 coins in pledge from Ann's purse of 40.
        w.Run("purse Ann 40", "use Ann", "type Ann title Wolves", "click Ann Bounty", "click Ann Wolf", "type Ann coins 6",
            "type Ann lots 2", "click Ann Seal and post", "link Bob contrat://voir/1", "click Bob Take a place");
        Assert.Contains("Pledged on open contracts: 12 coins", w.Run("purse Ann"));
        Assert.Contains("Contracts under way: 1", w.Run("purse Bob"));
        // Killing the wolf fulfils Bob's place, so one contract worth 6 coins awaits settlement.
        w.Run("kill Bob game:wolf-eurasian-adult-male");
        Assert.Contains("Fulfilled, awaiting settlement: 1 contract(s), 6 coins", w.Run("purse Bob"));
    }

    // ------------------------------------------------------------------ the rules

    [Fact]
    public void Deliver_ToAFullChest_KeepsTheRestPending_FlushedOnAttach_AndToAChestGone_Fails()
    {
        using var w = new TestWorld();
        w.Run("place contratsgages:treasury 1 110 1");
        var inv = Inv(w, Chest);
        var flint = (CollectibleObject)w.Host.Server.ServerWorld.GetItem(new AssetLocation("game:flint"));
        // With 60 flint in the first slot and 64 in every other, the chest has room for only 4
        // more flint.
        for (int i = 0; i < inv.Count; i++) inv[i].Itemstack = new ItemStack(flint, i == 0 ? 60 : 64);
        var c = new Contract { Id = 3, TreasuryId = TreasuryBook.IdOf(Chest), IssuerName = "Ann" };

        // Delivering 5 (rusty gears under the default currency) and 10 flint still succeeds with
        // nothing left over: the 6 flint that do not fit and the 5 gears become pending stacks.
        Assert.True(w.Server.Treasury.Deliver(c, 5, new List<StackData> { StackData.From(new ItemStack(flint, 10)) }, out int left));
        Assert.Equal((0, 1024), (left, Count(inv, "game:flint")));        // 4 flint fitted in the first slot
        Assert.Equal(new[] { 5, 6 }, Info(w).Pending.Select(p => p.Size).OrderBy(n => n));

        // Freeing two slots makes room for everything pending: 1024 − 128 + 6 gives 902 flint, and
        // the 5 gears go in.
        inv[1].Itemstack = inv[2].Itemstack = null;
        w.Run("restart");                                                   // loaded again: attached, flushed
        Assert.Empty(Info(w).Pending);
        Assert.Equal((5, 902), (Count(inv, "game:gear-rusty"), Count(inv, "game:flint")));

        // With the area loaded but no block entity left, Deliver fails and the chest's registry
        // entry is removed.
        w.Host.State.BlockEntities.Remove(Chest);                           // the area loaded, the block gone
        Assert.False(w.Server.Treasury.Deliver(c, 5, new List<StackData>(), out _));
        Assert.Empty(w.Server.Service.Reg.Treasuries);
    }

    [Fact]
    public void Break_DropsTheContentsAndWhatWasPending_AndTheChestIsForgotten()
    {
        using var w = new TestWorld();
        w.Run("place contratsgages:treasury 1 110 1");
        var gears = new ItemStack(w.Host.Server.ServerWorld.GetItem(new AssetLocation("game:gear-rusty")), 7);
        // A copy goes in the slot, and the same 7 gears are added as pending, so breaking should
        // drop 7 + 7.
        Inv(w, Chest)[0].Itemstack = gears.Clone();
        Info(w).Pending.Add(StackData.From(gears));
        w.Run("break 1 110 1");
        Assert.Equal(14, w.Host.State.Dropped.Sum(d => d.Stack.StackSize));
        Assert.Empty(w.Server.Service.Reg.Treasuries);
    }

    [Fact]
    public void CanEmpty_StaffAlways_OthersOnlyWithBuildRightsOnTheClaim()
    {
        using var w = new TestWorld();
        w.Run("join Ann staff", "join Bob", "join Cid");
        var book = w.Server.Treasury;
        // Staff can empty it with no claim anywhere; a plain player cannot.
        Assert.Equal((true, false), (book.CanEmpty(P(w, "Ann"), Box), book.CanEmpty(P(w, "Bob"), Box)));
        w.Run("claim Cid 0 100 0 10 120 10");
        // Once Cid claims the area around the box, Cid may empty it, Bob still may not, and Ann
        // keeps the right as staff.
        Assert.Equal((true, false, true), (book.CanEmpty(P(w, "Ann"), Box), book.CanEmpty(P(w, "Bob"), Box), book.CanEmpty(P(w, "Cid"), Box)));
    }

    [Fact]
    public void Give_CreditsBackWhatDoesNotFitInTheTronc()
    {
        using var w = new TestWorld(null, "salarycoin", "anycoin");
        w.Run("join Bob", "at Bob 3 110 0", "place contratsgages:tronc 3 110 1", "purse Bob 100");
        var inv = Inv(w, Box);
        var world = w.Host.Server.ServerWorld;
        // Seven slots of flint leave only the coin-10 stack in slot 7 with room to grow.
        for (int i = 0; i < 7; i++) inv[i].Itemstack = new ItemStack(world.GetItem(new AssetLocation("game:flint")), 64);
        inv[7].Itemstack = new ItemStack(world.GetItem(new AssetLocation("anycoin:coin-10")), 5);

        // A gift of 65 is split into 50, 10 and 5. Only the 10 joins the stack (5 to 6), and the
        // 55 that do not fit go back to the purse, so 100 − 10 leaves 90.
        w.Run("useblock Bob 3 110 1", "type Bob input 65", "click Bob Give");   // 50 + 10 + 5: only the 10 finds room
        Assert.StartsWith("Bob holds 90", w.Run("purse Bob"));
        Assert.Equal(6, inv[7].StackSize);
        // With no room for a coin-50, nothing is taken and the purse stays at 90.
        w.Run("useblock Bob 3 110 1", "type Bob input 50", "click Bob Give");
        Assert.True(w.Said("The box is full."));
        Assert.StartsWith("Bob holds 90", w.Run("purse Bob"));
    }

    [Theory]
    [InlineData("", "", "Currency: items (game:gear-rusty=1)")]
    [InlineData("anycoin", "", "Currency: items (anycoin:coin-1000=1000, anycoin:coin-500=500, anycoin:coin-100=100, anycoin:coin-50=50, anycoin:coin-10=10, anycoin:coin-5=5, anycoin:coin-1=1)")]
    [InlineData("salarycoin", "", "Currency: purse ()")]
    [InlineData("", "game:ingot-copper=1,game:ingot-iron=10", "Currency: items (game:ingot-iron=10, game:ingot-copper=1)")]
    [InlineData("", "game:ingot-copper=5,game:ingot-iron=10", "Currency: items (game:gear-rusty=1)")]
    [InlineData("anycoin", "game:ingot-copper=5", "Currency: items (anycoin:coin-1000=1000")]
    public void Resolve_ChoosesTheCurrencyOfEachMode(string mods, string currency, string said)
    {
        // An empty currency string yields an empty declared list.
        var declared = currency.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(d => d.Split('='))
            .Select(d => new CurrencyItem { Code = d[0], Value = int.Parse(d[1]) }).ToList();
        using var w = new TestWorld(cfg => cfg.Currency = declared, mods.Split(',', System.StringSplitOptions.RemoveEmptyEntries));
        Assert.True(w.Said(said));
        // The warning is expected exactly in the two cases whose declared list has a 5 but no
        // value-1 item.
        Assert.Equal(currency.Contains("=5"), w.Said("The Currency setting needs at least one known item of value 1"));
    }

    [Fact]
    public void TakeFromBags_PaysAcrossStacks_TheLastPieceOverpaidAsChange()
    {
        using var w = new TestWorld(null, "anycoin");
        w.Run("join Ann");
        var ann = P(w, "Ann");
        var (hotbar, backpack) = (ann.InventoryManager.GetOwnInventory("hotbar"), ann.InventoryManager.GetOwnInventory("backpack"));
        // Coin builds a single coin of the given value through Purse.CoinCode.
        ItemStack Coin(int v) => new(w.Host.Server.ServerWorld.GetItem(Purse.CoinCode(v)), 1);
        (hotbar[0].Itemstack, hotbar[1].Itemstack, hotbar[2].Itemstack, backpack[0].Itemstack) = (Coin(10), Coin(1), Coin(5), Coin(1));

        // Every coin is taken, including the one in the backpack, 17 in value for a debt of 13.
        Assert.Equal(4, Money.TakeFromBags(ann, 13));                       // 10 + 1 + 1, then a 5 for the last 1
        Assert.Empty(Money.Bags(ann));
        // With the bags empty, a payment of 1 returns −1.
        Assert.Equal(-1, Money.TakeFromBags(ann, 1));
    }
}
