/*
 * Holds the shared pieces of the contract system. Extension methods turn the enums into lowercase
 * wire keys and pick default holders. Papers is the one place where contract, stub and
 * payment-note stacks are built and read: identity goes into plain stack attributes, and a payment
 * note also gets a full JSON snapshot of its lot. The remaining classes are plain data carried
 * between server and client. The protobuf envelopes CgRequest and CgResponse carry them as JSON
 * text, holding what a window needs to draw a contract, a ledger, a livret, a registry or a draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace ContratsGages
{
    // ------------------------------------------------------------------
    //  Enumerations, with the wire keys kept apart from the code names
    // ------------------------------------------------------------------

    public static class EnumKeys
    {
        /// <summary>
        /// A key is the enum member's name in lowercase, so ContractKind.Expedition becomes
        /// "expedition". Renaming a member therefore changes its key.
        /// </summary>
        public static string Key(this ContractKind k) => k.ToString().ToLowerInvariant();
        public static string Key(this EngagementState s) => s.ToString().ToLowerInvariant();
        public static string Key(this Remise r) => r.ToString().ToLowerInvariant();
        public static string Key(this Holder h) => h.ToString().ToLowerInvariant();

        /// <summary>Whether an engagement is still under way.</summary>
        public static bool IsActive(this EngagementState s)
            => s == EngagementState.EnCours || s == EngagementState.Rempli || s == EngagementState.Litige;

        /// <summary>The holder a contract gets by default, depending on what the contract is.</summary>
        public static Holder DefaultHolder(this ContractKind kind, bool crown)
        {
            // A crown contract gets Nails whatever its kind. Otherwise Prime, Expedition and
            // Ouvrage each have their own holder, and every other kind, Commande included, falls
            // through to Nail.
            if (crown) return Holder.Nails;
            switch (kind)
            {
                case ContractKind.Prime: return Holder.Arrow;
                case ContractKind.Expedition: return Holder.Stick;
                case ContractKind.Ouvrage: return Holder.Chisel;
                default: return Holder.Nail;
            }
        }
    }

    // ------------------------------------------------------------------
    //  Paper helpers: stacks are built and read here, nowhere else
    // ------------------------------------------------------------------

    /// <summary>What a payment note carries in its attributes.</summary>
    public class QuittanceData
    {
        /// <summary>
        /// Filled by Papers.Quittance from a contract and one of its engagements, then stored as
        /// JSON on the note. Later changes to the contract do not reach an existing note.
        /// </summary>
        public int ContractId;
        public int No;
        public string Ref = "";
        public string Title = "";

        public ContractKind Kind;
        public bool Crown;
        public bool Anonymous;
        public string IssuerName = "";
        public string IssuerQuality = "";
        public string TakerName = "";

        /// <summary>
        /// Papers.Quittance fills Wants and Quantity but never sets Item or AnyVariant, so on notes
        /// built there these keep their defaults.
        /// </summary>
        public StackData Item;
        public int Quantity;
        public bool AnyVariant;

        public List<Want> Wants = new List<Want>();

        public string CreatureName = "";
        public string PlaceName = "";

        public int Coins;
        public List<StackData> Reward = new List<StackData>();
        public double TakenHours;
        public double SettledHours;
        public string Review = "";
    }

    public static class Papers
    {
        /// <summary>
        /// Item paths in the contratsgages domain. They are compared with Code.Path and with the
        /// result of KindOf.
        /// </summary>
        public const string Formulaire = "formulaire";
        public const string ContractCode = "contrat";
        public const string Souche = "souche";
        public const string QuittanceCode = "quittance";
        public const string Livret = "livret";

        public const string Comptes = "comptes";

        /// <summary>
        /// Attribute keys written on stacks. Changing one leaves stacks that already exist
        /// unreadable by the readers here.
        /// </summary>
        public const string AttrId = "cgContract";
        public const string AttrNo = "cgNo";
        public const string AttrTitle = "cgTitle";
        public const string AttrRef = "cgRef";
        public const string AttrQuit = "cgQuittance";
        public const string AttrOwnerUid = "cgOwnerUid";
        public const string AttrOwnerName = "cgOwnerName";

        /// <summary>The paper a stack is, or null when it is not one of ours.</summary>
        public static string KindOf(ItemStack stack)
        {
            // Null-safe through the stack and its collectible. Only the contratsgages domain
            // counts, so an item from another domain with the same path gives null.
            AssetLocation loc = stack?.Collectible?.Code;
            return loc?.Domain == "contratsgages" ? loc.Path : null;
        }

        private static ItemStack Make(IWorldAccessor world, string path)
        {
            // Gives null when the item is not registered, and every builder below hands that null
            // on to its caller.
            var item = world.GetItem(new AssetLocation("contratsgages", path));
            return item == null ? null : new ItemStack(item, 1);
        }

        /// <summary>The stub book of a contract.</summary>
        public static ItemStack SoucheFor(IWorldAccessor world, Contract c)
        {
            var stack = Make(world, Souche);
            if (stack == null) return null;
            // A stub carries the contract id, title and reference but no lot number, since it
            // stands for the whole contract.
            stack.Attributes.SetInt(AttrId, c.Id);
            stack.Attributes.SetString(AttrTitle, c.Title);
            stack.Attributes.SetString(AttrRef, c.Reference);
            return stack;
        }

        /// <summary>The paper for one lot of a contract.</summary>
        public static ItemStack ContractFor(IWorldAccessor world, Contract c, Engagement e)
        {
            var stack = Make(world, ContractCode);
            if (stack == null) return null;
            stack.Attributes.SetInt(AttrId, c.Id);
            stack.Attributes.SetInt(AttrNo, e.No);
            stack.Attributes.SetString(AttrTitle, c.Title);
            // The reference is the zero-padded id plus the lot number: contract 12, lot 3 gives
            // "0012-3". Quittance builds the same string for its note.
            stack.Attributes.SetString(AttrRef, c.Reference + "-" + e.No);
            return stack;
        }

        /// <summary>The receipt for a settled lot.</summary>
        public static ItemStack Quittance(IWorldAccessor world, Contract c, Engagement e)
        {
            var stack = Make(world, QuittanceCode);
            if (stack == null) return null;

            // Issuer name and quality are blanked for anonymous contracts. Wants are copied into
            // new Want objects and the reward into a new list, and the snapshot is serialised a
            // few lines below, so the note keeps the values of this moment.
            var data = new QuittanceData
            {
                ContractId = c.Id,
                No = e.No,
                Ref = c.Reference + "-" + e.No,
                Title = c.Title,
                Kind = c.Kind,
                Crown = c.Crown,
                Anonymous = c.Anonymous,
                IssuerName = c.Anonymous ? "" : c.IssuerName,
                IssuerQuality = c.Anonymous ? "" : c.IssuerQuality,
                TakerName = e.TakerName,
                Wants = c.Wants.Select(w => new Want { Item = w.Item, AnyVariant = w.AnyVariant, Quantity = w.Quantity }).ToList(),
                Quantity = c.Quantity,
                CreatureName = c.CreatureName,
                PlaceName = c.PlaceName,
                Coins = c.CoinsPerLot,
                Reward = new List<StackData>(c.RewardPerLot),
                TakenHours = e.TakenHours,
                SettledHours = e.SettledHours,
                Review = e.Review
            };

            // Id, lot, title and reference are also written as plain attributes next to the JSON.
            // GetHeldItemName reads the reference from them, and IsContractPaper-style checks can
            // match them without parsing the JSON.
            stack.Attributes.SetInt(AttrId, c.Id);
            stack.Attributes.SetInt(AttrNo, e.No);
            stack.Attributes.SetString(AttrTitle, c.Title);
            stack.Attributes.SetString(AttrRef, data.Ref);
            stack.Attributes.SetString(AttrQuit, JsonUtil.ToString(data));
            return stack;
        }

        public static QuittanceData ReadQuittance(ItemStack stack)
        {
            // The stack itself must not be null. A missing or empty attribute gives null, and a
            // failed parse is caught and also gives null, so callers only need one null check.
            string raw = stack.Attributes.GetString(AttrQuit, "");
            if (raw.Length == 0) return null;
            try { return JsonUtil.FromString<QuittanceData>(raw); }
            catch (Exception) { return null; }
        }

        /// <summary>Whether a stack is the hand paper carrying this exact engagement.</summary>
        public static bool IsContractPaper(ItemStack stack, int contractId, int no)
            => KindOf(stack) == ContractCode
                && stack.Attributes.GetInt(AttrId, 0) == contractId
                && stack.Attributes.GetInt(AttrNo, 0) == no;
    }

    // ------------------------------------------------------------------
    //  Messages, serialised as JSON inside a small protobuf envelope
    // ------------------------------------------------------------------

    [ProtoContract]
    public class CgRequest
    {
        /// <summary>
        /// The protobuf field numbers, not the member names, identify each value on the wire, so
        /// both sides must keep the same numbers. ContractId and No address one lot, and Json
        /// carries any further data as text.
        /// </summary>
        [ProtoMember(1)] public string Action { get; set; } = "";
        [ProtoMember(2)] public int ContractId { get; set; }
        [ProtoMember(3)] public int No { get; set; }
        [ProtoMember(4)] public string Json { get; set; } = "";
    }

    [ProtoContract]
    public class CgResponse
    {
        /// <summary>
        /// Carries its payload as JSON text under an action string, in the same way as CgRequest.
        /// </summary>
        [ProtoMember(1)] public string Action { get; set; } = "";
        [ProtoMember(2)] public string Json { get; set; } = "";
    }

    public class BoardDto
    {
        public string Id = "";
        public string Name = "";
        public double Distance;
        public bool CanPost;
        public string Problem = "";
        public int Papers, MaxPapers;
    }

    public class WaypointDto
    {
        public string Title = "";
        public double X, Y, Z;
        public string Icon = "";
    }

    public class CreatureDto
    {
        /// <summary>Wire key of the creature.</summary>
        public string Key = "";
        public string Name = "";
    }

    /// <summary>What the designer window knows before the player has filled it in.</summary>
    public class DraftContext
    {
        public bool Staff;
        public bool CoinsEnabled;

        public bool PurseMode;

        public int PurseBalance;
        public bool TreasuryMode;
        public string IssuerName = "";
        public string CrownDefaultName = "";
        public bool RequireWritingTool;
        public bool HasWritingTool;
        public bool RealClock;
        public int OpenContracts;
        public int MaxOpen;

        public double PlayerX;
        public double PlayerY;
        public double PlayerZ;

        public double SpawnX;
        public double SpawnZ;

        public double NowHours;

        /// <summary>
        /// These defaults hold until the sender fills the context in. Durations starts empty, and
        /// MaxWanted follows the CgConfig.WantedSlots constant.
        /// </summary>
        public int[] Durations = Array.Empty<int>();
        public int DefaultDays = 7;
        public int MaxLots = 10;
        public int MaxTitle = 60;
        public int MaxText = 500;
        public int MaxQuality = 40;
        public int MaxRadius = 64;
        /// <summary>
        /// Kept equal to CgConfig.WantedSlots, so the window's limit on wanted lines matches that
        /// constant unless it is overwritten.
        /// </summary>
        public int MaxWanted = CgConfig.WantedSlots;

        public string[] Themes = Array.Empty<string>();
        public List<BoardDto> Boards = new List<BoardDto>();
        public List<WaypointDto> Waypoints = new List<WaypointDto>();
        public List<CreatureDto> Creatures = new List<CreatureDto>();
        public List<TreasuryDto> Treasuries = new List<TreasuryDto>();

        public List<StackData> Escrow = new List<StackData>();

        /// <summary>
        /// Stays an empty string until it is set.
        /// </summary>
        public string InventoryId = "";
    }

    /// <summary>What the player filled in.</summary>
    public class DraftSpec
    {
        public ContractKind Kind;
        public bool Crown;
        public bool Anonymous;

        public string Title = "";
        public string Text = "";
        public string Quality = "";
        public string CrownName = "";
        public bool HasTarget;
        public double TargetX;
        public double TargetY;
        public double TargetZ;

        /// <summary>
        /// Remise is held as the enum here, and EnumKeys.Key turns it into a lowercase wire key.
        /// </summary>
        public Remise Remise;
        public int CoinsPerLot;
        /// <summary>
        /// Holder is a plain int here, as in Contract.Holder, and not the Holder enum used by
        /// DefaultHolder.
        /// </summary>
        public int Holder;

        public string CreatureKey = "";
        /// <summary>
        /// Starts at 8, the same default as Contract.Radius.
        /// </summary>
        public int Radius = 8;
        public string PlaceName = "";

        public string TreasuryId = "";

        /// <summary>The player's language; never serialised.</summary>
        [JsonIgnore]
        public string Lang = "";

        /// <summary>
        /// Quantity next to Wants starts at 1, as in Contract.
        /// </summary>
        public List<Want> Wants = new List<Want>();
        public int Quantity = 1;

        /// <summary>
        /// A fresh draft asks for one lot over seven days, the same as DraftContext.DefaultDays.
        /// </summary>
        public int Lots = 1;
        public int Days = 7;
        public string BoardId = "";
        public string Theme = "";
    }

    public class TreasuryDto
    {
        public string Id = "";
        public string Name = "";
        public string Content = "";
    }

    public class PlaceDto
    {
        public string Name = "";
        public int X, Y, Z, Dim;
        public int Amount;
    }

    public class LedgerTreasury
    {
        public string Name = "";
        public string Content = "";
        public string Pending = "";
    }

    public class LedgerLine
    {
        public string Date = "";
        public string Text = "";
    }

    public class LedgerView
    {
        public List<LedgerTreasury> Treasuries = new List<LedgerTreasury>();
        public List<LedgerLine> Lines = new List<LedgerLine>();
    }

    public class WantView
    {
        /// <summary>
        /// Item, Quantity and AnyVariant mirror a Want. Name and Pattern are display text that
        /// travels with it.
        /// </summary>
        public StackData Item;
        public int Quantity;
        public bool AnyVariant;

        public string Name = "";
        public string Pattern = "";
    }

    public class EngagementView
    {
        public int No;
        public EngagementState State;
        /// <summary>
        /// Progress and Target are raw counts, and ProgressText is their ready-made display.
        /// </summary>
        public int Progress;
        public int Target;

        public string TakerName = "";
        public bool Online;
        public string TakenText = "";
        public string StateText = "";
        public string ProgressText = "";

        public bool CanOffer;
        public bool CanStaffSettle;
        public string OfferProblem = "";

        public string Review = "";
        public string DisputeNote = "";
    }

    public class ContractView
    {
        public int Id;
        public ContractKind Kind;
        public bool Crown;
        public bool Anonymous;
        public bool DeadlinePassed;
        public bool OnBoard;

        public string Ref = "";
        public string Header = "";
        public string KindText = "";
        public string Title = "";
        public string Text = "";
        public string IssuerLine = "";
        public string CreatedText = "";
        public string DeadlineText = "";
        public string BoardName = "";

        public Remise Remise;
        public string RemiseText = "";
        /// <summary>
        /// Wants are sent as WantView rather than Want, so each line carries its display name and
        /// pattern as well.
        /// </summary>
        public List<WantView> Wants = new List<WantView>();
        public int Quantity;
        public bool HasPlace;
        public int Radius;
        public double TargetX, TargetY, TargetZ;
        public string CreatureName = "";
        public string PlaceName = "";
        public List<StackData> Reward = new List<StackData>();
        public int Coins;
        public string RewardText = "";

        /// <summary>
        /// The four lot counters are sent as plain ints instead of the derived properties that
        /// Contract has.
        /// </summary>
        public int Lots, Free, Engaged, Settled;
        public double SpawnX, SpawnZ;
        public string Stamp = "";
        public string StampColor = "";

        /// <summary>
        /// Starts as the string "public" until the sender sets another role.
        /// </summary>
        public string Role = "public";
        /// <summary>
        /// Left null unless the sender fills it in.
        /// </summary>
        public EngagementView Mine;
        public List<EngagementView> Engagements = new List<EngagementView>();

        public bool CanTake;
        public bool CanDeliver;
        public bool CanAbandon;
        public bool CanDispute;
        public bool CanExtend;
        public string TakeProblem = "";
        public string DeliverLabel = "";
        public string DeliverProblem = "";

        public bool CanCancelFree;
        public bool CanRepost;
        public string ExtendProblem = "";
        public string RepostProblem = "";
        public bool Staff;

        public List<string> Journal = new List<string>();
    }

    public class OfferView
    {
        public int ContractId;
        public int No;
        public string Ref = "";
        public string IssuerName = "";
        public string Title = "";
        /// <summary>
        /// Give and reward sides each carry both their stacks and a ready-made text.
        /// </summary>
        public List<StackData> GiveItems = new List<StackData>();
        public string GiveText = "";
        public List<StackData> Reward = new List<StackData>();
        public int Coins;
        public string RewardText = "";
        public string Review = "";
        public int Seconds;
    }

    public class LivretEntry
    {
        public ContractKind Kind;
        public string DateText = "";
        public string Ref = "";
        public string Title = "";
        public string IssuerName = "";
        public string RewardText = "";
        public string Review = "";
    }

    public class LivretView
    {
        public bool Mine;
        public string OwnerName = "";
        public string SinceText = "";
        public int Total;
        /// <summary>
        /// Allocated with four counters; an index outside 0 to 3 throws.
        /// </summary>
        public int[] ByKind = new int[4];
        public int Coins;
        public List<LivretEntry> Entries = new List<LivretEntry>();
    }

    public class RegistryRow
    {
        public int Id;
        public string Ref = "";
        public string Title = "";
        public ContractKind Kind;
        public string IssuerName = "";
        public string BoardName = "";
        public string Status = "";
        public string DeadlineText = "";
        public int Lots, Free, Engaged, Settled;
        public bool Dispute;

        /// <summary>
        /// A free-form string; the row goes wherever the receiver's matching tab is.
        /// </summary>
        public string Tab = "";
    }

    public class RegistryView
    {
        public List<RegistryRow> Rows = new List<RegistryRow>();
    }

    public class ToastView
    {
        /// <summary>
        /// Starts as "info" when the sender does not set it.
        /// </summary>
        public string Kind = "info";
        public string Text = "";
    }

    public class RefreshView
    {
        /// <summary>
        /// Only the contract id travels, with no view data.
        /// </summary>
        public int ContractId;
    }

    public class SealedView
    {
        public int ContractId;
        public string Text = "";
    }

    public class StaffAction
    {
        public string Action = "";
    }
}
