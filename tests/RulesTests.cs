/*
 * Checks rules that run without a host. These are Term on a HostCalendar and on the static
 * real-clock Shift, Money's coin split and payment plan, StackUtil's variant matching, RpName's
 * cleaning, and NoticeText's shortening and tag cleaning.
 */
using System.Collections.Generic;
using ContratsGages;
using Vintagestory.API.Common;
using Vintagestory.API.Host;
using Xunit;

namespace ContratsGages.Tests;

/// <summary>The rules that need no host: terms, money, stack matching, names and notice texts.</summary>
public class RulesTests
{
    [Fact]
    public void TermOnGameClock_PassesAtItsHour_GraceCounts_AndPushStartsFromToday()
    {
        // Game clock at hour 100 with 24-hour days, so a 2-day term falls at 100 + 48 = 148.
        var cal = new HostCalendar { TotalHours = 100, HoursPerDay = 24 };
        var c = new Contract();
        Term.Start(c, cal, false, 2);
        Assert.False(Term.IsReal(c));
        Assert.Equal(148, c.DeadlineHours);
        cal.TotalHours = 150;
        Assert.True(Term.Passed(c, cal));
        // At hour 150 with 24 hours of grace, 148 + 24 − 150 = 22 hours are left.
        Assert.Equal(22, Term.GraceLeft(c, cal, 24), 3);
        Term.Push(c, cal, 1);                     // past the term: from now, not from the old term
        // The push gives 150 + 24 = 174, not 148 + 24 = 172.
        Assert.Equal(174, c.DeadlineHours);
    }

    [Fact]
    public void TermOnRealClock_FollowsTheShiftedClock()
    {
        // Shift is static, so it is zeroed before the test and restored in finally for the other
        // tests.
        Term.Shift = 0;
        var cal = new HostCalendar();
        var c = new Contract();
        Term.Start(c, cal, true, 1);
        Assert.True(Term.IsReal(c));
        Assert.False(Term.Passed(c, cal));
        // Moving one day (86400 s) forward reaches the 1-day term, and a one-day push from that
        // shifted now leaves 24 hours.
        Term.Shift = 86400;
        try
        {
            Assert.True(Term.Passed(c, cal));
            Term.Push(c, cal, 1);
            Assert.Equal(24, Term.HoursLeft(c, cal), 1);
        }
        finally { Term.Shift = 0; }
    }

    [Fact]
    public void Money_SplitsBiggestFirst_PlansChange_AndRefusesWhenShort()
    {
        // 27 = 2 × 10 + 1 × 5 + 2 × 1, largest coin first.
        Assert.Equal(new List<(int, int)> { (10, 2), (5, 1), (1, 2) }, Money.Split(27, new[] { 1, 5, 10 }));

        // No 5 is on hand: 7 is paid with both 1s and the 10, for 5 back, while 13 exceeds the 12
        // held and fails.
        var holdings = new Dictionary<int, int> { [10] = 1, [5] = 0, [1] = 2 };
        Assert.True(Money.PlanPayment(holdings, 7, out var take, out var change));
        Assert.Equal(2, take[1]);                 // the two 1 first, the 5 left is paid with a 10
        Assert.Equal(1, take[10]);
        Assert.Equal(5, change);
        Assert.False(Money.PlanPayment(holdings, 13, out _, out _));
    }

    [Fact]
    public void StackMatching_AnyVariant_AndNeverOurOwnPaper()
    {
        // The last dash-separated part becomes a wildcard.
        Assert.Equal("game:hide-raw-*", StackUtil.VariantPattern("game:hide-raw-small"));
        var hide = new ItemStack(new Item { Code = new AssetLocation("game:hide-raw-large") });
        Assert.False(StackUtil.Matches(hide, "game:hide-raw-small", false));
        // Large hide matches small only when any variant is allowed.
        Assert.True(StackUtil.Matches(hide, "game:hide-raw-small", true));
        var paper = new ItemStack(new Item { Code = new AssetLocation("contratsgages:contrat") });
        // The mod's own contract paper never matches, not even its exact code.
        Assert.False(StackUtil.Matches(paper, "contratsgages:contrat", false));
    }

    [Fact]
    public void RpName_StripsMarkupAndAccount_FallsBackToAccount()
    {
        // Markup tags and the trailing account in parentheses are dropped.
        Assert.Equal("Jehan le Roux", RpName.Clean("<i>Jehan le Roux</i> (jroux)", "jroux"));
        // A blank name falls back to the account, and an over-long one is cut to MaxLength.
        Assert.Equal("jroux", RpName.Clean("  ", "jroux"));
        Assert.Equal(RpName.MaxLength, RpName.Clean(new string('a', 80), "x").Length);
    }

    [Fact]
    public void NoticeText_ShortensAtLineOrWord_AndCleansTags()
    {
        // A first line shorter than the limit is kept whole, with an ellipsis added.
        Assert.Equal("First line…", NoticeText.Shorten("First line\nsecond line", 40));
        // Otherwise the cut falls at a word: "one two…" fits within 9 characters.
        Assert.Equal("one two…", NoticeText.Shorten("one two three", 9));
        // Angle brackets become ‹ and ›, and a CRLF becomes <br>.
        Assert.Equal("‹b›<br>x", NoticeText.Clean("<b>\r\nx"));
    }
}
