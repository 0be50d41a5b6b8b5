/*
 * Drives the contract service end to end through TestWorld text commands, then calls service
 * methods directly to check its refusals. Posted seals contract n° 1 from the draft dialog after
 * giving the issuer a form, coins and flint. Take walks a second player to the board and takes a
 * place, and Sees asserts that a command's output holds each text. The first facts follow four
 * kinds from posting to settlement, refund or cancellation: an order delivered at the board
 * (kind-0), a bounty (kind-1), an expedition (kind-2) and a hand-to-hand task (kind-3). The rules
 * facts change contract fields one step at a time, so each assertion shows which refusal key wins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Xunit;

namespace ContratsGages.Tests;

/// <summary>Jobs 3 to 11 and 14 to 16 as players run them, then the service's rules on the way.</summary>
public class ContractLifeTests
{
    /// <summary>
    /// Draft steps separated by '|' for Posted to split: search for and pick Firewood as the wanted
    /// item, ask for 4 of it, and pledge 4 flint as the escrowed reward.
    /// </summary>
    const string Firewood = "type Ann search fire|choose Ann results Firewood|type Ann quantity 4|escrow Ann game:flint 4";

    /// <summary>Ann seals a contract (the souche in her active slot); Bob stands by the board.</summary>
    static TestWorld Posted(string kind, string fill, int lots = 1)
    {
        // A fresh world with one notice board, which the papers command reads at 0 110 2, so 1 110
        // 0 is within reach and 30 110 0 is not.
        var w = new TestWorld().WithBoard();
        // Ann gets exactly one form, 40 rusty gears used as coins and 8 flint. Using the form
        // opens the draft, and sealing pledges 5 coins for each of the lots.
        w.Run("hold Ann contratsgages:formulaire 1", "give Ann game:gear-rusty 40", "give Ann game:flint 8", "use Ann",
            "choose Ann kind-" + kind + " on", "type Ann title Job", "type Ann coins 5", "type Ann lots " + lots);
        // Each '|' segment of fill runs as its own command, after the common fields.
        w.Run(fill.Split('|'));
        // As the world's first contract the sealed one is n° 1, which Take and every test here
        // address.
        w.Run("click Ann Seal and post", "hours 0.05");
        return w;
    }

    /// <summary>What a host command shows (inventory, dialogs, a board's papers) holds every text.</summary>
    static void Sees(TestWorld w, string command, params string[] texts)
    {
        // Run returns what the command printed, and each text is matched as a substring of it.
        string shown = w.Run(command);
        foreach (var t in texts) Assert.Contains(t, shown);
    }

    /// <summary>
    /// Puts the taker at 1 110 0 beside the board, opens contract 1 through its link and takes a
    /// place; the default taker is Bob.
    /// </summary>
    static string Take(TestWorld w, string who = "Bob") => w.Run($"at {who} 1 110 0", $"link {who} contrat://voir/1", $"click {who} Take a place");

    [Fact]
    public void ReadTake_WithRefusals_Abandon_Dispute()
    {
        // Two places, so Bob and Cal can each take one and Dan finds none left.
        using var w = Posted("0", Firewood, lots: 2);
        // From 30 blocks away the link still opens the contract, but taking is disabled with the
        // distance as the reason.
        w.Run("at Bob 30 110 0", "link Bob contrat://voir/1");
        Sees(w, "dialogs Bob", "\"Take a place\" (disabled: Stand closer to the board.)");
        // After sealing, Ann's active slot holds the souche, so using it shows the stub.
        w.Run("use Ann");
        Sees(w, "dialogs Ann", "STUB OF CONTRACT N° 0001");

        // Each take tells the issuer in chat and lowers the free count on the board's paper.
        Take(w);
        Assert.Contains(w.Host.Player("Ann").Chat, l => l.Contains("Bob took a place on your contract “Job”"));
        Sees(w, "papers 0 110 2", "1 place left of 2");
        // Bob closes the view and uses the contract paper he now holds; delivery stays disabled
        // until he carries every wanted good.
        w.Run("click Bob ×", "use Bob");
        Sees(w, "dialogs Bob", "\"Deliver the goods\" (disabled: You do not carry all the goods asked for.)");

        // Sam joins as staff so that the dispute below has a staff member to reach.
        w.Run("join Cal", "join Sam staff"); Take(w, "Cal");
        w.Run("join Dan", "at Dan 1 110 0", "link Dan contrat://voir/1");
        Sees(w, "dialogs Dan", "(disabled: Every place is taken.)");

        w.Run("click Bob Abandon", "click Bob Abandon");                   // abandon: paper back, place free again
        Assert.DoesNotContain("contratsgages:contrat", w.Run("inv Bob"));
        Sees(w, "papers 0 110 2", "1 place left of 2");
        // Cal disputes the place with a note, and both the staff member and the issuer hear of it.
        w.Run("click Cal Dispute", "type Cal input Wrong wood", "click Cal Raise it");
        Assert.Contains(w.Host.Player("Sam").Chat, l => l.Contains("Dispute on contract n° 0001"));
        Assert.Contains(w.Host.Player("Ann").Chat, l => l.Contains("Cal raised a dispute"));
        // Cal's place is engagement 2 because Cal took second; Bob abandoning place 1 does not
        // renumber it.
        var e = w.Server.Service.Get(1).Engagement(2);
        Assert.Equal((EngagementState.Litige, "Wrong wood"), (e.State, e.DisputeNote));
    }

    [Fact]
    public void Commande_DeliveredAtTheBoard_GoodsToIssuer_PayToTaker()
    {
        using var w = Posted("0", Firewood);
        Take(w);
        // Bob carries 6 firewood, two more than wanted, which shows that delivery takes only the
        // wanted count.
        w.Run("give Bob game:firewood 6", "hours 0.05", "click Bob Deliver the goods");

        // The 4 wanted logs reach Ann. Bob keeps the 2 extra, receives the 5 coins and a
        // quittance, and loses the contract paper.
        Sees(w, "inv Ann", "4x game:firewood");
        Sees(w, "inv Bob", "contratsgages:quittance", "5x game:gear-rusty", "2x game:firewood");
        Assert.DoesNotContain("contratsgages:contrat", w.Run("inv Bob"));
        // With its single place settled the contract closes, and the title enters Bob's history in
        // the registry.
        Assert.Equal(ContractState.Clos, w.Server.Service.Get(1).State);
        Assert.Equal("Job", w.Server.Service.Reg.History["uid-bob"].Single().Title);
    }

    [Fact]
    public void Bounty_TalliesVariantsOfItsDomain_ThenClaimed()
    {
        // A bounty on deer, with two kills wanted.
        using var w = Posted("1", "click Ann Deer|type Ann quantity 2");
        Take(w);
        // Only the first kill counts: the wildlife domain's deer and the wolf are ignored, so the
        // tally reads 1 of 2.
        w.Run("kill Bob game:deer-redbrocket-male", "kill Bob wildlife:deer-redbrocket-male", "kill Bob game:wolf-eurasian-adult-male");
        Assert.True(w.Said("[Bob toast] Tally: 1 of 2."));
        // A female of the same game-domain deer counts as the second kill, which makes the reward
        // claimable.
        w.Run("kill Bob game:deer-redbrocket-female", "hours 0.05", "click Bob Claim the reward");
        Assert.True(w.Said("Bounty fulfilled: Job."));
        Sees(w, "inv Bob", "contratsgages:quittance");
        // Ann opens a new form's bounty page only to list its target buttons.
        w.Run("hold Ann contratsgages:formulaire 1", "use Ann", "choose Ann kind-1 on");
        Assert.Single(Regex.Matches(w.Dialogs("Ann"), "button \"Chicken\""));    // hen and rooster, one species
    }

    [Fact]
    public void Expedition_MarkedOnMap_FulfilledInsideRadius()
    {
        // An expedition to a place named The ford, with a radius of 2.
        using var w = Posted("2", "type Ann radius 2|type Ann placename The ford");
        // Bob takes the place from 4 110 4 and marks it, which adds a waypoint owned by him to the
        // world map.
        w.Run("at Bob 4 110 4", "link Bob contrat://voir/1", "click Bob Take a place", "click Bob Mark it on my map", "hours 0.05");
        var wp = w.Host.ServerMod<WorldMapManager>().MapLayers.OfType<WaypointMapLayer>().Single().Waypoints.Single();
        Assert.Equal(("The ford", "uid-bob", 0.0), (wp.Title, wp.OwningPlayerUid, wp.Position.X));
        // 4 110 4 lies outside the radius, so the claim is not yet possible.
        Sees(w, "dialogs Bob", "The place is not reached yet.");

        // At 1 110 1, inside the radius, the claim settles the place.
        w.Run("at Bob 1 110 1", "hours 0.05", "click Bob Claim the reward");
        Assert.True(w.Said("You have reached The ford."));
        Assert.Equal(EngagementState.Regle, w.Server.Service.Get(1).Engagements.Single().State);
    }

    [Fact]
    public void HandToHand_OfferRefusedLapsedThenAccepted()
    {
        // A hand-to-hand task with 4 flint pledged and nothing wanted.
        using var w = Posted("3", "escrow Ann game:flint 4");
        Take(w);
        // With Bob 30 blocks off, Ann's souche disables the settlement offer.
        w.Run("at Bob 30 110 0", "use Ann", "hours 0.05");
        Sees(w, "dialogs Ann", "(disabled: The worker must stand within arm's reach.)");

        // At 2 blocks Ann offers with a note, which Bob sees quoted in his offer dialog.
        w.Run("at Bob 2 110 0", "hours 0.05", "click Ann Offer settlement", "type Ann input Tight as a drum.", "click Ann Offer");
        Sees(w, "dialogs Bob", "« Tight as a drum. »");
        w.Run("click Bob Refuse");
        Assert.Contains(w.Host.Player("Ann").Chat, l => l.Contains("Bob refused your settlement"));

        // Reach is checked again on accepting: Bob walks away after the offer, and his accept
        // fails.
        w.Run("click Ann Offer settlement", "click Ann Offer", "at Bob 30 110 0", "click Bob Accept");
        Assert.True(w.Said("[Bob error] The worker must stand within arm's reach."));
        // Bob comes back within reach and Ann offers again, then leaves the offer unanswered for
        // 0.6 game hours.
        w.Run("at Bob 2 110 0", "hours 0.05", "click Ann Offer settlement", "click Ann Offer", "hours 0.6");
        Assert.DoesNotContain("GuiDialogOffer", w.Dialogs("Bob"));           // the countdown ran out

        // The accepted offer settles the place and hands Bob the 4 flint pledge.
        w.Run("click Ann Offer settlement", "click Ann Offer", "click Bob Accept");
        Assert.True(w.Said("[Ann toast] Bob signed: the place is settled."));
        Sees(w, "inv Bob", "4x game:flint");
    }

    [Fact]
    public void Souche_Extend_RepostAfterTakenDown_CancelFree()
    {
        // Three places with 6 flint pledged, which is 2 per place.
        using var w = Posted("3", "escrow Ann game:flint 6", lots: 3);
        w.Run("use Ann");
        // The souche extends the term three times, and the fourth is refused at the cap of 3.
        for (int i = 0; i < 3; i++) w.Run("click Ann Extend the term");
        w.Run("hours 0.05");
        Sees(w, "dialogs Ann", "(disabled: No more extensions: 3 at most.)");

        // The paper is unpinned. 0.3 hours later the service has noticed, and a repost from 40
        // blocks fails because no board is within reach.
        w.Run("unpin 0 110 2 1", "hours 0.3", "at Ann 40 110 0", "click Ann Repost");
        Assert.True(w.Said("was taken down from Market"));
        Assert.True(w.Said("[Ann error] No notice board within reach."));
        // A second board named Far at 20 110 2 takes the repost, with all 3 places still open.
        w.Run("board 20 110 2 Far", "at Ann 20 110 0", "click Ann Repost");
        Sees(w, "papers 20 110 2", "3 of 3 places open");

        // Nothing was taken, so cancelling the open places leaves the contract Annule and returns
        // 3 × 5 = 15 coins and 6 flint; Ann is back to 40 gears and 8 flint.
        w.Run("click Ann Cancel open places", "click Ann Cancel them");
        Assert.Equal(ContractState.Annule, w.Server.Service.Get(1).State);
        Sees(w, "inv Ann", "40x game:gear-rusty", "8x game:flint");
    }

    [Fact]
    public void DraftEscrowComesBack_OnCancel_OnLeave_AfterRestart()
    {
        // No Posted here: Ann holds the form from the start and pledges from her 8 flint three
        // times.
        using var w = new TestWorld().WithBoard();
        // Pledge, then cancel the draft: the 3 flint come back.
        w.Run("give Ann game:flint 8", "use Ann", "escrow Ann game:flint 3", "click Ann Cancel");
        Sees(w, "inv Ann", "8x game:flint");
        // Pledge, then disconnect and reconnect: the 2 flint come back.
        w.Run("use Ann", "escrow Ann game:flint 2", "leave Ann", "join Ann");
        Sees(w, "inv Ann", "8x game:flint");
        // Pledge, then restart the server: the 4 flint come back with a chat notice.
        w.Run("use Ann", "escrow Ann game:flint 4", "restart");
        Sees(w, "inv Ann", "8x game:flint");
        Assert.True(w.Said("Your unsealed draft's pledge has been returned to you."));
        w.Run("use Ann");                                                   // the same form, a new empty draft
        Assert.Contains("slots escrow: -, -, -, -, -, -", w.Dialogs("Ann"));
    }

    [Fact]
    public void Quittance_InHandAndAtBoard_Livret_BindsPagesAndShowsAnother()
    {
        using var w = Posted("3", "", lots: 6);
        var s = w.Server.Service;
        // Takes and settles all six places straight through the service rather than the dialogs,
        // so Bob ends with six quittances.
        for (int i = 0; i < 6; i++) { s.Take(w.Server.Online("uid-bob"), 1, out var e); s.Settle(s.Get(1), e, "", null); }
        w.Run("use Bob");                                                   // six quittances, the first in hand
        Sees(w, "dialogs Bob", "RECEIPT N° 0001-1");
        // Using the board block shows the same receipt as using the quittance in hand.
        w.Run("click Bob ×", "useblock Bob 0 110 2");
        Sees(w, "dialogs Bob", "RECEIPT N° 0001-1");

        // The record book binds the quittances into its pages: six settled, spread over two pages.
        w.Run("click Bob ×", "hold Bob contratsgages:livret", "use Bob");
        Sees(w, "dialogs Bob", "6 contracts settled", "Page 1 of 2");
        w.Run("click Bob >");
        Sees(w, "dialogs Bob", "Page 2 of 2");
        // Ann gets a clone of Bob's bound book, and the binding travels with the stack, so she
        // sees it as another's record with the same count.
        w.Host.Player("Ann").Hotbar[0].Itemstack = w.Host.Player("Bob").Hotbar[0].Itemstack.Clone();   // bound to Bob
        w.Run("use Ann");
        Sees(w, "dialogs Ann", "Another's record, shown to you.", "6 contracts settled");
    }

    // ------------------------------------------------------------------ rules

    [Fact]
    public void TakeProblem_EachBranchInTurn()
    {
        // Each step adds one failing condition and keeps the earlier ones, so each asserted key is
        // the check that wins. From first to last the winners are closed, expired, own contract,
        // no place, not posted, too far, too many.
        using var w = Posted("0", Firewood);
        var (s, c, bob) = (w.Server.Service, w.Server.Service.Get(1), w.Server.Online("uid-bob"));
        w.Run("at Bob 1 110 0");
        Assert.Null(s.TakeProblem(bob, c));
        // Zero allowed engagements makes Bob's take fail on his active count alone.
        w.Server.Config.MaxActiveEngagementsPerWorker = 0;
        Assert.Equal("err-too-many-active", s.TakeProblem(bob, c));
        // Bob is now both far away and over the limit, and the distance reason wins.
        w.Run("at Bob 30 110 0");
        Assert.Equal("err-too-far-board", s.TakeProblem(bob, c));
        // With MessageId cleared to 0 the contract counts as not posted, and that reason comes
        // ahead of the distance.
        c.MessageId = 0;
        Assert.Equal("err-not-posted", s.TakeProblem(bob, c));
        // One refunded place out of one leaves no place to take.
        c.RefundedLots = 1;
        Assert.Equal("err-no-place", s.TakeProblem(bob, c));
        // Ann is refused as the issuer ahead of the place count.
        Assert.Equal("err-own-contract", s.TakeProblem(w.Server.Online("uid-ann"), c));
        // Shifting the static real clock by 8 days (8 × 86400 s) passes the 7-day term.
        Term.Shift = 8 * 86400;
        Assert.Equal("err-expired", s.TakeProblem(bob, c));
        // Clos wins over every other reason.
        c.State = ContractState.Clos;
        Assert.Equal("err-closed", s.TakeProblem(bob, c));
    }

    [Fact]
    public void DeliverProblem_EachBranch_TakeWantsGivesBackOnAShortLine()
    {
        // The same scheme for delivery, on an order wanting 4 firewood.
        using var w = Posted("0", Firewood);
        var (s, c, bob) = (w.Server.Service, w.Server.Service.Get(1), w.Server.Online("uid-bob"));
        Take(w);
        var e = c.Engagement(1);
        Assert.Equal("err-missing-items", s.DeliverProblem(bob, c, e));
        // 4 firewood are enough, and the extra flint does not matter.
        w.Run("give Bob game:firewood 4", "give Bob game:flint 1");
        Assert.Null(s.DeliverProblem(bob, c, e));

        // A second want of 3 flint, against the 1 Bob holds, makes a short line.
        c.Wants.Add(new Want { Item = new StackData { Code = "game:flint" }, Quantity = 3 });
        var goods = new List<ItemStack>();
        // TakeWants is private and static, so the test reaches it by reflection.
        var takeWants = typeof(ContractService).GetMethod("TakeWants", BindingFlags.NonPublic | BindingFlags.Static)!;
        // It returns false, collects nothing and leaves Bob's firewood in place: no goods move
        // unless every line can be met.
        Assert.False((bool)takeWants.Invoke(null, new object[] { bob, c, goods })!);
        Assert.Empty(goods);
        Sees(w, "inv Bob", "4x game:firewood");

        // With the extra want removed Bob has the goods again, so only the distance is wrong.
        w.Run("at Bob 30 110 0");
        c.Wants.RemoveAt(1);
        Assert.Equal("err-too-far-board", s.DeliverProblem(bob, c, e));
        // As a Prime the place must be fulfilled first, and that reason beats the distance.
        c.Kind = ContractKind.Prime;
        Assert.Equal("err-not-fulfilled", s.DeliverProblem(bob, c, e));
        // The EnMainPropre remise is refused at the board ahead of the fulfilment check.
        c.Remise = Remise.EnMainPropre;
        Assert.Equal("err-remise-hand", s.DeliverProblem(bob, c, e));
        // An abandoned engagement is not active, and that wins over the remise.
        e.State = EngagementState.Abandonne;
        Assert.Equal("err-not-active", s.DeliverProblem(bob, c, e));
        // Another player is refused as not the owner, above every other reason.
        Assert.Equal("err-not-yours", s.DeliverProblem(w.Server.Online("uid-ann"), c, e));
    }

    [Fact]
    public void Settle_TakerOffline_QuittanceWaitsAndReplacesHisPaper()
    {
        // A hand-to-hand task paying 5 coins with 4 flint pledged; Bob takes it and then
        // disconnects.
        using var w = Posted("3", "escrow Ann game:flint 4");
        Take(w);
        w.Run("leave Bob");
        var c = w.Server.Service.Get(1);
        // Settling while Bob is away queues a pending delivery under his uid: the 5 coins, plus
        // stacks that include the quittance.
        w.Server.Service.Settle(c, c.Engagement(1), "Good", null);
        var waiting = w.Server.Service.Reg.Pending["uid-bob"].Single();
        Assert.True(waiting.Coins == 5 && waiting.Stacks.Any(d => d.Code == "contratsgages:quittance"));
        // The contract closes at once, not when he returns.
        Assert.Equal(ContractState.Clos, c.State);

        // On rejoining, Bob receives the queued quittance and coins, and the contract paper is
        // taken from him.
        w.Run("join Bob");
        Sees(w, "inv Bob", "contratsgages:quittance", "5x game:gear-rusty");
        Assert.DoesNotContain("contratsgages:contrat", w.Run("inv Bob"));
    }

    [Fact]
    public void Post_RefusesOverlapOrTooManyWants_AndAnUndividedEscrow()
    {
        // At most two wanted items are allowed. Post calls the service directly, with the draft
        // and the escrow built in code.
        using var w = new TestWorld(cfg => cfg.MaxWantedItems = 2).WithBoard();
        var (s, ann, board) = (w.Server.Service, w.Server.Online("uid-ann"), w.Server.Boards.Get("board-1"));
        // W builds a want by item code, optionally matching any variant.
        Want W(string code, bool any = false) => new() { Item = new StackData { Code = code }, AnyVariant = any };
        Outcome Post(List<Want> wants, int lots = 1, int flint = 0, int coins = 0)
        {
            // The escrow holds a flint stack only when a count is given.
            var escrow = flint == 0 ? new List<ItemStack>() : new() { new ItemStack(w.Server.Api.World.GetItem(new AssetLocation("game:flint")), flint) };
            return s.Post(ann, new DraftSpec { Title = "T", Wants = wants, Lots = lots, CoinsPerLot = coins, BoardId = board.Id }, escrow, board, null, out _);
        }

        // Any variant of small raw hide already covers large raw hide, so the two wants overlap.
        Assert.Equal("err-wants-overlap", Post(new() { W("game:hide-raw-small", true), W("game:hide-raw-large") }).Key);
        // Three wants exceed the limit of 2.
        Assert.Equal("err-wants-too-many", Post(new() { W("game:flint"), W("game:firewood"), W("game:ingot-iron") }).Key);
        // 3 flint cannot be split evenly across 2 places. L.In renders the refusal key with its
        // arguments in English.
        var split = Post(new() { W("game:firewood") }, lots: 2, flint: 3);
        Assert.Equal("The pledge must divide evenly among 2 places: Flint does not.", L.In("en", split.Key, split.Args));
        // 2 × 2^30 coins make 2^31, one past int.MaxValue.
        Assert.Equal("err-purse-low", Post(new() { W("game:firewood") }, lots: 2, coins: 1 << 30).Key);   // a total past int's range
    }
}
