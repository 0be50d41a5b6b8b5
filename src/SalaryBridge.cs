using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace ContratsGages;

/// <summary>
/// A line for the coin mod's ledger: a kind, a lang key in this mod's domain, and its arguments.
/// </summary>
public class PurseNote
{
    public string Kind = "contract";
    public string Key = "";
    public string[] Args = System.Array.Empty<string>();

    public static PurseNote Of(string kind, string key, params string[] args) => new()
    {
        Kind = kind,
        Key = "contratsgages:" + key,
        Args = args,
    };
}

/// <summary>
/// Events exchanged with the salarycoin mod; each answer comes back in the tree the event was pushed with.
/// </summary>
public static class SalaryBridge
{
    /// <summary>True when salarycoin is enabled and answers the ping.</summary>
    public static bool Available(ICoreAPI api)
    {
        if (!Purse.HasSalaryCoin(api)) return false;
        var reply = new TreeAttribute();
        api.Event.PushEvent("salarycoin:ping", reply);
        // A missing "ok" means nobody answered, so an absent listener reads as unavailable.
        return reply.GetBool("ok", false);
    }

    /// <summary>The player's balance as the coin mod reports it.</summary>
    public static int Balance(ICoreAPI api, string uid)
    {
        var reply = new TreeAttribute();
        reply.SetString("uid", uid);
        api.Event.PushEvent("salarycoin:balance", reply);
        // A missing answer reads as 0, the same as an empty purse.
        return reply.GetInt("balance", 0);
    }

    /// <summary>True when the coin mod confirmed the debit.</summary>
    public static bool Debit(ICoreAPI api, string uid, int amount, PurseNote note) => Move(api, "salarycoin:debit", uid, amount, note);

    /// <summary>True when the coin mod confirmed the credit.</summary>
    public static bool Credit(ICoreAPI api, string uid, int amount, PurseNote note) => Move(api, "salarycoin:credit", uid, amount, note);

    private static bool Move(ICoreAPI api, string eventName, string uid, int amount, PurseNote note)
    {
        // A movement without a note is still recorded, as "purse-other".
        note ??= PurseNote.Of("contract", "purse-other");
        var reply = new TreeAttribute();
        reply.SetString("uid", uid);
        reply.SetInt("amount", amount);
        reply.SetString("kind", note.Kind);
        reply.SetString("key", note.Key);
        reply["args"] = new StringArrayAttribute(note.Args);
        api.Event.PushEvent(eventName, reply);
        // False both when the debit or credit is refused and when nobody handled the event.
        return reply.GetBool("ok", false);
    }
}
