/*
 * Runs the server-side life of a contract. Post checks a draft, takes the issuer's coins and
 * registers the contract once its board message exists. Players then take lots as engagements,
 * which kills or reaching a place mark fulfilled. Each lot is settled at the board or by a
 * hand-over offer, or it is abandoned, disputed, refunded, expired or cancelled. All state sits in
 * the shared Registry Reg. Mutating paths set Dirty, often through Journal, and most call Changed.
 * Pay hands coins and stacks to online actors and queues them for offline ones until
 * DeliverPending runs. Tick, CheckExpeditions, CheckNotices and Purge take no actor and scan the
 * whole registry, so the host must call them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace ContratsGages
{
    /// <summary>
    /// Logique métier des contrats : pose sur un tableau d'affichage, prise d'un lot,
    /// livraison, règlement en main propre ou au tableau, litiges, échéances et remboursements.
    /// </summary>
    public class ContractService
    {
        /// <summary>
        /// Server API used for the calendar, elapsed milliseconds, sounds and for resolving stored
        /// stacks against the world.
        /// </summary>
        private readonly ICoreServerAPI sapi;
        private readonly CgConfig cfg;
        /// <summary>
        /// Board adapter used to post, update, remove and check the messages that show contracts,
        /// and to play the Discord hook.
        /// </summary>
        private readonly NoticeBoards boards;

        public ContractService(ICoreServerAPI sapi, CgConfig cfg, NoticeBoards boards)
        {
            this.sapi = sapi;
            this.cfg = cfg;
            this.boards = boards;
        }

        /// <summary>
        /// Shared registry of contracts, taker histories, pending deliveries, treasuries and the id
        /// counter; every method below reads and writes it in place.
        /// </summary>
        public Registry Reg = new Registry();
        /// <summary>
        /// Raised whenever persisted state changes; nothing in this class clears it, so resetting
        /// it after a save is left to the caller.
        /// </summary>
        public bool Dirty;
        /// <summary>
        /// Receives the contract id from Changed after an action that the host may want to refresh.
        /// </summary>
        public Action<int> OnChanged;
        public Action<string, object[]> NotifyStaff;  // avertir l'encadrement d'une dispute
        /// <summary>
        /// The default returns null for every uid, so until the host replaces it every actor counts
        /// as offline and Pay queues everything in Reg.Pending.
        /// </summary>
        public Func<string, IActor> FindOnline = _ => null;  // uid -> acteur joignable
        public Action<Contract, JournalEntry> OnJournal;     // une entrée de journal de plus
        public Action<Contract, Engagement> OnTally;         // progrès de traque

        // Couronne : un remboursement passe par la caisse choisie si elle le prend.
        public TreasuryDelivery DeliverToTreasury;
        /// <summary>
        /// Only used in Post, to log a crown contract funded from a treasury.
        /// </summary>
        public TreasuryBook Treasury;
        public CgConfig Config => cfg;
        private IWorldAccessor World => sapi.World;
        /// <summary>
        /// Game-calendar hours; CreatedHours, TakenHours, SettledHours, FulfilledHours and journal
        /// entries all use this scale.
        /// </summary>
        private double Now => sapi.World.Calendar.TotalHours;
        private IGameCalendar Cal => sapi.World.Calendar;
        public bool Passed(Contract c) => Term.Passed(c, Cal);

        public Contract Get(int id) => Reg.Contracts.TryGetValue(id, out var c) ? c : null;

        /// <summary>
        /// A contract past its term no longer counts against the issuer's cap, even while it sits
        /// in its grace period and is still open.
        /// </summary>
        public int OpenCount(string uid)
            => Reg.Contracts.Values.Count(c => c.IsOpen && c.IssuerUid == uid && !Passed(c));

        /// <summary>
        /// Counts active engagements of this uid across every contract; TakeProblem compares it
        /// with MaxActiveEngagementsPerWorker.
        /// </summary>
        public int ActiveCount(string uid)
            => Reg.Contracts.Values.Sum(c => c.Engagements.Count(e => e.TakerUid == uid && e.State.IsActive()));

        /// <summary>
        /// Any staff actor counts as the issuer of a crown contract, so staff can offer, cancel
        /// free lots, extend or repost on the crown's behalf.
        /// </summary>
        public bool IsIssuer(IActor actor, Contract c) => c.IssuerUid == actor.Uid || (c.Crown && actor.IsStaff);

        /// <summary>La position du tableau où le contrat est affiché.</summary>
        public static BlockPos BoardPos(Contract c) => new BlockPos(c.BoardX, c.BoardY, c.BoardZ);

        /// <summary>L'acteur est-il à portée du tableau où le contrat est affiché ?</summary>
        public bool NearBoard(IActor actor, Contract c)
        {
            // An actor without an Eye position is never near a board.
            return actor.Eye != null && NoticeBoards.Distance(actor.Eye, BoardPos(c)) <= cfg.BoardReach;
        }

        /// <summary>
        /// The want's code and variant flag are captured once, so the returned predicate can be
        /// reused across inventory scans; a want with no Item matches against an empty code.
        /// </summary>
        public static Func<ItemStack, bool> Matcher(Want w)
        {
            string code = w.Item?.Code ?? "";
            bool any = w.AnyVariant;
            return s => StackUtil.Matches(s, code, any);
        }

        /// <summary>Ce qu'il manque au porteur pour apporter les ouvrages. Vide = quitte.</summary>
        public List<string> MissingWants(IActor taker, Contract c, string lang)
        {
            // Builds one localized line per want that falls short; for instance a want of 5 where
            // the taker holds 3 adds a line carrying 3, 5 and the item name, and an empty list
            // means every line is covered.
            var missing = new List<string>();
            foreach (var w in c.Wants)
            {
                int have = taker.Count(Matcher(w));
                if (have < w.Quantity)
                    missing.Add(L.In(lang, "err-missing-line", have, w.Quantity, w.Item == null ? "?" : StackUtil.Name(w.Item, World, lang)));
            }
            return missing;
        }

        /// <summary>Prélève les ouvrages ligne par ligne, en rendant ce qui a été pris si une ligne manque.</summary>
        private static bool TakeWants(IActor taker, Contract c, List<ItemStack> goods)
        {
            // All-or-nothing removal: goods collects what each line took, and the first line that
            // cannot be taken gives back everything collected so far and clears goods, so a false
            // result leaves the taker's inventory as it was.
            foreach (var w in c.Wants)
            {
                // The goods list doubles as the record of what has already left the inventory,
                // which the rollback below relies on.
                if (taker.Take(Matcher(w), w.Quantity, goods)) continue;
                foreach (var s in goods) taker.Give(s);
                goods.Clear();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the missing list in the taker's own language so the failure names exactly what
        /// is short at this moment.
        /// </summary>
        private Outcome MissingOutcome(IActor taker, Contract c)
            => Outcome.Fail("err-missing-wants", string.Join(", ", MissingWants(taker, c, taker.Lang)));

        // ------------------------------------------------------------------ posting

        /// <summary>
        /// Lit les objets demandés d'une commande : les regroupe par sorte, en borne le nombre
        /// et refuse deux lignes qui se recouvrent.
        /// </summary>
        private string ReadWants(DraftSpec spec, Contract c, out object[] args)
        {
            // Empty args by default so callers can pass them straight to Outcome.Fail for faults
            // that carry no arguments.
            args = Array.Empty<object>();
            var list = new List<Want>();
            foreach (var asked in spec.Wants ?? new List<Want>())
            {
                // Every asked item must resolve in the world; a single unknown item aborts the
                // whole command.
                var item = asked.Item?.Resolve(World);
                if (item == null) return "err-item-missing";
                if (StackUtil.IsOwnPaper(item)) return "err-item-paper";

                // The stored item is reduced to one unit of its kind with no attributes, so two
                // asked stacks of the same code compare equal and the count lives only in
                // Quantity.
                var data = StackData.From(item).WithSize(1);
                data.Attributes = "";   // la sorte seule, sans attributs
                // Each asked line is clamped to 1..9999 before merging.
                int qty = Math.Clamp(asked.Quantity, 1, 9999);
                // Lines with the same code and the same AnyVariant flag merge; asking 5 and then 7
                // of one code gives a single line of 12, capped at 9999. Same code with different
                // flags stays as two lines, and the overlap check below refuses that pair.
                var same = list.FirstOrDefault(w => w.Item.Code == data.Code && w.AnyVariant == asked.AnyVariant);
                if (same != null) same.Quantity = Math.Min(9999, same.Quantity + qty);
                else list.Add(new Want { Item = data, AnyVariant = asked.AnyVariant, Quantity = qty });
            }
            // Reached when the spec had no wants at all.
            if (list.Count == 0) return "err-item-missing";

            // The configured limit is forced into 1..WantedSlots, so a bad config value can
            // neither forbid every line nor exceed the slots.
            int max = Math.Clamp(cfg.MaxWantedItems, 1, CgConfig.WantedSlots);
            if (list.Count > max) { args = new object[] { max }; return "err-wants-too-many"; }
            // Pairwise check over at most max lines; the first overlapping pair found is named in
            // the issuer's language, which Post set on spec.
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                    if (Overlap(list[i], list[j]))
                    {
                        args = new object[] { StackUtil.Name(list[i].Item, World, spec.Lang), StackUtil.Name(list[j].Item, World, spec.Lang) };
                        return "err-wants-overlap";
                    }
            // The contract only receives its wants once every check has passed.
            c.Wants = list;
            return null;
        }

        /// <summary>
        /// Two wants overlap when either one's matcher accepts the other's item, for instance an
        /// AnyVariant line that accepts the other line's item; if either item fails to resolve the
        /// pair is not treated as overlapping.
        /// </summary>
        private bool Overlap(Want a, Want b)
        {
            var sa = a.Item?.Resolve(World);
            var sb = b.Item?.Resolve(World);
            return sa != null && sb != null && (Matcher(a)(sb) || Matcher(b)(sa));
        }

        /// <summary>
        /// Poser un contrat. L'encadrement peut poser au nom de la couronne. Les vérifications
        /// précèdent le prélèvement ; un affichage raté rend la mise.
        /// </summary>
        public Outcome Post(IActor issuer, DraftSpec spec, List<ItemStack> escrow, BoardInfo board, string boardProblem, out Contract contract)
        {
            contract = null;
            // The crown flag from the client is honoured only for staff; anyone else posts in
            // their own name.
            bool crown = spec.Crown && issuer.IsStaff;
            // A normal contract always debits the issuer. A crown contract debits the staff issuer
            // only when CrownTreasury is on; with it off, no coins are taken from anyone.
            bool issuerPays = !crown || cfg.CrownTreasury;
            // A treasury is looked up only for a crown contract with CrownTreasury on; a missing
            // or unknown id yields null, which blocks posting further down only if coins or items
            // are at stake.
            var treasury = crown && cfg.CrownTreasury && Reg.Treasuries.TryGetValue(spec.TreasuryId ?? "", out var t) ? t : null;

            string title = (spec.Title ?? "").Trim();
            // Carriage returns are stripped and the text trimmed before the length limits are
            // checked.
            string text = (spec.Text ?? "").Replace("\r", "").Trim();
            string quality = (spec.Quality ?? "").Trim();
            if (title.Length == 0) return Outcome.Fail("err-title-missing");
            if (title.Length > cfg.MaxTitleLength || text.Length > cfg.MaxTextLength || quality.Length > cfg.MaxQualityLength)
                return Outcome.Fail("err-text-long");
            // Crown contracts are exempt from the per-issuer open-contract cap.
            if (!crown && OpenCount(issuer.Uid) >= cfg.MaxOpenContractsPerIssuer)
                return Outcome.Fail("err-too-many-open", cfg.MaxOpenContractsPerIssuer);

            // The contract is built in memory only; it enters Reg.Contracts only after its board
            // message exists.
            var c = new Contract
            {
                Kind = spec.Kind, Crown = crown,
                Anonymous = spec.Anonymous && !crown,       // une couronne ne se masque pas
                Title = title, Text = text,
                IssuerUid = issuer.Uid,
                IssuerName = crown ? CrownName(spec, treasury) : issuer.Name,
                IssuerQuality = crown ? "" : quality,
                IssuerLang = issuer.Lang,                   // la fiche suit qui l'a posée
                Remise = spec.Kind == ContractKind.Ouvrage ? Remise.EnMainPropre : spec.Remise,
                Holder = Math.Clamp(spec.Holder, 0, 8),
                Theme = spec.Theme ?? "",
            };

            switch (spec.Kind)
            {
                case ContractKind.Commande:
                    // Mutates the caller's spec so that ReadWants names overlapping lines in the
                    // issuer's language.
                    spec.Lang = issuer.Lang;
                    string wantFault = ReadWants(spec, c, out var wantArgs);
                    if (wantFault != null) return Outcome.Fail(wantFault, wantArgs);
                    // A command is a single delivery; the counts live on each want line.
                    c.Quantity = 1;
                    break;

                case ContractKind.Prime:
                    var cr = Creatures.Find(sapi, spec.CreatureKey, issuer.Lang);
                    if (cr == null) return Outcome.Fail("err-creature-missing");
                    c.CreatureKey = cr.Key; c.CreatureName = cr.Name;
                    // A bounty asks for 1 to 99 kills of the found creature.
                    c.Quantity = Math.Clamp(spec.Quantity, 1, 99);
                    break;

                case ContractKind.Expedition:
                    // An expedition must have a target; the radius is kept in 2..MaxRadius and the
                    // place name falls back to a localized default and is cut to 40 characters.
                    if (!spec.HasTarget) return Outcome.Fail("err-place-missing");
                    c.TargetX = spec.TargetX; c.TargetY = spec.TargetY; c.TargetZ = spec.TargetZ;
                    c.Radius = Math.Clamp(spec.Radius, 2, cfg.MaxRadius);
                    c.PlaceName = (spec.PlaceName ?? "").Trim();
                    if (c.PlaceName.Length == 0) c.PlaceName = L.In(issuer.Lang, "ui-place-default");
                    if (c.PlaceName.Length > 40) c.PlaceName = c.PlaceName[..40];
                    c.Quantity = 1;
                    break;

                default:
                    c.Quantity = 1;
                    break;
            }

            // The lot count is clamped to 1..MaxLots; coins and escrow are both divided or
            // multiplied by it.
            c.Lots = Math.Clamp(spec.Lots, 1, cfg.MaxLots);
            // Une durée hors des choix offerts retombe sur le défaut. Sans cela, un client
            // modifié pourrait ouvrir un contrat qui ne s'éteint jamais.
            int days = cfg.DurationChoices.Contains(spec.Days) ? spec.Days : cfg.DefaultDays;

            // Negative coin offers become 0.
            c.CoinsPerLot = Math.Max(0, spec.CoinsPerLot);
            // The product is taken in long and capped at int.MaxValue, so 2,000,000,000 coins for
            // 2 lots gives int.MaxValue instead of wrapping negative.
            int totalCoins = (int)Math.Min((long)c.CoinsPerLot * c.Lots, int.MaxValue);

            // Couronne sans caisse choisie : ni pièces ni marchandise en jeu.
            if (crown && cfg.CrownTreasury && treasury == null && (totalCoins > 0 || escrow.Count > 0))
                return Outcome.Fail("err-no-treasury");

            // The coins-enabled check applies to any coin offer, including a crown contract whose
            // issuer will not be debited; only the balance check depends on issuerPays.
            if (c.CoinsPerLot > 0)
            {
                if (!issuer.CoinsEnabled) return Outcome.Fail("err-coins-disabled");
                if (issuerPays && issuer.Balance < totalCoins) return Outcome.Fail("err-purse-low", Money.Format(totalCoins, issuer.Lang), Money.Format(issuer.Balance, issuer.Lang));
            }

            // Escrow may not contain the mod's own papers.
            if (escrow.Any(StackUtil.IsOwnPaper)) return Outcome.Fail("err-escrow-paper");

            // The escrow must divide evenly into Lots equal parts; a failure reports the lot count
            // and the stack returned as the remainder, or "?" when none is returned.
            if (!StackUtil.TrySplitPerLot(World, escrow, c.Lots, out var parts, out var remainder))
                return Outcome.Fail("err-escrow-split", c.Lots, remainder == null ? "?" : StackUtil.Name(remainder, issuer.Lang));
            c.RewardPerLot = parts.Select(StackData.From).ToList();

            // Captured before posting so the treasury log below runs only when coins or items are
            // actually offered.
            bool hasReward = totalCoins > 0 || c.RewardPerLot.Count > 0;

            // Board checks come after every content check and before any coins move, so an invalid
            // draft never touches the purse.
            if (board == null) return Outcome.Fail("err-no-board");
            if (boardProblem != null) return Outcome.Fail(boardProblem);

            // Previews the id this contract will get for the purse note, since NextId is only
            // incremented after the debit succeeds.
            string refCode = Reg.NextId.ToString("0000");
            // The debit is the first irreversible step. The balance was checked above, but the
            // debit itself can still fail and reports the same message.
            if (issuerPays && totalCoins > 0 && !issuer.Debit(totalCoins, PurseNote.Of("contract", "purse-pledge", refCode, title)))
                return Outcome.Fail("err-purse-low", Money.Format(totalCoins, issuer.Lang), Money.Format(issuer.Balance, issuer.Lang));

            // Marks a crown contract whose coins really came from the staff issuer; RefundLots
            // zeroes refunded coins for crown contracts without this mark.
            c.IssuerFunded = crown && issuerPays;
            c.TreasuryId = treasury?.Id ?? "";
            c.Id = Reg.NextId++;
            c.CreatedHours = Now;
            // Term.Start sets the deadline from the chosen days on either the real or the game
            // clock.
            Term.Start(c, Cal, cfg.RealClock, days);
            PlaceOn(c, board);
            // Name syncing is skipped for crown contracts, which post under the treasury or crown
            // name.
            if (cfg.SyncRpNamesToNoticeBoard && !crown) boards.SetDisplayName(issuer.Uid, issuer.Account, issuer.Name);
            // Anonymous and crown contracts both hide the author on the board message.
            c.MessageId = boards.Post(c.BoardId, c.IssuerUid, issuer.Account, Sheet(c), c.Holder, c.Theme,
                c.Anonymous || c.Crown, Waypoint(c));
            // A non-positive message id means the board refused the post; the pledged coins go
            // back and the contract is dropped, although NextId has already advanced.
            if (c.MessageId <= 0)
            {
                if (issuerPays && totalCoins > 0) issuer.Credit(totalCoins, PurseNote.Of("contract", "purse-unpledge", refCode, title));
                return Outcome.Fail("err-post-failed");
            }

            // Registration happens only after the board message exists, so every registered
            // contract has been shown at least once.
            Reg.Contracts[c.Id] = c;
            Journal(c, crown ? "journal-posted-crown" : "journal-posted", issuer.Name, board.Name);
            // Logs the crown's outlay. For 3 lots at 5 coins with a per-lot stack of 2 items worth
            // 4 coins each, the value is 15 plus 2 × 4 × 3 = 39; the second figure counts the
            // sizes of stacks with no coin value, times the lot count.
            if (treasury != null && hasReward)
                Treasury?.Log("treasury-log-contract", issuer.Name, treasury.Name,
                    totalCoins + c.RewardPerLot.Sum(r => Money.CoinValue(r.Resolve(World)) * r.Size) * c.Lots,
                    c.RewardPerLot.Where(r => Money.CoinValue(r.Resolve(World)) == 0).Sum(r => r.Size) * c.Lots, c.Reference);
            Dirty = true;
            contract = c;
            BoardSound(c, "noticeboard:sounds/effect/new_message.ogg");
            // An anonymous contract sends no name to the Discord notice; a crown contract is never
            // anonymous, so its crown name is sent.
            if (cfg.DiscordOnPost) boards.NotifyDiscord(c.BoardId, c.Anonymous ? null : c.IssuerName);
            return Outcome.Success("toast-posted", c.Reference, board.Name);
        }

        /// <summary>
        /// Uses the treasury name first, then the trimmed name from the draft, then the configured
        /// default, and cuts the result to 48 characters.
        /// </summary>
        private string CrownName(DraftSpec spec, TreasuryInfo treasury)
        {
            var n = treasury?.Name ?? (spec.CrownName ?? "").Trim();
            if (n.Length == 0) n = cfg.CrownDefaultName;
            return n.Length <= 48 ? n : n[..48];
        }

        /// <summary>
        /// Also clears TakenDown, so after a repost EnsurePosted may put the notice back again on
        /// its own.
        /// </summary>
        private static void PlaceOn(Contract c, BoardInfo board)
        {
            c.BoardId = board.Id;
            c.BoardName = board.Name;
            c.BoardX = board.Pos.X; c.BoardY = board.Pos.Y; c.BoardZ = board.Pos.Z;
            c.TakenDown = false;
        }

        /// <summary>Une expédition pose un repère rouge sur le lieu à atteindre.</summary>
        public static NoticeWaypoint Waypoint(Contract c)
            => c.Kind != ContractKind.Expedition ? null : new NoticeWaypoint
            {
                X = c.TargetX,
                Z = c.TargetZ,
                Title = c.PlaceName,
                Icon = "x",
                Color = "crimson",
            };

        /// <summary>
        /// Refreshes NoticeTerm as a side effect, which Tick compares later to decide whether a
        /// real-time term needs a new notice; the sheet is always written in the issuer's language.
        /// </summary>
        private string Sheet(Contract c)
        {
            c.NoticeTerm = Term.Until(c, Cal, c.IssuerLang);
            return NoticeText.Build(c, World, c.IssuerLang);
        }

        /// <summary>
        /// MessageId 0 means nothing is shown. A closed, full or overdue contract has its message
        /// removed and the id reset instead of being rewritten.
        /// </summary>
        public void UpdateNotice(Contract c)
        {
            if (c.MessageId == 0) return;
            if (!c.IsOpen || c.FreeLots == 0 || Passed(c))
            {
                boards.Remove(c.BoardId, c.MessageId);
                c.MessageId = 0;
                return;
            }
            boards.Update(c.BoardId, c.MessageId, Sheet(c), c.Holder, c.Theme, c.Anonymous || c.Crown, Waypoint(c));
        }

        /// <summary>
        /// Puts a notice back when a contract can take takers again, for instance after an abandon
        /// or an extension. A contract that was taken down from its board, or whose board no longer
        /// exists, stays off until Repost.
        /// </summary>
        private void EnsurePosted(Contract c)
        {
            if (!c.IsOpen || c.FreeLots == 0 || Passed(c)) return;
            if (c.MessageId != 0)
            {
                UpdateNotice(c);
                return;
            }
            if (c.TakenDown || boards.Get(c.BoardId) == null) return;
            // The automatic repost passes an empty account name, unlike Post and Repost, which
            // pass the issuer's.
            c.MessageId = boards.Post(c.BoardId, c.IssuerUid, "", Sheet(c), c.Holder, c.Theme,
                c.Anonymous || c.Crown, Waypoint(c));
            if (c.MessageId > 0) Journal(c, "journal-reposted", c.BoardName);
        }

        // ------------------------------------------------------------------ take

        public string TakeProblem(IActor taker, Contract c)
        {
            // Checks run in this order and the first failure is returned, so a closed contract
            // reports closed before any distance or cap problem.
            if (!c.IsOpen) return "err-closed";
            if (Passed(c)) return "err-expired";
            if (c.IssuerUid == taker.Uid) return "err-own-contract";
            if (c.FreeLots <= 0) return "err-no-place";
            if (c.MessageId == 0) return "err-not-posted";
            if (!NearBoard(taker, c)) return "err-too-far-board";
            if (ActiveCount(taker.Uid) >= cfg.MaxActiveEngagementsPerWorker) return "err-too-many-active";
            return null;
        }

        /// <summary>Prendre un lot libre d'un contrat affiché.</summary>
        public Outcome Take(IActor taker, int cid, out Engagement engagement)
        {
            // Returns the new engagement through the out parameter so the caller can hand the
            // taker their paper.
            engagement = null;
            var c = Get(cid);
            if (c == null) return Outcome.Fail("err-unknown");
            string problem = TakeProblem(taker, c);
            if (problem != null) return Outcome.Fail(problem);

            // Engagement numbers are one above the highest existing number; with lots 1, 2 and 4
            // present the next is 5, so a number is never handed out twice on one contract.
            engagement = new Engagement
            {
                No = 1 + (c.Engagements.Count == 0 ? 0 : c.Engagements.Max(e => e.No)),
                TakerUid = taker.Uid,
                TakerName = taker.Name,
                TakenHours = Now,
                State = EngagementState.EnCours,
            };
            c.Engagements.Add(engagement);
            // Takes the notice down when this engagement used the last free lot.
            UpdateNotice(c);

            Journal(c, "journal-taken", engagement.TakerName, engagement.No.ToString());
            NotifyIssuer(c, "chat-taken", engagement.TakerName, c.Title, c.Reference);
            BoardSound(c, "game:sounds/effect/clothrip");
            Changed(c);
            return Outcome.Success("toast-taken", c.Reference);
        }

        // ------------------------------------------------------------------ deliver

        public string DeliverProblem(IActor taker, Contract c, Engagement e)
        {
            // Only the taker may deliver, and only while the lot is EnCours or Rempli. A hand-over
            // contract can never be settled at the board. Bounties and expeditions must be
            // fulfilled first, while commands need the items in hand instead.
            if (e.TakerUid != taker.Uid) return "err-not-yours";
            if (e.State != EngagementState.EnCours && e.State != EngagementState.Rempli) return "err-not-active";
            if (c.Remise == Remise.EnMainPropre) return "err-remise-hand";
            if ((c.Kind == ContractKind.Prime || c.Kind == ContractKind.Expedition) && e.State != EngagementState.Rempli)
                return "err-not-fulfilled";
            if (c.Kind == ContractKind.Commande && MissingWants(taker, c, taker.Lang).Count > 0) return "err-missing-items";
            if (!NearBoard(taker, c)) return "err-too-far-board";
            return null;
        }

        /// <summary>Livrer au tableau où le contrat est affiché ; les ouvrages vont à son auteur.</summary>
        public Outcome DeliverAtBoard(IActor taker, int cid, int no)
        {
            var c = Get(cid);
            var e = c?.Engagement(no);
            if (c == null || e == null) return Outcome.Fail("err-unknown");
            string problem = DeliverProblem(taker, c, e);
            // The generic missing-items code is turned into the detailed per-line list.
            if (problem == "err-missing-items") return MissingOutcome(taker, c);
            if (problem != null) return Outcome.Fail(problem);

            if (c.Kind == ContractKind.Commande)
            {
                var goods = new List<ItemStack>();
                // Taking can still fail after the check; TakeWants gives everything back, so the
                // taker loses nothing.
                if (!TakeWants(taker, c, goods)) return MissingOutcome(taker, c);
                // The goods go to the issuer through Pay with no coins, so an offline issuer gets
                // them queued as a pending delivery.
                Pay(c.IssuerUid, 0, goods.Select(StackData.From), "chat-goods-delivered", e.TakerName, c.Title, c.Reference);
            }
            // Settle pays the taker, writes the history entry and may close the contract.
            Settle(c, e, "", taker);
            BoardSound(c, "game:sounds/player/coin3");
            return Outcome.Success("toast-settled", c.Reference);
        }

        // ------------------------------------------------------------------ hand-over

        /// <summary>
        /// Le preneur est-il joignable pour un règlement en main propre ? En ligne, à portée
        /// de main et, pour une commande, muni des ouvrages.
        /// </summary>
        public string OfferProblem(IActor issuer, Contract c, Engagement e, out IActor taker)
        {
            // The out taker is set as soon as the taker is found online, so callers can still
            // reach them when the failure is distance or missing items.
            taker = null;
            if (!IsIssuer(issuer, c)) return "err-not-issuer";
            if (e.State != EngagementState.EnCours && e.State != EngagementState.Rempli) return "err-not-active";
            if ((c.Kind == ContractKind.Prime || c.Kind == ContractKind.Expedition) && e.State != EngagementState.Rempli)
                return "err-not-fulfilled";

            taker = FindOnline(e.TakerUid);
            if (taker == null) return "err-taker-offline";
            // Both parties need a known position, and the distance between their eyes must be
            // within HandshakeReach.
            if (issuer.Eye == null || taker.Eye == null || issuer.Eye.DistanceTo(taker.Eye) > cfg.HandshakeReach)
                return "err-taker-far";
            if (c.Kind == ContractKind.Commande && MissingWants(taker, c, taker.Lang).Count > 0)
                return "err-taker-missing-items";
            return null;
        }

        /// <summary>Proposer le règlement au preneur, qui l'accepte ou le refuse.</summary>
        public Outcome Offer(IActor issuer, int cid, int no, string review, out IActor taker)
        {
            taker = null;
            var c = Get(cid);
            var e = c?.Engagement(no);
            if (c == null || e == null) return Outcome.Fail("err-unknown");

            string problem = OfferProblem(issuer, c, e, out taker);
            if (problem != null) return Outcome.Fail(problem);

            // The review is flattened to one line and cut to MaxReviewLength characters.
            review = (review ?? "").Replace("\n", " ").Trim();
            if (review.Length > cfg.MaxReviewLength) review = review[..cfg.MaxReviewLength];

            // One pending offer per lot: a new offer on the same lot replaces the previous one.
            // With OfferSeconds 30 it expires 30,000 ms of world time from now.
            offers[OfferKey(cid, no)] = new PendingOffer
            {
                IssuerUid = issuer.Uid,
                Review = review,
                ExpiresMs = sapi.World.ElapsedMilliseconds + cfg.OfferSeconds * 1000L,
            };
            return Outcome.Success("toast-offer-sent", e.TakerName);
        }

        /// <summary>L'avis porté par une proposition en instance — vide si elle n'en porte pas.</summary>
        public string OfferReview(int cid, int no)
            => offers.TryGetValue(OfferKey(cid, no), out var o) ? o.Review : "";

        /// <summary>Réponse du preneur. Acceptée, le règlement a lieu à l'instant.</summary>
        public Outcome Answer(IActor taker, int cid, int no, bool accept)
        {
            // An unknown lot, a missing offer and an expired offer all give the same answer, and
            // any stale entry for the key is dropped.
            long key = OfferKey(cid, no);
            var c = Get(cid);
            var e = c?.Engagement(no);
            if (c == null || e == null || !offers.TryGetValue(key, out var offer)
                || offer.ExpiresMs < sapi.World.ElapsedMilliseconds)
            {
                offers.Remove(key);
                return Outcome.Fail("err-offer-expired");
            }
            // An answer from someone other than the taker leaves the offer in place for the real
            // taker.
            if (e.TakerUid != taker.Uid) return Outcome.Fail("err-not-yours");

            var issuer = FindOnline(offer.IssuerUid);
            // The offer is used up before the outcome is known, so a failed acceptance below needs
            // a fresh Offer.
            offers.Remove(key);

            if (!accept)
            {
                issuer?.Chat("chat-offer-refused", taker.Name, c.Title);
                return Outcome.Success("toast-offer-refused");
            }
            // A refusal is reported even when the issuer has gone offline, but an acceptance needs
            // the issuer online to receive the goods.
            if (issuer == null) return Outcome.Fail("err-issuer-gone");

            // The conditions are checked again because distance and inventory are read afresh at
            // answer time, not when the offer was made.
            string problem = OfferProblem(issuer, c, e, out _);
            if (problem != null) return Outcome.Fail(problem);

            // Les ouvrages quittent le sac seulement au moment où le règlement a lieu pour de bon.
            if (c.Kind == ContractKind.Commande)
            {
                var goods = new List<ItemStack>();
                if (!TakeWants(taker, c, goods)) return MissingOutcome(taker, c);
                // The issuer is online here, so the goods go straight into their inventory instead
                // of through Pay.
                foreach (var s in goods) issuer.Give(s);
            }
            Settle(c, e, offer.Review, taker);
            issuer.Toast("discovery", "toast-settled-issuer", taker.Name);
            return Outcome.Success("toast-settled", c.Reference);
        }

        /// <summary>Régler un lot : quittance et paye au preneur, entrée à son historique.</summary>
        public void Settle(Contract c, Engagement e, string review, IActor takerHint)
        {
            // Settle makes no state or permission checks of its own; every caller checks them
            // first, and StaffSettle passes a null hint.
            e.State = EngagementState.Regle;
            e.SettledHours = Now;
            e.Review = review ?? "";

            var paper = Papers.Quittance(World, c, e);
            // The hint is used only when it really is the lot's taker; otherwise the taker is
            // looked up online.
            var taker = takerHint != null && takerHint.Uid == e.TakerUid ? takerHint : FindOnline(e.TakerUid);
            // An anonymous contract pays with an empty payer name and the anonymous chat key.
            string payer = c.Anonymous ? "" : c.IssuerName;   // vide quand l'auteur est anonyme
            string payerKey = c.Anonymous ? "chat-paid-anon" : "chat-paid";
            if (taker != null)
            {
                // Online, the receipt replaces the taker's contract paper at once.
                taker.SwapPaper(c.Id, e.No, paper);
                Pay(e.TakerUid, c.CoinsPerLot, c.RewardPerLot, PaidNote(c), payerKey, c.Title, c.Reference, payer);
            }
            else
            {
                // Preneur hors ligne : la quittance attend avec la paye.
                var deferred = new List<StackData>(c.RewardPerLot);
                // Offline, the receipt travels with the queued stacks, and DeliverPending
                // recognises it and swaps it in place of the contract paper.
                if (paper != null) deferred.Add(StackData.From(paper));
                Pay(e.TakerUid, c.CoinsPerLot, deferred, PaidNote(c), payerKey, c.Title, c.Reference, payer);
            }

            // The history list for a taker is created on their first settlement.
            if (!Reg.History.TryGetValue(e.TakerUid, out var list))
            {
                list = new List<HistoryEntry>();
                Reg.History[e.TakerUid] = list;
            }
            list.Add(new HistoryEntry
            {
                ContractId = c.Id,
                No = e.No,
                Kind = c.Kind,
                Title = c.Title,
                IssuerName = c.Anonymous ? "" : c.IssuerName,
                SettledHours = e.SettledHours,
                Coins = c.CoinsPerLot,
                Stacks = new List<StackData>(c.RewardPerLot),
                Review = e.Review,
            });

            Journal(c, "journal-settled", e.TakerName, e.No.ToString());
            // May close the contract as Clos once no lot is engaged or free.
            CloseIfDone(c, false);
            Dirty = true;
            Changed(c);
        }

        // ------------------------------------------------------------------ abandon / litige

        public Outcome Abandon(IActor taker, int cid, int no)
        {
            // Only the taker may abandon, and only from EnCours or Rempli; a fulfilled lot that is
            // abandoned pays nothing.
            var c = Get(cid);
            var e = c?.Engagement(no);
            if (c == null || e == null) return Outcome.Fail("err-unknown");
            if (e.TakerUid != taker.Uid) return Outcome.Fail("err-not-yours");
            if (e.State != EngagementState.EnCours && e.State != EngagementState.Rempli) return Outcome.Fail("err-not-active");

            e.State = EngagementState.Abandonne;
            // Passing null removes the contract paper from the taker's inventory.
            taker.SwapPaper(c.Id, e.No, null);
            Journal(c, "journal-abandoned", e.TakerName, e.No.ToString());
            NotifyIssuer(c, "chat-abandoned", e.TakerName, c.Title);
            // Shows the notice again when the contract still has free lots and time left.
            EnsurePosted(c);
            Dirty = true;
            Changed(c);
            return Outcome.Success("toast-abandoned", c.Reference);
        }

        /// <summary>
        /// Ouvrir un litige : la note va au journal, l'encadrement et l'autre partie sont avertis.
        /// </summary>
        public Outcome Dispute(IActor actor, int cid, int no, string note)
        {
            var c = Get(cid);
            var e = c?.Engagement(no);
            if (c == null || e == null) return Outcome.Fail("err-unknown");
            // Either the taker or the issuer may dispute, and staff count as issuer on crown
            // contracts.
            bool isTaker = e.TakerUid == actor.Uid;
            if (!isTaker && !IsIssuer(actor, c)) return Outcome.Fail("err-not-party");
            if (e.State != EngagementState.EnCours && e.State != EngagementState.Rempli) return Outcome.Fail("err-not-active");

            // The note is flattened to one line and cut to MaxDisputeLength characters.
            note = (note ?? "").Replace("\n", " ").Trim();
            if (note.Length > cfg.MaxDisputeLength) note = note[..cfg.MaxDisputeLength];
            // Litige is neither EnCours nor Rempli, so deliver, offer, abandon and further
            // disputes on this lot are refused from here on.
            e.State = EngagementState.Litige;
            e.DisputeBy = actor.Name;
            e.DisputeNote = note;

            Journal(c, "journal-dispute", actor.Name, e.No.ToString(), note);
            NotifyStaff?.Invoke("chat-staff-dispute", new object[] { c.Reference, c.Title, actor.Name });
            // The other party is told; the issuer message also depends on the NotifyIssuer
            // setting.
            if (isTaker) NotifyIssuer(c, "chat-dispute-opened", actor.Name, c.Title);
            else FindOnline(e.TakerUid)?.Chat("chat-dispute-opened", actor.Name, c.Title);
            Dirty = true;
            Changed(c);
            return Outcome.Success("toast-dispute");
        }

        /// <summary>
        /// Prolonger le terme. L'auteur est borné par le nombre de prolongations permis ;
        /// l'encadrement passe outre ce plafond.
        /// </summary>
        public Outcome Extend(IActor issuer, int cid, bool staff = false, int days = 0)
        {
            // The staff flag skips the issuer check and the extension cap, but the extension is
            // still counted.
            var c = Get(cid);
            if (c == null) return Outcome.Fail("err-unknown");
            if (!staff && !IsIssuer(issuer, c)) return Outcome.Fail("err-not-issuer");
            if (!c.IsOpen) return Outcome.Fail("err-closed");
            if (!staff && c.Extensions >= cfg.MaxExtensions) return Outcome.Fail("err-extend-max", cfg.MaxExtensions);

            int step = days > 0 ? days : cfg.ExtendDays;
            // Moves the deadline forward by step days; with days 0 the configured ExtendDays is
            // used.
            Term.Push(c, Cal, step);
            c.Extensions++;
            c.Expired = false;          // un contrat rouvert ne doit pas rester « périmé »
            c.Due = false;              // ni rester en retard : il repart hors délai

            // UpdateNotice rewrites a notice that is still shown; if grace had already removed it,
            // EnsurePosted puts it back now that the term is no longer passed.
            UpdateNotice(c);
            EnsurePosted(c);

            Journal(c, "journal-extended", issuer.Name, step.ToString());
            Dirty = true;
            Changed(c);
            // Returns the new deadline text in the extender's language.
            return Outcome.Success("toast-extended", Term.Until(c, Cal, issuer.Lang));
        }

        // ------------------------------------------------------------------ cancel / repost

        public Outcome CancelFree(IActor issuer, int cid)
        {
            var c = Get(cid);
            if (c == null) return Outcome.Fail("err-unknown");
            if (!IsIssuer(issuer, c)) return Outcome.Fail("err-not-issuer");
            // Only the lots nobody has taken are cancelled; engaged lots carry on to settlement.
            int free = c.FreeLots;
            if (!c.IsOpen || free == 0) return Outcome.Fail("err-no-free");

            // Free lots are refunded before the notice is removed, so the coins and stacks for
            // them go back to the issuer, or to the crown treasury.
            RefundLots(c, free, "chat-refund-free");
            if (c.MessageId != 0) boards.Remove(c.BoardId, c.MessageId);
            c.MessageId = 0;
            Journal(c, "journal-cancelled-free", issuer.Name, free.ToString());
            // Closes the contract only if no lot is engaged or free; it becomes Annule when
            // nothing was settled and Clos otherwise.
            CloseIfDone(c, true);
            Dirty = true;
            Changed(c);
            return Outcome.Success("toast-cancelled-free", free);
        }

        // ------------------------------------------------------------------ reprise d'un contrat décroché

        /// <summary>Pourquoi un contrat ne peut pas être réaffiché.</summary>
        public string RepostProblem(IActor issuer, Contract c)
        {
            // A repost requires an open contract with time left, no current notice and at least
            // one free lot.
            if (!IsIssuer(issuer, c)) return "err-not-issuer";
            if (!c.IsOpen || Passed(c)) return "err-closed";
            if (c.MessageId != 0) return "err-already-posted";
            if (c.FreeLots == 0) return "err-no-free";
            return null;
        }

        /// <summary>Reprendre l'affichage d'un contrat décroché, sur le tableau qu'on a choisi.</summary>
        public Outcome Repost(IActor issuer, int cid, BoardInfo board, string boardProblem)
        {
            var c = Get(cid);
            if (c == null) return Outcome.Fail("err-unknown");
            string problem = RepostProblem(issuer, c);
            if (problem != null) return Outcome.Fail(problem);
            if (board == null) return Outcome.Fail("err-no-board");
            if (boardProblem != null) return Outcome.Fail(boardProblem);

            // The contract moves to the board chosen now, which may differ from the original one.
            PlaceOn(c, board);
            c.MessageId = boards.Post(c.BoardId, c.IssuerUid, issuer.Account, Sheet(c), c.Holder, c.Theme,
                c.Anonymous || c.Crown, Waypoint(c));
            if (c.MessageId <= 0) return Outcome.Fail("err-post-failed");

            Journal(c, "journal-reposted", board.Name);
            BoardSound(c, "noticeboard:sounds/effect/new_message.ogg");
            Dirty = true;
            Changed(c);
            return Outcome.Success("toast-reposted", board.Name);
        }

        // ------------------------------------------------------------------ staff

        public Outcome StaffSettle(IActor staff, int cid, int no)
        {
            // Staff may settle any active lot without party, distance or item checks; the staff
            // entry is journaled before Settle writes its own.
            var c = Get(cid);
            var e = c?.Engagement(no);
            if (c == null || e == null) return Outcome.Fail("err-unknown");
            if (!e.State.IsActive()) return Outcome.Fail("err-not-active");
            Journal(c, "journal-staff-settled", staff.Name, e.No.ToString());
            Settle(c, e, "", null);
            return Outcome.Success("toast-staff-done");
        }

        /// <summary>
        /// Refunds exactly one lot to the issuer and takes the contract paper back from an online
        /// taker.
        /// </summary>
        public Outcome StaffRefund(IActor staff, int cid, int no)
        {
            var c = Get(cid);
            var e = c?.Engagement(no);
            if (c == null || e == null) return Outcome.Fail("err-unknown");
            if (!e.State.IsActive()) return Outcome.Fail("err-not-active");

            e.State = EngagementState.Rembourse;
            FindOnline(e.TakerUid)?.SwapPaper(c.Id, e.No, null);
            RefundLots(c, 1, "chat-refund-staff");
            Journal(c, "journal-staff-refunded", staff.Name, e.No.ToString());
            CloseIfDone(c, false);
            Dirty = true;
            Changed(c);
            return Outcome.Success("toast-staff-done");
        }

        /// <summary>
        /// Refunds the free lots plus every active engagement. With 5 lots, 2 free, 2 active and 1
        /// settled, 4 lots are refunded and the settled one stays paid.
        /// </summary>
        public Outcome StaffCancel(IActor staff, int cid)
        {
            var c = Get(cid);
            if (c == null) return Outcome.Fail("err-unknown");
            if (!c.IsOpen) return Outcome.Fail("err-closed");

            int refunding = c.FreeLots;
            foreach (var e in c.Engagements.Where(e => e.State.IsActive()))
            {
                e.State = EngagementState.Rembourse;
                FindOnline(e.TakerUid)?.SwapPaper(c.Id, e.No, null);
                refunding++;
            }
            RefundLots(c, refunding, "chat-refund-staff");
            if (c.MessageId != 0) boards.Remove(c.BoardId, c.MessageId);
            c.MessageId = 0;
            Journal(c, "journal-staff-cancelled", staff.Name);
            // The state is set directly rather than through CloseIfDone, so a staff cancel ends as
            // Annule even when some lots were settled.
            c.State = ContractState.Annule;
            c.ClosedHours = Now;
            c.ClosedUtc = Term.RealNow;
            Dirty = true;
            Changed(c);
            return Outcome.Success("toast-staff-done");
        }

        // ------------------------------------------------------------------ events + ticks

        /// <summary>
        /// Même domaine, et même chemin ou ce chemin suivi d'une variante : une prime sur
        /// « wolf » compte aussi « wolf-male ».
        ///
        /// Domaine explicite : sans lui, « leopard » du contrat vaudrait « *:leopard » et compterait
        /// les créatures d'un mod qu'on n'a jamais nommé.
        /// </summary>
        public static bool CreatureMatches(string key, AssetLocation code)
        {
            // An empty key never matches. Key "game:wolf" matches "game:wolf" and "game:wolf-male"
            // but not "game:wolfish", since a longer path must continue with a hyphen.
            if (string.IsNullOrEmpty(key)) return false;
            var wanted = new AssetLocation(key);
            if (!string.Equals(wanted.Domain, code.Domain, StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(code.Path, wanted.Path, StringComparison.OrdinalIgnoreCase)
                || code.Path.StartsWith(wanted.Path + "-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One kill counts once for each EnCours engagement of the killer on every open, unexpired
        /// bounty for that creature. Contracts in their grace period still count kills.
        /// </summary>
        public void OnKill(string killerUid, AssetLocation entityCode)
        {
            double now = Now;
            foreach (var c in Reg.Contracts.Values)
            {
                if (!c.IsOpen || c.Kind != ContractKind.Prime || c.Expired) continue;
                if (!CreatureMatches(c.CreatureKey, entityCode)) continue;
                foreach (var e in c.Engagements)
                {
                    if (e.TakerUid != killerUid || e.State != EngagementState.EnCours) continue;
                    e.Progress++;
                    var taker = FindOnline(killerUid);
                    if (e.Progress >= c.Quantity)
                    {
                        // Progress is capped at the target, so extra kills are not kept.
                        e.Progress = c.Quantity;
                        e.State = EngagementState.Rempli;
                        e.FulfilledHours = now;
                        taker?.Toast("discovery", "toast-prime-done", c.Title);
                        if (c.Remise == Remise.EnMainPropre) NotifyIssuer(c, "chat-fulfilled", e.TakerName, c.Title);
                        Journal(c, "journal-fulfilled", e.TakerName, e.No.ToString());
                    }
                    else
                    {
                        taker?.Toast("tally", "toast-prime-tally", e.Progress, c.Quantity);
                        // OnTally fires only for partial progress; completion is reported through
                        // the journal instead.
                        OnTally?.Invoke(c, e);
                    }
                    Dirty = true;
                    Changed(c);
                }
            }
        }

        /// <summary>Appelé périodiquement : remplit les expéditions dont le porteur est arrivé sur place.</summary>
        public void CheckExpeditions()
        {
            // Only online takers with a position are checked. Distance is horizontal, with Y
            // ignored: with radius 10, dx 6 and dz 8 give 100, which is not above 100, so the
            // place counts as reached.
            double now = Now;
            foreach (var c in Reg.Contracts.Values)
            {
                if (!c.IsOpen || c.Kind != ContractKind.Expedition || c.Expired) continue;
                foreach (var e in c.Engagements)
                {
                    if (e.State != EngagementState.EnCours) continue;
                    var taker = FindOnline(e.TakerUid);
                    if (taker?.Eye == null) continue;
                    double dx = taker.Eye.X - c.TargetX, dz = taker.Eye.Z - c.TargetZ;
                    if (dx * dx + dz * dz > (double)c.Radius * c.Radius) continue;

                    e.State = EngagementState.Rempli;
                    e.Progress = 1;
                    e.FulfilledHours = now;
                    taker.Toast("discovery", "toast-place-reached", c.PlaceName);
                    if (c.Remise == Remise.EnMainPropre) NotifyIssuer(c, "chat-fulfilled", e.TakerName, c.Title);
                    Journal(c, "journal-fulfilled", e.TakerName, e.No.ToString());
                    Dirty = true;
                    Changed(c);
                }
            }
        }

        /// <summary>
        /// Pending hand-over offers live in memory, outside Reg, keyed by OfferKey.
        /// </summary>
        private readonly Dictionary<long, PendingOffer> offers = new Dictionary<long, PendingOffer>();
        /// <summary>
        /// Contract 12, lot 3 gives key 12003.
        /// </summary>
        private static long OfferKey(int cid, int no) => cid * 1000L + no;

        public void Tick()
        {
            // Iterates over a snapshot of the contracts.
            foreach (var c in Reg.Contracts.Values.ToList())
            {
                // Skips closed contracts and those already expired. A passed term first starts the
                // grace period through BeginGrace, and once GraceLeft drops to 0 or below the
                // contract expires.
                if (!c.IsOpen || c.Expired) continue;

                if (!Passed(c))
                {
                    // Un terme en temps réel rafraîchit l'affiche quand son texte change.
                    if (c.MessageId != 0 && Term.IsReal(c))
                    {
                        string until = Term.Until(c, Cal, c.IssuerLang);
                        if (c.NoticeTerm != until) UpdateNotice(c);
                    }
                    continue;
                }

                // Terme passé : délai de grâce, puis expiration.
                if (Term.GraceLeft(c, Cal, cfg.GraceHours) <= 0) Expire(c);
                else if (!c.Due) BeginGrace(c);
            }

            // Expired offers are pruned here as well as when they are answered.
            long now = sapi.World.ElapsedMilliseconds;
            foreach (long k in offers.Where(kv => kv.Value.ExpiresMs < now).Select(kv => kv.Key).ToList())
                offers.Remove(k);
        }

        /// <summary>
        /// Marks the contract due and takes its notice down so nobody new can take it. Only EnCours
        /// takers are warned with the remaining grace time, because fulfilled lots can still be
        /// settled.
        /// </summary>
        private void BeginGrace(Contract c)
        {
            c.Due = true;
            if (c.MessageId != 0) boards.Remove(c.BoardId, c.MessageId);
            c.MessageId = 0;

            double left = Term.GraceLeft(c, Cal, cfg.GraceHours);
            foreach (var e in c.Engagements.Where(e => e.State == EngagementState.EnCours))
            {
                var taker = FindOnline(e.TakerUid);
                taker?.Chat("chat-due-taker", c.Title, c.Reference, Term.Span(c, Cal, left, taker.Lang));
            }
            Journal(c, "journal-due");
            Dirty = true;
            Changed(c);
        }

        /// <summary>
        /// Expiry removes the notice and then sorts the engagements. With SettleFulfilledOnDeadline
        /// on, Rempli lots are settled. EnCours lots, and Rempli lots when that setting is off,
        /// become Perime and are refunded along with the free lots. Lots in other states, such as
        /// Litige, are left as they are.
        /// </summary>
        public void Expire(Contract c)
        {
            c.Expired = true;
            if (c.MessageId != 0)
            {
                boards.Remove(c.BoardId, c.MessageId);
                c.MessageId = 0;
            }

            int refundLots = c.FreeLots;
            foreach (var e in c.Engagements.ToList())
            {
                if (e.State == EngagementState.Rempli && cfg.SettleFulfilledOnDeadline)
                {
                    Settle(c, e, "", null);
                }
                else if (e.State == EngagementState.EnCours || e.State == EngagementState.Rempli)
                {
                    e.State = EngagementState.Perime;
                    refundLots++;
                    FindOnline(e.TakerUid)?.Chat("chat-expired-taker", c.Title, c.Reference);
                }
            }
            // A single refund covers all free and lapsed lots.
            if (refundLots > 0) RefundLots(c, refundLots, "chat-refund-expired");
            Journal(c, "journal-expired");
            CloseIfDone(c, false);
            Dirty = true;
            Changed(c);
        }

        /// <summary>
        /// Détecter une affiche disparue du tableau : le contrat est marqué décroché et son
        /// auteur averti.
        /// </summary>
        public void CheckNotices()
        {
            // A notice missing from its board marks the contract TakenDown. EnsurePosted then
            // stops reposting it, and only the issuer's Repost brings it back.
            foreach (var c in Reg.Contracts.Values)
            {
                if (!c.IsOpen || c.MessageId == 0) continue;
                if (boards.Exists(c.BoardId, c.MessageId)) continue;
                c.MessageId = 0;
                c.TakenDown = true;
                Journal(c, "journal-taken-down", c.BoardName);
                NotifyIssuer(c, "chat-taken-down", c.Title, c.BoardName);
                Dirty = true;
                Changed(c);
            }
        }

        /// <summary>Décharger le registre des contrats clos depuis trop longtemps.</summary>
        public void Purge()
        {
            if (cfg.PurgeClosedAfterDays <= 0) return;   // 0 n'efface jamais
            // Game-clock contracts compare ClosedHours with a limit in game hours. Real-clock
            // contracts compare ClosedUtc with a limit in seconds, so 30 days gives 2,592,000. A
            // real-clock contract with no ClosedUtc falls back to the game-hour test.
            double limit = Now - GameDate.DaysToHours(Cal, cfg.PurgeClosedAfterDays);
            long realLimit = Term.RealNow - (long)cfg.PurgeClosedAfterDays * 86400;
            bool real = cfg.RealClock;
            foreach (var c in Reg.Contracts.Values.Where(c => !c.IsOpen && (real && c.ClosedUtc > 0
                ? c.ClosedUtc < realLimit : c.ClosedHours > 0 && c.ClosedHours < limit)).ToList())
            {
                Reg.Contracts.Remove(c.Id);
                Dirty = true;
            }
        }

        // ------------------------------------------------------------------ money plumbing

        private void RefundLots(Contract c, int lots, string key)
        {
            // Also used for single-lot and free-lot refunds. Three lots at 20 coins give 60 coins
            // plus each per-lot stack multiplied by 3.
            if (lots <= 0) return;
            c.RefundedLots += lots;
            int coins = c.CoinsPerLot * lots;
            var stacks = StackUtil.Multiply(c.RewardPerLot, lots);

            // Couronne : la caisse reprend le remboursement si elle le peut.
            if (c.Crown)
            {
                // A crown contract whose coins were never debited refunds no coins, only items.
                if (!c.IssuerFunded) coins = 0; // rien n'a été prélevé à l'auteur
                // When a treasury accepts the refund, only the coins it hands back reach the
                // issuer. If it declines, or none is set, everything goes to the issuer below.
                if (c.TreasuryId.Length > 0 && DeliverToTreasury != null
                    && DeliverToTreasury(c, coins, stacks, out int back))
                {
                    if (back > 0) Pay(c.IssuerUid, back, new List<StackData>(), RefundNote(c), key, c.Title, c.Reference, lots.ToString());
                    return;
                }
            }
            Pay(c.IssuerUid, coins, stacks, RefundNote(c), key, c.Title, c.Reference, lots.ToString());
        }

        /// <summary>La note de bourse d'une paye ; anonyme, elle tait le nom de l'auteur.</summary>
        private static PurseNote PaidNote(Contract c)
            => c.Anonymous ? PurseNote.Of("contract", "purse-paid-anon", c.Reference, c.Title)
                           : PurseNote.Of("contract", "purse-paid", c.Reference, c.Title, c.IssuerName);

        private static PurseNote RefundNote(Contract c)
            => PurseNote.Of("contract", "purse-refund", c.Reference, c.Title);

        /// <summary>
        /// Payer en main si le destinataire est en ligne, sinon mettre en attente jusqu'à sa
        /// prochaine connexion. Hors ligne, les pièces vont d'abord à sa bourse si elle le permet.
        /// </summary>
        public void Pay(string uid, int coins, IEnumerable<StackData> stacks, string key, params string[] args)
            => Pay(uid, coins, stacks, null, key, args);

        /// <summary>
        /// Offline payees get their coins through the salary bridge when the purse mode and the
        /// bridge both allow it; any coins that remain, plus all stacks and the message, are queued
        /// in Reg.Pending.
        /// </summary>
        public void Pay(string uid, int coins, IEnumerable<StackData> stacks, PurseNote note, string key, params string[] args)
        {
            var packs = stacks.ToList();
            var actor = FindOnline(uid);
            if (actor == null && coins > 0 && Money.IsPurse && SalaryBridge.Available(sapi)
                && SalaryBridge.Credit(sapi, uid, coins, note))
                coins = 0; // la paye a été portée à la bourse : rien ne reste à pousser

            if (actor != null)
            {
                // Online, coins, stacks and the chat message are delivered at once and nothing is
                // queued; stacks that no longer resolve are skipped.
                if (coins > 0) actor.Credit(coins, note);
                foreach (var d in packs)
                {
                    var stack = d.Resolve(World);
                    if (stack != null) actor.Give(stack);
                }
                if (key.Length > 0) actor.Chat(key, args.Cast<object>().ToArray());
                return;
            }

            // An entry with only a chat key is still queued, so the message reaches the payee at
            // login.
            if (coins <= 0 && packs.Count == 0 && key.Length == 0) return;
            // A payee's pending list is created on the first queued entry and grows in order.
            if (!Reg.Pending.TryGetValue(uid, out var list))
            {
                list = new List<PendingDelivery>();
                Reg.Pending[uid] = list;
            }
            list.Add(new PendingDelivery { Coins = coins, Note = note, Stacks = packs, Key = key, Args = args });
            Dirty = true;
        }

        /// <summary>À appeler à la connexion d'un acteur.</summary>
        public void DeliverPending(IActor actor)
        {
            // The whole pending list is removed before anything is handed out, so each entry is
            // delivered at most once; entries are replayed in the order they were queued.
            if (!Reg.Pending.Remove(actor.Uid, out var list) || list.Count == 0) return;
            actor.Chat("chat-pending-header");
            foreach (var p in list)
            {
                if (p.Coins > 0) actor.Credit(p.Coins, p.Note);
                foreach (var d in p.Stacks)
                {
                    var stack = d.Resolve(World);
                    // A queued receipt replaces the contract paper identified by its id and lot
                    // attributes instead of being added as a new item.
                    if (Papers.KindOf(stack) == Papers.QuittanceCode)   // la quittance prend la place du contrat
                        actor.SwapPaper(stack.Attributes.GetInt(Papers.AttrId), stack.Attributes.GetInt(Papers.AttrNo), stack);
                    else if (stack != null) actor.Give(stack);
                }
                if (p.Key.Length > 0) actor.Chat(p.Key, p.Args.Cast<object>().ToArray());
            }
            Dirty = true;
        }

        /// <summary>
        /// Only an open contract can close, and only when nothing is engaged or free. It becomes
        /// Annule when cancelled with no settled lot; one settled lot makes it Clos.
        /// </summary>
        private void CloseIfDone(Contract c, bool cancelled = false)
        {
            if (c.State != ContractState.Ouvert) return;
            if (c.EngagedLots == 0 && c.FreeLots == 0)
            {
                c.State = cancelled && c.SettledLots == 0 ? ContractState.Annule : ContractState.Clos;
                c.ClosedHours = Now;
                c.ClosedUtc = Term.RealNow;
            }
        }

        private void NotifyIssuer(Contract c, string key, params string[] args)
        {
            // Issuer chat notices can be turned off in the config; journal entries are written
            // either way.
            if (!cfg.NotifyIssuer) return;
            FindOnline(c.IssuerUid)?.Chat(key, args.Cast<object>().ToArray());
        }

        /// <summary>
        /// Every journal entry also raises Dirty and is forwarded to OnJournal.
        /// </summary>
        public void Journal(Contract c, string key, params string[] args)
        {
            var entry = new JournalEntry { Hours = Now, Key = key, Args = args };
            c.Journal.Add(entry);
            Dirty = true;
            OnJournal?.Invoke(c, entry);
        }

        private void Changed(Contract c) => OnChanged?.Invoke(c.Id);

        /// <summary>
        /// The sound plays just above the centre of the board block. Any exception is swallowed, so
        /// a failing sound never interrupts the action that called it.
        /// </summary>
        private void BoardSound(Contract c, string sound)
        {
            try { sapi.World.PlaySoundAt(new AssetLocation(sound), c.BoardX + 0.5, c.BoardY + 1.0, c.BoardZ + 0.5, null, true, 24, 1f); }
            catch (Exception) { }
        }

        /// <summary>
        /// A hand-over waiting for the taker's answer: the issuer's uid, the review to store, and
        /// the world-time expiry in milliseconds.
        /// </summary>
        private class PendingOffer
        {
            public string IssuerUid = "";
            public string Review = "";
            public long ExpiresMs;
        }

        /// <summary>Remise d'un remboursement dans la caisse d'une couronne. Vrai si la caisse l'a pris.</summary>
        public delegate bool TreasuryDelivery(Contract c, int coins, List<StackData> stacks, out int coinsLeft);
    }
}
