// Stand-in for the Vintage Story game host, written for this mod: the typed commands with which a person (or a
// test) plays the players' part — join, hold, use, click, type, advance the clock — one command a line.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using NoticeBoard;
using NoticeBoard.Database;
using NoticeBoard.Extensions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Host
{
    /// <summary>
    /// Turns one text line into a host action. The first word picks the command and the following
    /// words, split on spaces, are its arguments. Every line ends with Host.Pump, so the packets
    /// and client tasks it causes are delivered before the answer is returned. Players are looked
    /// up by name through the server's view of them or their client API. A missing player, an
    /// unknown item or a container that is not open throws ArgumentException instead of answering.
    /// </summary>
    public class HostCommands(Host host)
    {
        public const string Help = "join NAME [staff] | leave NAME | give NAME CODE [N] | hold NAME CODE [N] | lefthand NAME CODE | at NAME X Y Z | nametag NAME TEXT | "
            + "sneak NAME on|off | board X Y Z [NAME] | discord X Y Z on|off | papers X Y Z | unpin X Y Z N | place CODE X Y Z | break X Y Z | unload|load X Y Z | claim OWNER X1 Y1 Z1 X2 Y2 Z2 | use NAME | "
            + "useblock NAME X Y Z | put NAME CODE N | take NAME CODE N | close NAME | dialogs NAME | click NAME LABEL | type NAME KEY TEXT | "
            + "choose NAME KEY VALUE | escrow NAME CODE N | link NAME URL | kill NAME ENTITYCODE | hours N | realhours N | "
            + "chat NAME|console /CMD | inv NAME | purse NAME [N] | save | restart | png NAME FILE | quit";

        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static BlockPos Pos(string[] w, int at) => new(Int(w[at]), Int(w[at + 1]), Int(w[at + 2]));

        HostPlayer Server(string name) => host.Server.PlayerView(host.Player(name)?.Uid) ?? throw new ArgumentException("No player " + name);
        ClientApi Client(string name) => host.Client(name) ?? throw new ArgumentException(name + " is not online");

        ItemStack Stack(string code, int n)
        {
            var loc = new AssetLocation(code);
            CollectibleObject col = (CollectibleObject)host.Server.ServerWorld.GetItem(loc) ?? host.Server.ServerWorld.GetBlock(loc);
            return col == null ? throw new ArgumentException("Unknown item " + code) : new ItemStack(col, n);
        }

        GuiDialog[] Dialogs(string name) => ((GuiApi)Client(name).Gui).OpenedGuis.AsEnumerable().Reverse().ToArray();

        /// <summary>Runs one line; returns what it shows (also printed).</summary>
        public string Run(string line)
        {
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # do nothing and give an empty answer, so a
            // script of commands can carry notes.
            if (w.Length == 0 || w[0].StartsWith("#")) return "";
            string Rest(int from) => string.Join(" ", w.Skip(from));
            string shown = w[0] switch
            {
                "join" => Say(host.Join(w[1], w.Length > 2 && w[2] == "staff").Name + " joined"),
                "leave" => Do(() => host.Leave(w[1])),
                "give" => Say(Server(w[1]).TryGiveItemstack(Stack(w[2], w.Length > 3 ? Int(w[3]) : 1)) ? "given" : "no room"),
                "hold" => Do(() => { var s = Server(w[1]).ActiveHotbarSlot; s.Itemstack = Stack(w[2], w.Length > 3 ? Int(w[3]) : 1); s.MarkDirty(); }),
                "lefthand" => Do(() => { var s = Server(w[1]).Entity.LeftHandItemSlot; s.Itemstack = Stack(w[2], 1); s.MarkDirty(); }),
                "at" => Do(() => Server(w[1]).Entity.Pos.SetPos(double.Parse(w[2], CultureInfo.InvariantCulture), double.Parse(w[3], CultureInfo.InvariantCulture), double.Parse(w[4], CultureInfo.InvariantCulture))),
                "nametag" => Do(() => Server(w[1]).Entity.GetBehavior<GameContent.EntityBehaviorNameTag>().DisplayName = Rest(2)),
                "sneak" => Do(() => Server(w[1]).Entity.Controls.ShiftKey = w[2] == "on"),
                "board" => Say("board " + NoticeBoardModSystem.CreateBoard(host.Server, Pos(w, 1), "", w.Length > 4 ? Rest(4) : "Notice Board").BoardId),
                "discord" => Say(new SQLiteHandler().SetEnableDiscord(new SQLiteHandler().GetBoardByPos(NoticeBoard.Utils.PositionHelper.ToPosString(Pos(w, 1)))?.BoardId, w[4] == "on") ? "ok" : "no board there"),
                "place" => Do(() => host.Place(w[1], Pos(w, 2))),
                "break" => Do(() => host.Break(Pos(w, 1))),
                "unload" => Do(() => host.State.Unloaded.Add(Pos(w, 1))),
                "load" => Do(() => { if (host.State.Unloaded.Remove(Pos(w, 1))) host.Server.ServerWorld.GetBlockEntity(Pos(w, 1))?.Initialize(host.Server); }),
                "papers" => Say(Papers(Pos(w, 1))),
                "unpin" => Say(host.Server.GetNoticeBoardEntity(Pos(w, 1))?.TakeDown(Int(w[4])) == true ? "taken down" : "no such paper"),
                "claim" => Do(() => host.State.Claims.All.Add(new LandClaim { OwnedByPlayerUid = Server(w[1]).PlayerUID, Start = Pos(w, 2), End = Pos(w, 5) })),
                "use" => Use(w[1]),
                "useblock" => UseBlock(w[1], Pos(w, 2)),
                "put" => Say(Move(w[1], w[2], Int(w[3]), true, Container(w[1]))),
                "take" => Say(Move(w[1], w[2], Int(w[3]), false, Container(w[1]))),
                "close" => Do(() => Dialogs(w[1]).OfType<GuiDialogBlockEntity>().FirstOrDefault()?.TryClose()),
                "dialogs" => Say(string.Join("\n", Dialogs(w[1]).Select(GuiDriver.Describe)) is { Length: > 0 } d ? d : "(no dialog)"),
                "click" => Say(Dialogs(w[1]).Any(d => GuiDriver.Click(d, Rest(2))) ? "clicked" : "no such button"),
                "type" => Say(Dialogs(w[1]).Any(d => GuiDriver.Type(d, w[2], Rest(3))) ? "typed" : "no such field"),
                "choose" => Say(Dialogs(w[1]).Any(d => GuiDriver.Choose(d, w[2], Rest(3))) ? "chosen" : "no such choice"),
                "escrow" => Say(Escrow(w[1], w[2], Int(w[3]))),
                "link" => Link(w[1], w[2]),
                "kill" => Do(() => host.Kill(w[1], w[2])),
                "hours" => Do(() => host.AdvanceHours(double.Parse(w[1], CultureInfo.InvariantCulture))),
                "realhours" => Do(() => { Host.RealShift?.Invoke((long)(double.Parse(w[1], CultureInfo.InvariantCulture) * 3600)); host.Advance(60000); }),
                "chat" => host.RunCommand(w[1] == "console" ? null : w[1], Rest(2)),
                "inv" => Say(Inventory(w[1])),
                "purse" => Say(Purse(w[1], w.Length > 2 ? Int(w[2]) : (int?)null)),
                "save" => Do(host.Save),
                "restart" => Do(host.Restart),
                "png" => Do(() => GuiDriver.Png(Dialogs(w[1]).First(), w[2])),
                _ => Say("unknown command; " + Help),
            };
            host.Pump();
            return shown;
        }

        static string Say(string s)
        {
            Host.Print?.Invoke(s);
            return s;
        }

        static string Do(Action a)
        {
            a();
            return "ok";
        }

        /// <summary>A right-click with the held item: the server's item, then the client's.</summary>
        string Use(string name)
        {
            var sp = Server(name);
            var slot = sp.ActiveHotbarSlot;
            if (slot.Empty) return Say("nothing in hand");
            var code = slot.Itemstack.Collectible.Code;
            var handling = EnumHandHandling.NotHandled;
            // The game fills blockSel and entitySel with what the player is looking at. Here both
            // are null on the server and on the client, and the client's item is called whatever
            // handling the server's call set.
            slot.Itemstack.Collectible.OnHeldInteractStart(slot, sp.Entity, null, null, true, ref handling);
            handling = EnumHandHandling.NotHandled;
            Client(name).ClientWorld.GetItem(code)?.OnHeldInteractStart(slot, sp.Entity, null, null, true, ref handling);
            return "ok";
        }

        /// <summary>A right-click on a block: the client's input handlers first, then the block (its behaviors) on the
        /// client and, when the client's block takes it, on the server.</summary>
        string UseBlock(string name, BlockPos pos)
        {
            var capi = Client(name);
            var sel = new BlockSelection { Position = pos };
            capi.PlayerView.CurrentBlockSelection = sel;
            var handled = ((InputApi)capi.Input).Trigger(EnumEntityAction.InWorldRightMouseDown, true);
            host.Pump();
            if (handled == EnumHandling.PreventDefault) return "ok";
            var block = host.Server.ServerWorld.GetBlockEntity(pos)?.Block;
            if (block == null) return Say("no block there");
            if (capi.ClientWorld.GetBlock(block.Code).OnBlockInteractStart(capi.World, capi.PlayerView, sel))
                block.OnBlockInteractStart(host.Server.World, Server(name), sel);
            return "ok";
        }

        /// <summary>The server's side of the inventory that the player's open container dialog shows.</summary>
        IInventory Container(string name)
        {
            var id = Dialogs(name).OfType<GuiDialogBlockEntity>().FirstOrDefault()?.Inventory.InventoryID;
            return id != null && Server(name).Opened.TryGetValue(id, out var inv) ? inv : throw new ArgumentException(name + " has no container open");
        }

        /// <summary>Moves stacks between the bags and an inventory the player has open.</summary>
        string Move(string name, string code, int n, bool into, IInventory open)
        {
            var p = Server(name);
            var bags = new[] { p.GetOwnInventory("hotbar"), p.GetOwnInventory("backpack") }.SelectMany(i => i);
            var from = into ? bags : open;
            var to = into ? open : (IInventory)null;
            int moved = 0;
            foreach (var slot in from.Where(s => !s.Empty && s.Itemstack.Collectible.Code.ToString() == code).ToList())
            {
                while (moved < n && !slot.Empty)
                {
                    if (into)
                    {
                        var best = to.GetBestSuitedSlot(slot);
                        int m = best.slot == null ? 0 : slot.TryPutInto(null, best.slot, n - moved);
                        if (m <= 0) break;
                        moved += m;
                        best.slot.MarkDirty();
                    }
                    else
                    {
                        var piece = slot.TakeOut(n - moved);
                        slot.MarkDirty();
                        moved += piece.StackSize;
                        p.TryGiveItemstack(piece);
                        if (piece.StackSize > 0) host.Server.ServerWorld.SpawnItemEntity(piece, p.Entity.Pos.XYZ);
                    }
                }
            }
            return "moved " + moved;
        }

        /// <summary>Into the draft's escrow slots on the server, mirrored into the client's copy of them.</summary>
        string Escrow(string name, string code, int n)
        {
            var p = Server(name);
            var inv = p.Opened.Values.LastOrDefault(i => i.InventoryID.StartsWith("contratsgages-gage-"));
            if (inv == null) return "no draft open";
            var said = Move(name, code, n, true, inv);
            var mirror = Client(name).PlayerView.Opened.TryGetValue(inv.InventoryID, out var m) ? m : null;
            if (mirror != null)
                for (int i = 0; i < inv.Count; i++)
                {
                    // In the game these slots would reach the client through inventory sync
                    // packets. Here each server stack is cloned straight into the client's
                    // inventory of the same id, and an empty server slot empties the client slot.
                    mirror[i].Itemstack = inv[i].Itemstack?.Clone();
                    mirror[i].MarkDirty();
                }
            return said;
        }

        string Link(string name, string url)
        {
            var capi = Client(name);
            var protocol = url.Split(':')[0];
            if (!capi.LinkProtocols.TryGetValue(protocol, out var handler)) return Say("no handler for " + protocol);
            handler(new LinkTextComponent(capi, url, null, handler) { Href = url });
            return "ok";
        }

        /// <summary>The papers a board shows, oldest first: signature, edits and text without markup.</summary>
        string Papers(BlockPos pos)
        {
            var be = host.Server.GetNoticeBoardEntity(pos);
            if (be == null) return "no board there";
            var lines = be.Papers.Select((m, i) => (i + 1) + ". " + new NoticeBoard.Database.SQLiteHandler().SignatureOf(m) + ", " + m.Edits + " edit(s): "
                + System.Text.RegularExpressions.Regex.Replace(m.Text.Replace("<br>", " | "), "<[^>]*>", ""));
            return string.Join("\n", lines) is { Length: > 0 } s ? s : "(no paper)";
        }

        string Inventory(string name)
        {
            var p = Server(name);
            var sb = new StringBuilder();
            void List(string label, IInventory inv)
            {
                var items = inv.Where(s => !s.Empty).Select(s => s.StackSize + "x " + s.Itemstack.Collectible.Code + " \"" + s.Itemstack.GetName() + "\"");
                sb.Append(label).Append(": ").AppendLine(string.Join(", ", items));
            }
            List("hotbar", p.GetOwnInventory("hotbar"));
            List("backpack", p.GetOwnInventory("backpack"));
            List("left hand", p.Data.LeftHand);
            foreach (var o in p.Opened.Values) List("open " + o.InventoryID, o);
            return sb.ToString().TrimEnd();
        }

        /// <summary>The salarycoin purse of a player: read, or set when a number is given.</summary>
        string Purse(string name, int? set)
        {
            var coin = host.Server.GetModSystem<SalaryCoin.SalaryCoinModSystem>();
            if (coin == null || !coin.Active) return "salarycoin is not enabled";
            var uid = Server(name).PlayerUID;
            if (set != null) coin.SetBalance(uid, set.Value);
            // the purse screen: the balance, then the lines other mods add (key TAB args)
            return string.Join("\n", coin.Summary(uid).Select(l => l.Split('\t')).Prepend(new[] { "", name + " holds " + coin.GetBalance(uid) })
                .Select(l => l[0].Length == 0 ? l[1] : Config.Lang.Get(l[0], l[1..])));
        }
    }
}
