/*
 * Holds the data that is saved for the contract system. A Contract keeps its lots as Engagement
 * records along with its wants, reward and journal, and works out its free, engaged, settled and
 * escrowed lot counts from engagement states on every read. Migrate moves an old single item into
 * the Wants list. The remaining classes cover pending payments, settled history, treasuries and
 * their log, and Registry gathers them, keyed by contract id or by string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ContratsGages
{
    public class Contract
    {
        public int Id;
        public ContractKind Kind;
        public bool Crown;
        public bool Anonymous;

        public string Title = "";
        public string Text = "";

        public string IssuerUid = "";
        public string IssuerName = "";
        public string IssuerQuality = "";
        public string IssuerLang = "fr";

        public double CreatedHours;
        public double DeadlineHours;
        /// <summary>
        /// The deadline is kept both in game hours and as a UTC long, in separate fields.
        /// </summary>
        public long DeadlineUtc;
        public string NoticeTerm = "";
        public bool Due;
        public int Extensions;

        public ContractState State;
        public bool Expired;
        public double ClosedHours;
        public long ClosedUtc;
        public bool TakenDown;

        public string BoardId = "";
        public string BoardName = "";
        public int BoardX, BoardY, BoardZ;
        public int MessageId;
        public string Theme = "";

        public int Holder;

        public List<Want> Wants = new List<Want>();
        public int Quantity = 1;

        /// <summary>Legacy single item; migrated into <see cref="Wants"/> by <see cref="Migrate"/>.</summary>
        public StackData Item;
        public bool AnyVariant;

        public string CreatureKey = "";
        public string CreatureName = "";

        public int Radius = 8;
        public string PlaceName = "";
        public double TargetX, TargetY, TargetZ;

        public Remise Remise;
        public int Lots = 1;
        public int CoinsPerLot;
        public List<StackData> RewardPerLot = new List<StackData>();

        public string DiscordMessageId = "";

        public string DiscordThreadId = "";

        public string TreasuryId = "";

        public List<Engagement> Engagements = new List<Engagement>();
        public int RefundedLots;
        public bool IssuerFunded;
        public bool DiscordReminded;

        public List<JournalEntry> Journal = new List<JournalEntry>();

        /// <summary>
        /// Each count scans Engagements on every read. With 5 lots, 1 settled, 1 refunded and 2
        /// active, FreeLots is 5 - 1 - 1 - 2 = 1 and EscrowedLots is 3. Math.Max keeps both at zero
        /// or above if the counts exceed Lots.
        /// </summary>
        public int EngagedLots => Engagements.Count(e => e.State.IsActive());
        public int SettledLots => Engagements.Count(e => e.State == EngagementState.Regle);
        public int FreeLots => Math.Max(0, Lots - SettledLots - RefundedLots - EngagedLots);
        public int EscrowedLots => Math.Max(0, Lots - SettledLots - RefundedLots);

        /// <summary>
        /// Padded to four digits, so id 7 gives "0007". An id of 10000 or more simply takes more
        /// digits.
        /// </summary>
        public string Reference => Id.ToString("0000");

        public bool IsOpen => State == ContractState.Ouvert;

        /// <summary>
        /// Gives the first engagement with that number, or null when there is none. If numbers
        /// repeat, later matches are never found.
        /// </summary>
        public Engagement Engagement(int no) => Engagements.FirstOrDefault(e => e.No == no);

        /// <summary>Brings a contract saved by an earlier version up to date.</summary>
        public void Migrate()
        {
            // Only a Commande with no wants yet and a legacy Item migrates. Quantity moves into
            // the new want, raised to at least 1 (0 becomes 1), and is reset to 1. Item becomes
            // null, so a second call changes nothing.
            if (Kind == ContractKind.Commande && Wants.Count == 0 && Item != null)
            {
                Wants.Add(new Want { Item = Item, AnyVariant = AnyVariant, Quantity = Math.Max(1, Quantity) });
                Item = null;
                AnyVariant = false;
                Quantity = 1;
            }
        }
    }

    /// <summary>One kind of item a prime asks for.</summary>
    public class Want
    {
        public StackData Item;
        public bool AnyVariant;
        /// <summary>
        /// Starts at 1, the same default as Contract.Quantity.
        /// </summary>
        public int Quantity = 1;
    }

    public class Engagement
    {
        public string TakerUid = "";
        public string TakerName = "";

        public int No;
        public double TakenHours;
        public EngagementState State;
        public int Progress;

        public double FulfilledHours;
        public double SettledHours;

        public string Review = "";

        public string DisputeNote = "";
        public string DisputeBy = "";
    }

    public class JournalEntry
    {
        public double Hours;
        public string Key = "";
        public string[] Args = Array.Empty<string>();
    }

    /// <summary>A payment a player could not receive yet: goods or coins waiting to be handed over.</summary>
    public class PendingDelivery
    {
        /// <summary>
        /// Coins and stacks wait side by side, with a message key, its arguments and an optional
        /// PurseNote.
        /// </summary>
        public int Coins;
        public List<StackData> Stacks = new List<StackData>();

        public string Key = "";
        public string[] Args = Array.Empty<string>();

        public PurseNote Note;
    }

    public class HistoryEntry
    {
        public int ContractId;
        public int No;
        public ContractKind Kind;
        public double SettledHours;
        public int Coins;
        public string Title = "";
        public string IssuerName = "";
        public List<StackData> Stacks = new List<StackData>();
        public string Review = "";
    }

    public class TreasuryEntry
    {
        public double Hours;
        public string Key = "";
        public int Amount;
        public int Items;
        public string Name = "";
        public string Ref = "";
        public string Place = "";
    }

    /// <summary>A coffer known to the books, together with what still waits to be paid out of it.</summary>
    public class TreasuryInfo
    {
        public int X, Y, Z, Dim;
        public int Value;
        public List<StackData> Pending = new List<StackData>();

        public string Id = "";
        public string Name = "";

        public int Items;
    }

    /// <summary>Everything that lives on the server but must survive a restart.</summary>
    public class Registry
    {
        /// <summary>
        /// Starts at 1. Contracts are keyed by their Id.
        /// </summary>
        public int NextId = 1;
        public Dictionary<int, Contract> Contracts = new Dictionary<int, Contract>();

        /// <summary>
        /// Pending, Drafts, History and LivretSince are all keyed by string, each holding its own
        /// list or value for that key.
        /// </summary>
        public Dictionary<string, List<PendingDelivery>> Pending = new Dictionary<string, List<PendingDelivery>>();

        public Dictionary<string, List<StackData>> Drafts = new Dictionary<string, List<StackData>>();

        public double GazetteHours;
        public string GazetteDay = "";
        public Dictionary<string, List<HistoryEntry>> History = new Dictionary<string, List<HistoryEntry>>();
        public Dictionary<string, double> LivretSince = new Dictionary<string, double>();
        /// <summary>
        /// Treasuries are keyed by string, and TreasuryLog is one flat list for all of them.
        /// </summary>
        public Dictionary<string, TreasuryInfo> Treasuries = new Dictionary<string, TreasuryInfo>();
        public List<TreasuryEntry> TreasuryLog = new List<TreasuryEntry>();
    }
}
