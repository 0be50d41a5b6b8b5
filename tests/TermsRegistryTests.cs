/*
 * Runs term, notice, registry and /contrat jobs through a TestWorld, then checks their rules on
 * the service. Posted places Cid beside the board and gives Ann 12 flint and 30 gears. It then
 * seals, through Post, either a firewood order or a wolf bounty at 5 coins and 2 flint per place,
 * and each named taker takes a place on the contract just sealed. C fetches a contract by id and
 * returns null once it has been purged. realhours moves the real clock and hours moves the game
 * clock.
 */
using System;
using System.Linq;
using Xunit;

namespace ContratsGages.Tests;

/// <summary>Jobs 12, 13, 17 and 18: terms, notices on the boards, the staff registry and /contrat; then their rules.</summary>
public class TermsRegistryTests
{
    /// <summary>Ann posts an order (or a wolf bounty) of so many places at 5 coins and 2 flint each; the takers take one.</summary>
    static TestWorld Posted(Action<CgConfig> cfg, int lots, bool bounty, params string[] takers)
    {
        var w = new TestWorld(cfg).WithBoard();
        // Cid stands at 1 110 1, near the board.
        w.Run("join Cid", "at Cid 1 110 1", "give Ann game:flint 12", "give Ann game:gear-rusty 30");
        Post(w, lots, bounty);
        // NextId − 1 targets the contract just sealed.
        foreach (var t in takers) w.Run($"link {t} contrat://voir/{w.Server.Service.Reg.NextId - 1}", $"click {t} Take a place", $"close {t}");
        return w;
    }

    static void Post(TestWorld w, int lots, bool bounty = false)
    {
        w.Run("use Ann");
        w.Run(bounty ? new[] { "choose Ann kind-1 on", "click Ann Wolf" } : new[] { "type Ann search fire", "choose Ann results Firewood" });
        // 2 flint per place, so 12 flint cover up to 6 places.
        w.Run("type Ann title Firewood", "type Ann coins 5", $"type Ann lots {lots}", $"escrow Ann game:flint {2 * lots}",
            "click Ann Seal and post");
    }

    static Contract C(TestWorld w, int id = 1) => w.Server.Service.Get(id);

    // ---- jobs, as players and the console run them ------------------------------------------------

    [Fact]
    public void RealClock_NoticeRerendered_DueTellsTakers_ExpiryRefundsCoinsAndGoods()
    {
        // Real clock, 2 places with Bob on one, and a 7-day term.
        using var w = Posted(null, 2, false, "Bob");
        Assert.Contains("due in 7 days", w.Run("papers 0 110 2"));
        // 168 − 25 = 143 hours left reads as 6 days.
        w.Run("realhours 25");
        Assert.Contains("due in 6 days", w.Run("papers 0 110 2"));

        // 169 real hours in total pass the 168-hour term, so the paper leaves the board and the
        // takers are told.
        w.Run("realhours 144");
        Assert.True(C(w).Due);
        Assert.True(w.Said("has reached its term"));
        Assert.Equal("(no paper)", w.Run("papers 0 110 2"));

        // A day later the contract expires. Both Bob's place and the free one are refunded, so Ann
        // has all 12 flint and 30 gears back.
        w.Run("realhours 24");
        Assert.True(C(w).Expired);
        Assert.Equal(ContractState.Clos, C(w).State);
        Assert.True(w.Said("the pledge for 2 place(s) comes back to you"));
        var inv = w.Run("inv Ann");
        Assert.Contains("12x game:flint", inv);
        Assert.Contains("30x game:gear-rusty", inv);
    }

    [Fact]
    public void GameClock_FulfilledBountySettledAtExpiry_FreePlaceRefunded()
    {
        using var w = Posted(cfg => cfg.DeadlineClock = "game", 2, true, "Bob");
        // The kill fulfils Bob's place, and 400 real hours change nothing on the game clock.
        w.Run("kill Bob game:wolf-eurasian-adult-male", "realhours 400");
        Assert.False(C(w).Due);                                  // the real clock does not count here
        // 169 game hours pass the 7-day term.
        w.Run("hours 169");
        Assert.True(C(w).Due);
        // A day later the fulfilled place is settled and only the free one is refunded.
        w.Run("hours 24");
        Assert.Equal((EngagementState.Regle, 1, ContractState.Clos), (C(w).Engagement(1).State, C(w).RefundedLots, C(w).State));
        Assert.Contains("contratsgages:quittance", w.Run("inv Bob"));
        Assert.True(w.Said("the pledge for 1 place(s) comes back to you"));
    }

    [Fact]
    public void PaperTakenDownFromItsBoard_IsFound_IssuerTold_AndReposted()
    {
        using var w = Posted(null, 1, false);
        // The paper is removed from the board by hand.
        Assert.Equal("taken down", w.Run("unpin 0 110 2 1"));
        // 0.3 hours later the service has flagged the contract as taken down and told Ann, and the
        // staff list shows it.
        w.Run("hours 0.3");
        Assert.True(C(w).TakenDown);
        Assert.True(w.Said("was taken down from Market"));
        Assert.Contains("Off the board", w.Run("chat console /contrat liste"));

        // Ann reposts from the contract's link onto the same board.
        w.Run("link Ann contrat://voir/1", "click Ann Repost");
        Assert.False(C(w).TakenDown);
        Assert.Contains("Firewood", w.Run("papers 0 110 2"));
    }

    [Theory]
    [InlineData("real", 2)]
    [InlineData("game", 2)]
    [InlineData("real", 0)]
    public void ClosedContracts_ArePurgedAfterTheirDays_UnderEitherClock_NeverWithZero(string clock, int days)
    {
        // Contract 1 is cancelled below, while n° 2 shows that open contracts are not purged.
        using var w = Posted(cfg => { cfg.DeadlineClock = clock; cfg.PurgeClosedAfterDays = days; }, 1, false);
        Post(w, 1);                                              // n° 2 stays open
        w.Run("chat console /contrat annuler 1");
        // 47 real or 45 game hours in total, which is not yet 48.
        w.Run(clock == "real" ? "realhours 47" : "hours 40", "hours 5");
        Assert.NotNull(C(w));
        // At 49 or 60 hours, past 2 days, the contract is purged, while 0 days never purges.
        w.Run(clock == "real" ? "realhours 2" : "hours 10", "hours 5");
        Assert.Equal(days == 0, C(w) != null);
        Assert.NotNull(C(w, 2));
    }

    [Fact]
    public void Registry_FromCommandAndRequest_TabsAndCounts_NothingForNonStaff()
    {
        using var w = Posted(null, 3, false);
        // Sam joins as staff and Dee as a plain player.
        w.Run("join Sam staff", "join Dee", "chat Sam /contrat registre");
        Assert.Contains("*Posted (1) | Under way (0) | Disputes (0) | Closed (0)", w.Dialogs("Sam"));
        // Bob takes a place, and Sam's open registry moves it from Posted to Under way.
        w.Run("link Bob contrat://voir/1", "click Bob Take a place");           // the open registry follows
        Assert.Contains("*Posted (0) | Under way (1) | Disputes (0) | Closed (0)", w.Dialogs("Sam"));
        Assert.Contains("n° 0001   Firewood", w.Run("choose Sam tabs Under way (1)", "dialogs Sam"));

        Assert.Equal("Reserved to the staff.", w.Run("chat Dee /contrat registre"));
        // Asking the server for the registry directly, without the command, still opens nothing
        // for Dee.
        w.Host.Client("Dee").GetModSystem<CgMod>().Client.Request("cg.registry");
        w.Host.Pump();
        Assert.Equal("(no dialog)", w.Dialogs("Dee"));

        w.Host.Player("Dee").Privileges.Add("contratsmj");       // the privilege alone is enough
        w.Host.Client("Dee").GetModSystem<CgMod>().Client.Request("cg.registry");
        w.Host.Pump();
        Assert.Contains("GuiDialogRegistre", w.Dialogs("Dee"));
    }

    [Fact]
    public void Registry_RowOpensStaffSouche_ItsButtonsSettleRefundExtendAndVoid()
    {
        // At most one extension, three places, and Bob and Cid on two of them.
        using var w = Posted(cfg => cfg.MaxExtensions = 1, 3, false, "Bob", "Cid");
        // Sam opens the one under-way contract from its row.
        w.Run("join Sam staff", "chat Sam /contrat registre", "choose Sam tabs Under way (1)", "click Sam Open");
        var souche = w.Dialogs("Sam");
        Assert.Contains("REGISTER — CONTRACT N° 0001", souche);
        Assert.Contains("Place 2 taken by Cid.", souche);

        // Settle gives Bob's place its quittance.
        w.Run("click Sam Settle");
        Assert.Contains("contratsgages:quittance", w.Run("inv Bob"));
        // The refund goes to Cid's place 2, and staff extends twice, past the cap of 1.
        w.Run("click Sam Refund", "click Sam Extend", "click Sam Extend");
        Assert.Equal((EngagementState.Rembourse, 2), (C(w).Engagement(2).State, C(w).Extensions));

        w.Run("click Sam Void");
        Assert.Contains("VOID THIS CONTRACT?", w.Dialogs("Sam"));
        // Voiding refunds Cid's place and the free one, which makes 2 refunded lots.
        w.Run("click Sam Void it");
        Assert.Equal((ContractState.Annule, 2), (C(w).State, C(w).RefundedLots));
        Assert.Contains("10x game:flint", w.Run("inv Ann"));   // 12 - 6 pledged + 2 places refunded
    }

    [Fact]
    public void Command_FromConsoleAndStaff_RefusedToOthers_UnknownNumberAnswered()
    {
        // Each extension adds 5 days by default.
        using var w = Posted(cfg => cfg.ExtendDays = 5, 3, false, "Bob", "Cid");
        w.Run("join Sam staff");
        Assert.Contains("place 2: Cid — Under way", w.Run("chat console /contrat voir 1"));
        // A place settles once, and a second try reports that it is no longer under way.
        Assert.Equal("Done, by order of the staff.", w.Run("chat console /contrat regler 1 1"));
        Assert.Equal("This place is no longer under way.", w.Run("chat console /contrat regler 1 1"));
        Assert.Equal("Done, by order of the staff.", w.Run("chat Sam /contrat rembourser 1 2"));
        // 7 + 5 = 12 days, then 12 + 10 = 22.
        Assert.Equal("Term extended: due in 12 days.", w.Run("chat Sam /contrat prolonger 1"));     // the config's days
        Assert.Equal("Term extended: due in 22 days.", w.Run("chat Sam /contrat prolonger 1 10"));
        Assert.Equal("No treasury chest is known.", w.Run("chat Sam /contrat tresor"));
        w.Run("place contratsgages:treasury 3 110 0");
        // Once a chest is placed, its position is reported.
        Assert.Contains("at 3, 110, 0", w.Run("chat console /contrat tresor"));

        Assert.Equal("Reserved to the staff.", w.Run("chat Bob /contrat annuler 1"));
        Assert.Equal("Reserved to the staff.", w.Run("chat Bob /contrat liste"));
        // Place 7 does not exist on contract 1, yet the answer is the same as for an unknown
        // contract.
        foreach (var cmd in new[] { "voir 9", "regler 9 1", "rembourser 1 7", "annuler 9", "prolonger 9" })
            Assert.Equal("No such contract.", w.Run("chat console /contrat " + cmd));

        // Staff cancels, and the contract moves to the clos list.
        Assert.Equal("Done, by order of the staff.", w.Run("chat Sam /contrat annuler 1"));
        Assert.Contains("Cancelled", w.Run("chat Sam /contrat liste clos"));
    }

    // ---- rules -------------------------------------------------------------------------------------

    [Theory]
    [InlineData(true, 2, EngagementState.Regle)]
    [InlineData(false, 3, EngagementState.Perime)]
    public void Expire_RefundsFreeAndEngaged_SettlesFulfilledOnlyWhenConfigured(bool settle, int refunded, EngagementState bob)
    {
        // Four places: Bob fulfilled, Cid under way, Dan in dispute, and one free.
        using var w = Posted(cfg => cfg.SettleFulfilledOnDeadline = settle, 4, false, "Bob", "Cid");
        C(w).Engagement(1).State = EngagementState.Rempli;      // Bob fulfilled, Cid under way, two free
        w.Run("join Dan", "at Dan 0 110 1", "link Dan contrat://voir/1", "click Dan Take a place");
        C(w).Engagement(3).State = EngagementState.Litige;      // a dispute waits for the staff
        // With settling on, Bob is settled and 2 places are refunded (Cid's and the free one);
        // with it off, Bob lapses too and 3 are refunded. The dispute remains either way, so the
        // contract stays Ouvert.
        w.Server.Service.Expire(C(w));
        Assert.Equal((refunded, bob, EngagementState.Perime), (C(w).RefundedLots, C(w).Engagement(1).State, C(w).Engagement(2).State));
        Assert.Equal(ContractState.Ouvert, C(w).State);
        // Once staff refunds the disputed place nothing is left and the contract closes.
        w.Run("chat console /contrat rembourser 1 3");
        Assert.Equal(ContractState.Clos, C(w).State);
    }

    [Fact]
    public void CloseIfDone_CancelledWhenNothingSettled_ElseClosed_OpenWhileEngaged()
    {
        using var w = Posted(null, 2, false, "Bob");
        var svc = w.Server.Service;
        var ann = w.Server.Online("uid-ann");
        // Cancelling the free place refunds it, but Bob's place keeps the contract open.
        Assert.True(svc.CancelFree(ann, 1).Ok);
        Assert.Equal((ContractState.Ouvert, 1), (C(w).State, C(w).RefundedLots));
        // Staff settles Bob's place, and with one place settled the contract closes as Clos.
        svc.StaffSettle(new ConsoleActor(), 1, 1);
        Assert.Equal(ContractState.Clos, C(w).State);

        // A second contract of one place, never taken.
        Post(w, 1);
        // Nothing was settled, so cancelling ends in Annule, and a second cancel finds nothing
        // left and fails.
        Assert.True(svc.CancelFree(ann, 2).Ok);
        Assert.Equal(ContractState.Annule, C(w, 2).State);
        Assert.False(svc.CancelFree(ann, 2).Ok);
    }

    [Fact]
    public void Extend_ClearsDueAndExpired_IssuerCappedAtMaxExtensions_StaffPasses()
    {
        using var w = Posted(cfg => cfg.MaxExtensions = 2, 1, false, "Bob");
        C(w).Engagement(1).State = EngagementState.Litige;      // keeps the lapsed contract open
        // 168 + 1 hours make the contract due and 24 more expire it, while the dispute keeps it
        // open.
        w.Run("realhours 169", "realhours 24");
        Assert.True(C(w).Due && C(w).Expired && C(w).IsOpen);

        var svc = w.Server.Service;
        var ann = w.Server.Online("uid-ann");
        // The issuer's extension clears both flags, and the term no longer counts as passed.
        Assert.True(svc.Extend(ann, 1).Ok);
        Assert.False(C(w).Due || C(w).Expired || svc.Passed(C(w)));
        Assert.True(svc.Extend(ann, 1).Ok);
        var refused = svc.Extend(ann, 1);
        // The third extension by the issuer is refused, and the count stays at 2.
        Assert.Equal(("err-extend-max", 2), (refused.Key, C(w).Extensions));
        // Bob is not the issuer and is refused.
        Assert.False(svc.Extend(w.Server.Online("uid-bob"), 1).Ok);
        // The console with the staff flag set passes the cap.
        Assert.True(svc.Extend(new ConsoleActor(), 1, true).Ok);
        Assert.Equal(3, C(w).Extensions);
    }

    [Fact]
    public void ListFilters_OpenByDefault_DisputesClosedAll()
    {
        using var w = new TestWorld();
        // The registry is filled directly: Alpha open, Beta closed, and Gamma open with a disputed
        // place.
        var reg = w.Server.Service.Reg.Contracts;
        reg[1] = new Contract { Id = 1, Title = "Alpha" };
        reg[2] = new Contract { Id = 2, Title = "Beta", State = ContractState.Clos };
        reg[3] = new Contract { Id = 3, Title = "Gamma", Engagements = { new Engagement { No = 1, State = EngagementState.Litige } } };
        // Keeps the first letter of each title that the listing output contains.
        string Titles(string filter) => string.Concat(new[] { "Alpha", "Beta", "Gamma" }
            .Where(w.Run("chat console /contrat liste " + filter).Contains).Select(t => t[0]));
        // The default filter and ouverts give the open A and G, litiges gives G, clos gives B, and
        // tous gives all three.
        Assert.Equal(("AG", "AG", "G", "B", "ABG"), (Titles(""), Titles("ouverts"), Titles("litiges"), Titles("clos"), Titles("tous")));
    }
}
