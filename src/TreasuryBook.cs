using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ContratsGages
{
    // The kingdom's treasury: one or more chests the crown has put down, plus the troncs
    // near them, and the ledger of what goes in and out of them.
    public class TreasuryBook
    {
        public const int LogSize = 300;
        readonly ICoreServerAPI sapi;
        readonly ContractService service;

        public Action<TreasuryEntry> OnLog;

        /// <summary>
        /// Keyed by container position and player uid; the count taken at opening is compared with
        /// the one at closing.
        /// </summary>
        readonly Dictionary<string, (int Value, int Items)> openedWith = new Dictionary<string, (int Value, int Items)>();

        public TreasuryBook(ICoreServerAPI sapi, ContractService service)
        {
            this.sapi = sapi;
            this.service = service;
        }

        Registry Reg => service.Reg;
        CgConfig Cfg => service.Config;

        #region Les registres

        // X,Y,Z,dimension: two chests never share a place, and the place survives a
        // restart without depending on an entity id.
        public static string IdOf(BlockPos pos) =>
            pos.X + "," + pos.Y + "," + pos.Z + "," + pos.dimension;

        static BlockPos PosOf(TreasuryInfo t) => new BlockPos(t.X, t.Y, t.Z, t.Dim);

        public void Attach(BlockEntityCgTreasury chest)
        {
            string id = IdOf(chest.Pos);
            // Only the first attach registers the chest and logs its placement.
            if (!Reg.Treasuries.TryGetValue(id, out var info))
            {
                info = new TreasuryInfo
                {
                    Id = id,
                    // a chest that already has a name keeps it; a new one gets the default name
                    Name = chest.TreasuryName.Length > 0 ? chest.TreasuryName : Cfg.CrownDefaultName,
                    X = chest.Pos.X, Y = chest.Pos.Y, Z = chest.Pos.Z, Dim = chest.Pos.dimension,
                };
                Reg.Treasuries[id] = info;
                Log("treasury-log-placed", "", info.Name, 0, 0);
            }
            // The registry name wins over the chest's own.
            if (chest.TreasuryName != info.Name) chest.SetName(info.Name);
            // Flush runs before Recount, so the count includes pending goods that were just
            // placed.
            Flush(chest, info);
            Recount(chest);
        }

        // A removed chest is no longer a treasury; what was still pending for it is
        // dropped at its place.
        public void Detach(BlockEntityCgTreasury chest, IPlayer byPlayer)
        {
            string id = IdOf(chest.Pos);
            // For an unregistered position nothing is dropped or logged.
            if (!Reg.Treasuries.Remove(id, out var info)) return;
            foreach (var d in info.Pending)
            {
                // Pending stacks that no longer resolve are lost.
                var st = d.Resolve(sapi.World);
                if (st != null)
                    sapi.World.SpawnItemEntity(st, chest.Pos.ToVec3d().Add(.5, .5, .5));
            }
            Log("treasury-log-broken", byPlayer == null ? "" : RpName.Of(byPlayer), info.Name, 0, 0);
            service.Dirty = true;
        }

        public void Rename(BlockEntityCgTreasury chest, string name, IActor by)
        {
            if (!Reg.Treasuries.TryGetValue(IdOf(chest.Pos), out var info)) return;
            string old = info.Name;
            info.Name = name;
            chest.SetName(name);
            Log("treasury-log-renamed", by.Name, name, 0, 0, old);
        }

        public void Recount(BlockEntityCgTreasury chest)
        {
            if (!Reg.Treasuries.TryGetValue(IdOf(chest.Pos), out var info)) return;
            var (value, items) = Count(chest.Inventory);
            info.Value = value; info.Items = items;
            service.Dirty = true;
        }

        // Coins count for their value; everything else is counted as items.
        public static (int Value, int Items) Count(IInventory inventory)
        {
            int value = 0, items = 0;
            foreach (var s in inventory)
            {
                if (s?.Itemstack == null) continue;
                int v = Money.CoinValue(s.Itemstack);
                // Coin value times stack size: 12 coins worth 5 each add 60.
                if (v > 0) value += v * s.StackSize;
                else items += s.StackSize;
            }
            return (value, items);
        }

        // The chunk is asked whether it is loaded, not the block entity: an unloaded area
        // must not be mistaken for a chest that has been removed.
        BlockEntityCgTreasury Loaded(TreasuryInfo t, out bool areaLoaded)
        {
            var pos = PosOf(t);
            // Only a loaded area can prove the chest is gone.
            areaLoaded = sapi.World.BlockAccessor.GetChunkAtBlockPos(pos) != null;
            return areaLoaded ? sapi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityCgTreasury : null;
        }
        #endregion

        #region Livraison

        // Delivered to the kingdom: the coins and stacks are put away as much as the chest
        // will bear, the rest is held back for the next time it is loaded.
        public bool Deliver(Contract c, int coins, List<StackData> stacks, out int coinsLeft)
        {
            coinsLeft = 0;
            if (!Reg.Treasuries.TryGetValue(c.TreasuryId, out var info)) return false;
            var chest = Loaded(info, out bool areaLoaded);
            // The area is loaded but there is no chest: the registration is removed and the
            // delivery refused.
            if (areaLoaded && chest == null)
            {
                Reg.Treasuries.Remove(info.Id);       // the block is gone: remove it
                service.Dirty = true;
                return false;
            }

            var goods = Money.Stacks(sapi.World, coins);
            int placed = goods.Sum(g => Money.CoinValue(g) * g.StackSize);
            // The part of the amount that Money.Stacks did not turn into coins: 107 asked, 105 in
            // stacks, leaves 2.
            coinsLeft = Math.Max(0, coins - placed);

            int items = 0;
            foreach (var d in stacks)
            {
                var s = d.Resolve(sapi.World);
                if (s == null) continue;
                goods.Add(s);
                // Stacks with coin value add to the value, not to the item count.
                items += Money.CoinValue(s) > 0 ? 0 : s.StackSize;
                placed += Money.CoinValue(s) * s.StackSize;
            }
            // In an unloaded area everything goes to the pending list.
            var pending = chest != null ? Insert(chest.Inventory, goods) : goods;
            info.Pending.AddRange(pending.Select(StackData.From));
            if (chest != null) Recount(chest);
            // The logged value includes goods that are still pending.
            if (placed > 0 || items > 0) Log("treasury-log-refund", c.IssuerName, info.Name, placed, items, c.Reference);
            service.Dirty = true;
            return true;
        }

        // Gives back what could not be placed while the chest was closed or full.
        void Flush(BlockEntityCgTreasury chest, TreasuryInfo t)
        {
            if (t.Pending.Count == 0) return;
            var stacks = t.Pending.Select(d => d.Resolve(sapi.World)).Where(st => st != null).ToList();
            // What still does not fit replaces the whole pending list.
            t.Pending = Insert(chest.Inventory, stacks).Select(StackData.From).ToList();
            service.Dirty = true;
        }

        // Puts what it can wherever it fits; returns what could not be placed.
        public List<ItemStack> Insert(IInventory inventory, List<ItemStack> goods)
        {
            var left = new List<ItemStack>();
            foreach (var g in goods)
            {
                // Works on a clone, so the given stacks are never changed.
                var dummy = new DummySlot(g.Clone());
                while (!dummy.Empty)
                {
                    var best = inventory.GetBestSuitedSlot(dummy, null);
                    // Stops when no slot is found or nothing moved; otherwise the loop would not
                    // end.
                    if (best.slot == null || dummy.TryPutInto(sapi.World, best.slot, dummy.StackSize) <= 0) break;
                    best.slot.MarkDirty();
                }
                if (!dummy.Empty) left.Add(dummy.Itemstack);
            }
            return left;
        }
        #endregion

        #region La journée de la ville

        public void Opened(BlockEntity container, IPlayer player)
        {
            // Opening again replaces the earlier count.
            openedWith[Key(container, player)] = Count(((BlockEntityContainer)container).Inventory);
        }

        public void Closed(BlockEntity container, IPlayer player, bool tronc)
        {
            // A close without a matching open logs nothing.
            if (!openedWith.Remove(Key(container, player), out var before)) return;
            var after = Count(((BlockEntityContainer)container).Inventory);
            int deltaValue = after.Value - before.Value;
            int deltaItems = after.Items - before.Items;
            string who = RpName.Of(player);
            string place = PlaceOf(container.Pos);

            // Both directions can be logged at once, e.g. 10 in value put and 2 items taken.
            if (deltaValue > 0 || deltaItems > 0)
                Log(tronc ? "treasury-log-tronc-put" : "treasury-log-put", who, place,
                    Math.Max(0, deltaValue), Math.Max(0, deltaItems));
            if (deltaValue < 0 || deltaItems < 0)
                Log(tronc ? "treasury-log-tronc-empty" : "treasury-log-take", who, place,
                    Math.Max(0, -deltaValue), Math.Max(0, -deltaItems));
            if (container is BlockEntityCgTreasury tr) Recount(tr);
        }

        static string Key(BlockEntity container, IPlayer player) =>
            IdOf(container.Pos) + "|" + player.PlayerUID;

        // The name of the treasury at this place, or of the nearest one within reach.
        public string PlaceOf(BlockPos pos)
        {
            if (Reg.Treasuries.TryGetValue(IdOf(pos), out var here)) return here.Name;
            var near = Reg.Treasuries.Values
                .Where(t => t.Dim == pos.dimension)
                .OrderBy(t => (double)(t.X - pos.X) * (t.X - pos.X) + (double)(t.Y - pos.Y) * (t.Y - pos.Y) + (double)(t.Z - pos.Z) * (t.Z - pos.Z))
                .FirstOrDefault();
            // The nearest treasury in the same dimension counts only within TroncReach; otherwise
            // the place is "".
            return near != null && pos.DistanceTo(PosOf(near)) <= Cfg.TroncReach ? near.Name : "";
        }

        // Staff may always empty a tronc; otherwise only someone with build access to the
        // claim it stands in.
        public bool CanEmpty(IServerPlayer player, BlockPos pos)
        {
            if (new PlayerActor(player, sapi).IsStaff) return true;
            // Outside any claim nobody but staff may empty it
            if (sapi.World.Claims.Get(pos).Length == 0) return false;
            return sapi.World.Claims.TestAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)
                == EnumWorldAccessResponse.Granted;
        }

        // Coins slid from the hand into the tronc: only what fits leaves the hand.
        public string Slide(BlockEntityCgTronc tronc, string giver, ItemSlot hand)
        {
            var stack = hand.Itemstack;
            int worth = Money.CoinValue(stack);
            if (stack == null || worth <= 0) return "toast-tronc-hint";
            int size = stack.StackSize;
            var left = Insert(tronc.Inventory, new List<ItemStack> { stack.Clone() });
            // What left the hand is the size minus what did not fit: 20 coins with 5 refused gives
            // 15.
            int given = size - left.Sum(st => st.StackSize);
            if (given <= 0) return "err-tronc-full";
            hand.TakeOut(given);
            hand.MarkDirty();
            Log("treasury-log-tronc", giver, PlaceOf(tronc.Pos), worth * given, 0);
            return "toast-tronc-given";
        }

        // A donation paid from the purse: whatever does not fit in the tronc is credited back.
        public Outcome Give(BlockEntityCgTronc tronc, IActor actor, int amount)
        {
            if (amount <= 0) return Outcome.Fail("err-amount");
            var coins = Money.Stacks(sapi.World, amount);
            // Refused before any debit when the amount cannot be made up exactly in coins.
            if (coins.Sum(st => Money.CoinValue(st) * st.StackSize) != amount)
                return Outcome.Fail("err-tronc-no-coins");
            // The full amount is debited first; whatever did not fit is credited back after.
            if (!actor.Debit(amount, PurseNote.Of("tronc", "purse-tronc", PlaceOf(tronc.Pos))))
                return Outcome.Fail("err-purse-low", Money.Format(amount, actor.Lang), Money.Format(actor.Balance, actor.Lang));
            int back = Insert(tronc.Inventory, coins).Sum(st => Money.CoinValue(st) * st.StackSize);
            if (back > 0)
                actor.Credit(back, PurseNote.Of("tronc", "purse-tronc-back", PlaceOf(tronc.Pos)));
            // If nothing fit, the credit has returned the full amount.
            if (amount - back <= 0) return Outcome.Fail("err-tronc-full");
            Log("treasury-log-tronc", actor.Name, PlaceOf(tronc.Pos), amount - back, 0);
            return Outcome.Success("toast-tronc-given");
        }
        #endregion

        #region Le journal

        public void Log(string key, string name, string place, int amount, int items, string reference = "")
        {
            var entry = new TreasuryEntry
            {
                Hours = sapi.World.Calendar.TotalHours,
                Key = key, Name = name, Amount = amount, Items = items, Ref = reference, Place = place,
            };
            Reg.TreasuryLog.Add(entry);
            // Listeners see each entry before trimming.
            OnLog?.Invoke(entry);
            // Only the newest 300 entries are kept; the oldest go first.
            if (Reg.TreasuryLog.Count > LogSize)
                Reg.TreasuryLog.RemoveRange(0, Reg.TreasuryLog.Count - LogSize);
            service.Dirty = true;
        }

        public static string What(int amount, int items, string lang)
        {
            var parts = new List<string>();
            if (amount > 0) parts.Add(Money.Format(amount, lang));
            if (items > 0)
                parts.Add(items == 1 ? L.In(lang, "treasury-items-one") : L.In(lang, "treasury-items", items));
            return parts.Count > 0 ? string.Join(L.In(lang, "treasury-and"), parts)
                                   : L.In(lang, "treasury-nothing");
        }

        public string Line(TreasuryEntry e, string lang)
        {
            string place = e.Place.Length > 0 ? e.Place : L.In(lang, "treasury-unknown-place");
            string who = e.Name.Length > 0 ? e.Name : L.In(lang, "treasury-someone");
            return L.In(lang, e.Key, who, What(e.Amount, e.Items, lang), e.Ref, place);
        }

        // The treasuries by name, then the ledger, newest first.
        public LedgerView View(IActor reader)
        {
            string lang = reader.Lang;
            var view = new LedgerView();
            foreach (var t in Reg.Treasuries.Values.OrderBy(t => t.Name))
            {
                view.Treasuries.Add(new LedgerTreasury
                {
                    Name = t.Name,
                    Content = What(t.Value, t.Items, lang),
                    Pending = t.Pending.Count == 0 ? "" : L.In(lang, "ledger-pending", t.Pending.Sum(p => p.Size)),
                });
            }
            // Newest first: the log is stored oldest first.
            foreach (var e in Enumerable.Reverse(Reg.TreasuryLog))
            {
                view.Lines.Add(new LedgerLine
                {
                    Date = GameDate.Format(sapi.World.Calendar, e.Hours, lang),
                    Text = Line(e, lang),
                });
            }
            return view;
        }
        #endregion
    }
}
