/*
 * Builds the `/contrat` chat command tree for registry staff and the console, and turns each
 * subcommand into a reply in the caller's language. Every handler first resolves the caller
 * through `StaffActor` and refuses with the staff-only message when that yields null. Read-only
 * subcommands render rows or a contract view from `server.Views`. Mutating subcommands go through
 * `Run`, which hands the parsed numbers to a `server.Service` action and localizes the returned
 * `Outcome` key with its arguments. `ConsoleActor` stands in for the server console as a staff
 * actor with no coins or inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ContratsGages;

/// An action result carrying a key rather than prose.
public readonly struct Outcome
{
    /// <summary>
    /// True selects a success reply in `Run` and false an error reply; the key and arguments are
    /// formatted by `L.In` in the caller's language.
    /// </summary>
    public readonly bool Ok;
    public readonly string Key;
    public readonly object[] Args;

    /// <summary>
    /// Private, so an outcome can only be made through `Success` or `Fail`.
    /// </summary>
    private Outcome(bool ok, string key, object[] args)
    {
        Ok = ok;
        Key = key;
        Args = args;
    }

    public static Outcome Success(string key, params object[] args) => new(true, key, args);
    public static Outcome Fail(string key, params object[] args) => new(false, key, args);
}

/// <summary>
/// Holds only the server reference and reads `Api`, `Service` and `Views` through it on each call.
/// </summary>
public class Commands(CgServer server)
{
    private ICoreServerAPI Api => server.Api;

    public void Register()
    {
        Api.Permissions.RegisterPrivilege("contratsmj", "Contrats & Gages: registry, arbitration and Crown contracts",
            true);

        // The strings here are keys, read through L.Get.
        var parsers = Api.ChatCommands.Parsers;
        // The root command needs only the ordinary chat privilege, so each handler performs its
        // own staff test.
        Api.ChatCommands.Create("contrat")
            .WithDescription(L.Get("cmd-desc"))
            .RequiresPrivilege(Privilege.chat)
            .BeginSubCommand("registre").WithDescription(L.Get("cmd-registry-desc")).HandleWith(OnRegistry).EndSubCommand()
            .BeginSubCommand("liste").WithDescription(L.Get("cmd-list-desc"))
                .WithArgs(parsers.OptionalWord("filtre")).HandleWith(OnList).EndSubCommand()
            .BeginSubCommand("voir").WithDescription(L.Get("cmd-show-desc"))
                .WithArgs(parsers.Int("numero")).HandleWith(OnShow).EndSubCommand()
            .BeginSubCommand("regler").WithDescription(L.Get("cmd-settle-desc"))
                .WithArgs(parsers.Int("numero"), parsers.Int("place"))
                .HandleWith(args => Run(args, (actor, cid, no) => server.Service.StaffSettle(actor, cid, no))).EndSubCommand()
            .BeginSubCommand("rembourser").WithDescription(L.Get("cmd-refund-desc"))
                .WithArgs(parsers.Int("numero"), parsers.Int("place"))
                .HandleWith(args => Run(args, (actor, cid, no) => server.Service.StaffRefund(actor, cid, no))).EndSubCommand()
            .BeginSubCommand("annuler").WithDescription(L.Get("cmd-cancel-desc"))
                .WithArgs(parsers.Int("numero"))
                .HandleWith(args => Run(args, (actor, cid, _) => server.Service.StaffCancel(actor, cid))).EndSubCommand()
            .BeginSubCommand("prolonger").WithDescription(L.Get("cmd-extend-desc"))
                .WithArgs(parsers.Int("numero"), parsers.OptionalInt("jours"))
                .HandleWith(args => Run(args, (actor, cid, days) => server.Service.Extend(actor, cid, true, days)))
                .EndSubCommand()
            .BeginSubCommand("tresor").WithAlias("treasury")
                .WithDescription(L.Get("cmd-treasury-desc")).HandleWith(OnTreasury).EndSubCommand();
    }

    // ---- authority ----------------------------------------------------------
    // The command bypasses the panel, so the staff test runs here as well.

    private IActor StaffActor(Caller caller)
    {
        // A caller without a server player, such as the console, always becomes a `ConsoleActor`,
        // which reports itself as staff.
        if (caller.Player is IServerPlayer player)
        {
            var actor = new PlayerActor(player, Api);
            return actor.IsStaff ? actor : null;      // null tells the caller there is no staff seat here
        }

        // The console has no account, but it may supervise.
        return new ConsoleActor();
    }

    /// <summary>
    /// Players are answered in their own language code, and the console falls back to English.
    /// </summary>
    private static string Lang(Caller caller) => (caller.Player as IServerPlayer)?.LanguageCode ?? "en";

    private TextCommandResult Denied(Caller caller) =>
        TextCommandResult.Error(L.In(Lang(caller), "err-staff-only"));

    private TextCommandResult OnRegistry(TextCommandCallingArgs args)
    {
        // The registry is sent to a player as a `cg.registry-view` packet, so the console gets an
        // English error instead; it has no language of its own.
        if (args.Caller.Player is not IServerPlayer player)
            return TextCommandResult.Error(L.In("en", "err-ingame-only"));
        var actor = StaffActor(args.Caller);
        if (actor == null) return Denied(args.Caller);
        server.Send(player, "cg.registry-view", server.Views.Registry(actor));
        return TextCommandResult.Success();
    }

    private TextCommandResult OnList(TextCommandCallingArgs args)
    {
        var actor = StaffActor(args.Caller);
        if (actor == null) return Denied(args.Caller);
        // With no word given, the filter is "ouverts", which matches no named case and so keeps
        // every row not on the closed tab; "LITIGES" lowercases to "litiges" and keeps disputed
        // rows.
        var filter = ((string)args[0] ?? "ouverts").ToLowerInvariant();
        var lang = Lang(args.Caller);
        // Three readings, as the operator reaches for them: what is live, what is in dispute, everything.
        var lines = new List<string>();
        foreach (var row in server.Views.Registry(actor).Rows)
        {
            var keep = filter switch
            {
                "tous" or "all" => true,
                "litiges" or "disputes" => row.Dispute,
                "clos" or "closed" => row.Tab == "closed",
                _ => row.Tab != "closed",
            };
            if (!keep) continue;
            lines.Add(L.In(lang, "cmd-list-line", row.Ref, row.Title, row.IssuerName, row.Status, row.Free, row.Lots));
        }
        if (lines.Count == 0) return TextCommandResult.Success(L.In(lang, "cmd-list-empty"));
        // At most the first 40 matching rows are joined into the reply.
        return TextCommandResult.Success(string.Join("\n", lines.Take(40)));
    }

    private TextCommandResult OnShow(TextCommandCallingArgs args)
    {
        var actor = StaffActor(args.Caller);
        if (actor == null) return Denied(args.Caller);
        // The parser declared this slot as an int, so the cast unboxes the contract number; an
        // unknown number yields null and the unknown error.
        var c = server.Service.Get((int)args[0]!);
        var lang = Lang(args.Caller);
        if (c == null) return TextCommandResult.Error(L.In(lang, "err-unknown"));
        // Rendered with the "staff" role; the final 0 is passed through as given.
        var view = server.Views.Contract(c, actor, "staff", 0);
        var lines = new List<string>
        {
            L.In(lang, "cmd-show-head", view.Ref, view.Title, view.KindText, view.IssuerLine),
            L.In(lang, "cmd-show-terms", view.BoardName, view.DeadlineText, view.RewardText == "" ? "-" : view.RewardText,
                 view.Free, view.Lots),
        };
        foreach (var e in view.Engagements)
            lines.Add(L.In(lang, "cmd-show-engagement", e.No, e.TakerName, e.StateText, e.TakenText));
        // Only the last 12 journal lines follow the engagements, keeping the console reply short.
        lines.AddRange(view.Journal.TakeLast(12));
        return TextCommandResult.Success(string.Join("\n", lines));
    }

    private TextCommandResult OnTreasury(TextCommandCallingArgs args)
    {
        if (StaffActor(args.Caller) == null) return Denied(args.Caller);
        var lang = Lang(args.Caller);
        var lines = new List<string>();
        // Treasuries are listed alphabetically; the last column sums the `Size` of each pending
        // entry.
        foreach (var t in server.Service.Reg.Treasuries.Values.OrderBy(t => t.Name))
            lines.Add(L.In(lang, "cmd-treasury-line", t.Name, t.X, t.Y, t.Z,
                TreasuryBook.What(t.Value, t.Items, lang), t.Pending.Sum(d => d.Size)));

        if (lines.Count == 0) return TextCommandResult.Success(L.In(lang, "cmd-treasury-none"));
        return TextCommandResult.Success(string.Join("\n", lines));
    }

    /// <summary>
    /// Shared adapter for the mutating subcommands: the first int is always the contract id, the
    /// second is an engagement place or a day count, or 0 when absent.
    /// </summary>
    private TextCommandResult Run(TextCommandCallingArgs args, Func<IActor, int, int, Outcome> action)
    {
        var actor = StaffActor(args.Caller);
        if (actor == null) return Denied(args.Caller);
        var cid = (int)args[0]!;
        // Parsed argument slots exist only for those actually supplied — the second is optional.
        var no = args.Parsers.Count > 1 && args[1] is int n ? n : 0;
        var o = action(actor, cid, no);
        var lang = Lang(args.Caller);
        var text = L.In(lang, o.Key, o.Args);
        return o.Ok ? TextCommandResult.Success(text) : TextCommandResult.Error(text);
    }
}

/// The console: it carries the operator's word, so it acts as staff. It has no purse to speak of.
public class ConsoleActor : IActor
{
    public string Uid => "console";
    public string Name => "Console";
    public string Account => "Console";
    public string Lang => "en";
    public bool IsStaff => true;
    public Vec3d Eye => null;
    public bool CoinsEnabled => Money.Enabled;
    public int Balance => 0;
    public int Count(Func<ItemStack, bool> match) => 0;
    /// <summary>
    /// Taking succeeds only for a quantity of zero or less, so any action that must collect items
    /// from the console actor fails.
    /// </summary>
    public bool Take(Func<ItemStack, bool> match, int qty, List<ItemStack> taken) => qty <= 0;
    public void Give(ItemStack stack) { /* the operator has no pocket to return a covenant to */ }
    public void SwapPaper(int contractId, int no, ItemStack replacement) { }
    /// <summary>
    /// Debit likewise succeeds only for zero or negative amounts; with `Balance` at 0, the console
    /// can't pay for anything.
    /// </summary>
    public bool Debit(int coins, PurseNote note = null) => coins <= 0;
    public void Credit(int coins, PurseNote note = null) { }
    /// <summary>
    /// Chat and toast messages aimed at the console are dropped, so its only feedback is the
    /// command result text.
    /// </summary>
    public void Chat(string key, params object[] args) { }
    public void Toast(string kind, string key, params object[] args) { }
}
