/*
 * Runs a local webhook listener in place of Discord and checks what the contract service sends to
 * it. World builds a TestWorld whose config points the contracts, staff and treasury webhooks at
 * listener URLs, with gazette hour -1 unless a test sets its own. It keeps that world in a field
 * so Dispose frees it before the listener. Sends arrive off the test thread, so At polls one
 * webhook's recorded posts until enough have come or the time runs out. The last fact checks the
 * noticeboard database instead of the listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ContratsGages;
using DiscordStandIn;
using NoticeBoard.Database;
using Xunit;

namespace ContratsGages.Tests;

/// <summary>Job 22 (the Discord feed, through the webhook stand-in) and job 23 (names and notices on the boards).</summary>
public sealed class DiscordFeedTests : IDisposable
{
    /// <summary>
    /// A new listener for each test, started in the constructor and disposed last.
    /// </summary>
    readonly WebhookListener hooks = new();
    /// <summary>
    /// Holds whichever world a test builds, so Dispose can free it.
    /// </summary>
    TestWorld world;

    public DiscordFeedTests() => hooks.Start();

    public void Dispose()
    {
        world?.Dispose();
        hooks.Dispose();
    }

    TestWorld World(Action<CgConfig> more = null)
    {
        world = new TestWorld(cfg =>
        {
            cfg.Discord.Enabled = true;
            cfg.Discord.ContractsWebhook = hooks.Url("contracts");
            cfg.Discord.StaffWebhook = hooks.Url("staff");
            cfg.Discord.TreasuryWebhook = hooks.Url("treasury");
            cfg.Discord.GazetteHour = -1;
            // A test's own settings run after these defaults and may override them.
            more?.Invoke(cfg);
        }).WithBoard();
        return world;
    }

    /// <summary>Ann seals a task on the board; Bob takes its place.</summary>
    static void Post(TestWorld w, string days = "7")
        => w.Run("use Ann", "choose Ann kind-3 on", "type Ann title Mend the fence", "choose Ann duration " + days, "click Ann Seal and post");

    static void PostAndTake(TestWorld w)
    {
        Post(w);
        // Bob opens contract 1 through its link and takes place 1.
        w.Run("link Bob contrat://voir/1", "click Bob Take a place");
    }

    /// <summary>What reached that webhook once <paramref name="count"/> posts are in (or <paramref name="ms"/> passed).</summary>
    List<WebhookPost> At(string name, int count, int ms = 3000)
    {
        // A Discord webhook URL ends in …/id/token, so the second-to-last segment is the id that
        // posts are filtered by.
        string id = hooks.Url(name).Split('/')[^2];
        var clock = Stopwatch.StartNew();
        List<WebhookPost> got;
        while ((got = hooks.Posts.Where(p => p.WebhookId == id).ToList()).Count < count && clock.ElapsedMilliseconds < ms) Thread.Sleep(20);
        return got;
    }

    [Fact]
    public void Posted_taken_and_settled_contract_is_announced_then_followed_in_its_thread()
    {
        var w = World();
        PostAndTake(w);
        // Staff settles place 1 from the console.
        w.Run("chat console /contrat regler 1 1");
        // Announcement, take and settle arrive as three posts, in that order.
        var posts = At("contracts", 3);
        Assert.Equal(3, posts.Count);
        Assert.Contains("Mend the fence", posts[0].ThreadName);
        Assert.Contains("Issued by Ann", posts[0].Content);
        Assert.Contains("Place 1 taken by Bob", posts[1].Content);
        Assert.Contains("Place 1 settled with Bob", posts[2].Content);
        // The take and settle replies go into the announcement's thread through the thread_id
        // query.
        Assert.All(posts.Skip(1), p => Assert.Equal(posts[0].ThreadId, p.Query["thread_id"]));
        w.Host.Advance(2000);                                  // the ids come back on a tick
        var c = w.Server.Service.Get(1);
        // The contract keeps the message and thread ids that the first post returned.
        Assert.Equal((posts[0].MessageId, posts[0].ThreadId), (c.DiscordMessageId, c.DiscordThreadId));
        Assert.Contains(At("staff", 1), p => p.Content.Contains("settled by order of"));

        // A bare outbox whose callbacks run at once. The reply is queued for the opener's thread,
        // whose id exists only after the opener is sent.
        var opener = new DiscordJob { Webhook = hooks.Url("contracts"), Content = "Opened", ThreadName = "No callback" };
        using (var outbox = new WebhookOutbox(w.Server.Api.Logger, apply => apply()))
        {
            outbox.Enqueue(opener);
            outbox.Enqueue(new DiscordJob { Webhook = hooks.Url("contracts"), Content = "Reply", InThreadOf = opener });
        }
        posts = At("contracts", 5);
        // These are posts 4 and 5, and the reply carries the opener's thread id.
        Assert.Equal(("Reply", posts[3].ThreadId), (posts[^1].Content, posts[^1].Query.GetValueOrDefault("thread_id")));
    }

    [Fact]
    public void Dispute_reaches_the_staff_webhook_with_its_note()
    {
        var w = World();
        PostAndTake(w);
        // Bob disputes with a note, and the staff webhook gets one post quoting it.
        w.Run("click Bob Dispute", "type Bob input Never paid", "click Bob Raise it");
        var staff = At("staff", 1);
        Assert.Single(staff);
        Assert.Contains("raised by Bob: Never paid", staff[0].Content);
    }

    [Fact]
    public void Ledger_line_reaches_the_treasury_webhook()
    {
        var w = World();
        // Placing a treasury chest writes a ledger line, which reaches the treasury webhook.
        w.Run("place contratsgages:treasury 5 110 5");
        Assert.Contains(At("treasury", 1), p => p.Content == "Treasury chest La Couronne set down.");
    }

    [Fact]
    public void Nothing_is_sent_when_disabled()
    {
        // Discord is off and the gazette hour is 0, while every kind of event below still happens.
        var w = World(cfg => { cfg.Discord.Enabled = false; cfg.Discord.GazetteHour = 0; });
        PostAndTake(w);
        w.Run("place contratsgages:treasury 5 110 5", "click Bob Dispute", "type Bob input Never paid", "click Bob Raise it", "hours 1");
        // Gives any background send time to land before asserting that nothing came.
        Thread.Sleep(300);
        Assert.Empty(hooks.Posts);
    }

    [Fact]
    public void Worker_names_are_hidden_without_threads()
    {
        var w = World(cfg => { cfg.Discord.ShowWorkerNames = false; cfg.Discord.ForumThreads = false; });
        PostAndTake(w);
        var posts = At("contracts", 2);
        // Without threads the first post has no thread name, and the take names no worker.
        Assert.Equal("", posts[0].ThreadName);
        Assert.Equal("Contract n° 0001 “Mend the fence”: Place 1 taken by a worker.", posts[1].Content);
    }

    [Fact]
    public void Crier_reminds_once_in_the_last_day()
    {
        var w = World();
        // A 2-day term.
        Post(w, "2");
        w.Run("hours 0.1");
        At("contracts", 1);
        Assert.Single(At("contracts", 2, 300));               // the announcement, no reminder yet: two days left
        // 25 real hours leave 23 of the 48, inside the last day. The further hours and the restart
        // must not bring a second reminder.
        w.Run("realhours 25", "realhours 1", "restart", "realhours 1");
        At("contracts", 2);
        Thread.Sleep(300);
        Assert.Single(hooks.Posts, p => p.Content.StartsWith("Hear ye!"));
        // The contract records that its reminder went out.
        Assert.True(w.Server.Service.Get(1).DiscordReminded);
    }

    [Fact]
    public void Gazette_once_a_day_at_its_hour()
    {
        // Game clock, with the gazette at game hour 19.
        var w = World(cfg => { cfg.DeadlineClock = "game"; cfg.Discord.GazetteHour = 19; });
        Post(w);
        w.Run("hours 18");                                    // game hour 18: not yet
        At("contracts", 1);
        Assert.Single(At("contracts", 2, 300));               // the announcement only
        w.Run("hours 2", "hours 2", "restart", "hours 1");    // 20:00, 22:00, restarted: once
        // The second post on the contracts webhook is that gazette.
        Assert.Contains("The Gazette", At("contracts", 2)[1].Content);
        w.Run("hours 24");                                    // the next evening
        var posts = At("contracts", 3);
        Thread.Sleep(200);
        // A day later comes a second gazette, which lists the open task.
        Assert.Equal(2, hooks.Posts.Count(p => p.Content.Contains("The Gazette")));
        Assert.Contains("n° 0001 · Task “Mend the fence”", posts[2].Content);
    }

    [Fact]
    public void Rp_names_and_the_boards_own_notice_reach_the_noticeboard()
    {
        // Built directly without webhooks, and kept in the field so Dispose frees it.
        var w = new TestWorld().WithBoard();
        world = w;
        // A handle on the noticeboard mod's database, with Discord notices turned on for board-1.
        var db = new SQLiteHandler();
        db.SetEnableDiscord("board-1", true);
        w.Run("hours 0.1");                                   // the join's name callback
        Assert.Equal("Ann", db.GetPlayerDisplayName(w.Host.Player("Ann").Uid));
        // Ann's nametag becomes her roleplay name. Sealing then signs the paper and the board's
        // Discord notice with it instead of her account name.
        w.Run("nametag Ann Anne of Ghent", "use Ann", "choose Ann kind-3 on", "type Ann title Mend the fence", "click Ann Seal and post");
        Assert.True(w.Said("[NoticeBoard] Ann signs as Anne of Ghent"));
        Assert.StartsWith("1. Anne of Ghent,", w.Run("papers 0 110 2"));
        Assert.True(w.Said("[NoticeBoard] Discord notice: Anne of Ghent posted on Market"));
    }
}
