// Stand-in for the Vintage Story game host, written for this mod: starts a server and one client per joining
// player over one shared world, loads the mods the way the game does, loads item, block and lang assets,
// delivers network packets, runs the clock and the chat commands, and restarts from the savegame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Host
{
    /// <summary>
    /// Drives one server, and one client per joined player, from a single shared HostState. Start
    /// and Join each build their side's mod systems through Load. Packets queued with Enqueue and
    /// clients' main-thread tasks run only when Pump is called. Advance moves the clock from one
    /// due tick listener to the next. Restart saves, disposes every mod system, starts the server
    /// again on the same state, points the stacks of players' bags and container block entities at
    /// the new world's items and blocks, and rejoins whoever was online.
    /// </summary>
    public class Host
    {
        /// <summary>Where every log line, chat line and toast goes.</summary>
        public static Action<string> Print = Console.WriteLine;
        /// <summary>Moves the real clock on by so many seconds (the mod's own clock offset, set by the program).</summary>
        public static Action<long> RealShift;

        public readonly HostState State;
        public readonly List<EntityProperties> EntityTypes = new();
        public ServerApi Server { get; private set; }
        readonly Dictionary<string, ClientApi> clients = new();
        readonly Type[] modTypes;
        readonly string[] assetDirs;
        readonly Queue<(string Uid, Action Deliver)> packets = new();

        /// <param name="modTypes">The mod systems, in load order (ExecuteOrder decides among them).</param>
        /// <param name="assetDirs">Folders holding a domain's assets (assets/DOMAIN/lang, itemtypes, blocktypes).</param>
        public Host(Type[] modTypes, string[] assetDirs, string dataDir = null)
        {
            this.modTypes = modTypes;
            this.assetDirs = assetDirs;
            State = new HostState(dataDir);
            DeclareBaseGame();
        }

        public ClientApi ClientOf(string uid) => clients.TryGetValue(uid, out var c) ? c : null;
        public ClientApi Client(string name) => State.Players.TryGetValue(name, out var p) ? ClientOf(p.Uid) : null;
        public PlayerData Player(string name) => State.Players.TryGetValue(name, out var p) ? p : null;
        public IEnumerable<ClientApi> Clients => clients.Values;
        public T ServerMod<T>() where T : ModSystem => Server.GetModSystem<T>();

        // ------------------------------------------------------------------ start

        /// <summary>Starts the server and loads the world (SaveGameLoaded).</summary>
        public void Start()
        {
            Server = new ServerApi(this);
            Load(Server, EnumAppSide.Server);
            Server.Events.FireSaveGameLoaded();
            foreach (var be in State.BlockEntities.Values.ToList()) be.Initialize(Server);
        }

        void Load(HostApiBase api, EnumAppSide side)
        {
            // Each mod system gets only Start, AssetsFinalize and StartServerSide or
            // StartClientSide here, whereas the game also calls StartPre and AssetsLoaded on every
            // mod system.
            var mods = modTypes.Select(t => (ModSystem)Activator.CreateInstance(t)).Where(m => m.ShouldLoad(side))
                .OrderBy(m => m.ExecuteOrder()).ToList();
            api.Mods.AddRange(mods);
            foreach (var m in mods) m.Start(api);
            LoadAssets(api);
            foreach (var m in mods) m.AssetsFinalize(api);
            foreach (var m in mods)
            {
                if (api is ServerApi sapi) m.StartServerSide(sapi);
                else m.StartClientSide((ClientApi)api);
            }
        }

        void LoadAssets(HostApiBase api)
        {
            var world = (HostWorld)api.World;
            foreach (var (code, attrs) in baseItems.Where(b => State.EnabledMods.Contains(b.Code.Domain))) world.Items[code] = new Item { Code = code, Attributes = new JsonObject(attrs), MaxStackSize = code.Path.StartsWith("coin") ? 999 : 64, CreativeInventoryTabs = new[] { "general" } };
            foreach (var dir in assetDirs)
            foreach (var domainDir in Directory.GetDirectories(dir))
            {
                string domain = Path.GetFileName(domainDir);
                var lang = Path.Combine(domainDir, "lang", "en.json");
                if (File.Exists(lang)) Lang.Load("en", domain, lang);
                foreach (var file in Files(domainDir, "itemtypes"))
                {
                    var json = JObject.Parse(File.ReadAllText(file));
                    var type = api.ItemClasses.GetValueOrDefault((string)json["class"] ?? "Item") ?? typeof(Item);
                    var item = (Item)Activator.CreateInstance(type);
                    Fill(item, domain, json);
                    world.Items[item.Code] = item;
                }
                foreach (var file in Files(domainDir, "blocktypes"))
                {
                    var json = JObject.Parse(File.ReadAllText(file));
                    var block = new Block { EntityClass = (string)json["entityClass"] ?? (string)json["entityclass"] };
                    Fill(block, domain, json);
                    block.BlockBehaviors = (json["behaviors"] ?? new JArray()).Select(b => (BlockBehavior)Activator.CreateInstance(api.BlockBehaviorClasses[(string)b["name"]], block)).ToArray();
                    world.Blocks[block.Code] = block;
                }
            }
            foreach (var c in world.Collectibles) c.OnLoaded(api);
        }

        static IEnumerable<string> Files(string domainDir, string folder)
            => Directory.Exists(Path.Combine(domainDir, folder)) ? Directory.GetFiles(Path.Combine(domainDir, folder), "*.json", SearchOption.AllDirectories) : Array.Empty<string>();

        static void Fill(CollectibleObject c, string domain, JObject json)
        {
            c.Code = new AssetLocation(domain, (string)json["code"]);
            c.MaxStackSize = (int?)json["maxstacksize"] ?? 64;
            c.Attributes = new JsonObject(json["attributes"]);
            c.CreativeInventoryTabs = (json["creativeinventory"] as JObject)?.Properties().Select(p => p.Name).ToArray();
        }

        // ------------------------------------------------------------------ the base game's own things

        readonly List<(AssetLocation Code, JToken Attributes)> baseItems = new();

        /// <summary>The few base-game items, creatures and names the host declares.</summary>
        void DeclareBaseGame()
        {
            void Item(string code, string name, JToken attrs = null)
            {
                baseItems.Add((new AssetLocation(code), attrs));
                var loc = new AssetLocation(code);
                Lang.Set("en", loc.Domain + ":item-" + loc.Path, name);
            }
            Item("game:gear-rusty", "Rusty gear");
            Item("game:inkandquill", "Ink and quill", new JObject { ["writingTool"] = true });
            Item("game:flint", "Flint");
            Item("game:ingot-copper", "Copper ingot");
            Item("game:ingot-iron", "Iron ingot");
            Item("game:redmeat-raw", "Raw red meat");
            Item("game:hide-raw-small", "Small raw hide");
            Item("game:hide-raw-large", "Large raw hide");
            Item("game:firewood", "Firewood");
            foreach (var v in new[] { 1, 5, 10, 50, 100, 500, 1000 }) Item("anycoin:coin-" + v, v + "-coin");
            foreach (var code in new[] { "wolf-eurasian-adult-male", "wolf-eurasian-adult-female", "wolf-eurasian-baby", "deer-redbrocket-male", "bear-brown-adult-male", "drifter-normal", "chicken-rooster", "chicken-hen", "player" })
            {
                var props = new EntityProperties { Code = new AssetLocation("game", code) };
                props.Server.BehaviorsAsJsonObj = new[] { new JsonObject(new JObject { ["code"] = "health" }) };
                EntityTypes.Add(props);
                var species = code.Split('-')[0];
                Lang.Set("en", "game:item-creature-" + code, char.ToUpperInvariant(species[0]) + species[1..]);
            }
            foreach (var month in new[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" })
                Lang.Set("en", "game:month-" + month, month);
        }

        /// <summary>Called before Start: coins exist only with the coin mod.</summary>
        public void Enable(string modId) => State.EnabledMods.Add(modId);

        // ------------------------------------------------------------------ players

        public PlayerData Join(string name, bool staff = false)
        {
            if (!State.Players.TryGetValue(name, out var data))
            {
                data = new PlayerData(name);
                data.Entity.EntityId = State.NextEntityId++;
                data.Entity.Pos.SetPos(0, 110, 0);
                State.Players[name] = data;
            }
            if (staff) { data.Role = new HostRole("admin"); data.Privileges.Add("contratsmj"); }
            data.Entity.Api = Server;
            data.State = EnumClientState.Playing;
            data.Entity.Player = Server.PlayerView(data.Uid);
            var capi = new ClientApi(this, data);
            clients[data.Uid] = capi;
            Load(capi, EnumAppSide.Client);
            Server.Events.FireNowPlaying(Server.PlayerView(data.Uid));
            Pump();
            return data;
        }

        public void Leave(string name)
        {
            var data = Player(name);
            if (data == null || data.State != EnumClientState.Playing) return;
            data.State = EnumClientState.Offline;
            Server.Events.FireDisconnect(Server.PlayerView(data.Uid));
            var view = Server.PlayerView(data.Uid);   // the game closes what the player had open
            foreach (var inv in view.Opened.Values.ToList()) view.CloseInventory(inv);
            if (clients.Remove(data.Uid, out var capi)) foreach (var m in capi.Mods) m.Dispose();
            Pump();
        }

        // ------------------------------------------------------------------ network and clock

        public void Enqueue(string uid, Action deliver) => packets.Enqueue((uid, deliver));

        /// <summary>Delivers every waiting packet and main-thread task, those they cause included.</summary>
        public void Pump()
        {
            // Unlike the game, which keeps processing for as long as it runs, delivery stops
            // silently after 10000 packets or tasks, and anything still queued waits for the next
            // Pump.
            for (int guard = 0; guard < 10000; guard++)
            {
                if (packets.Count > 0) { packets.Dequeue().Deliver(); continue; }
                var c = clients.Values.FirstOrDefault(c => c.Events.MainThread.Count > 0);
                if (c == null) return;
                c.Events.MainThread.Dequeue()();
            }
        }

        IEnumerable<HostEvents> AllEvents() => new[] { Server.Events }.Concat(clients.Values.Select(c => c.Events));

        /// <summary>Runs the clock forward: game hours and real milliseconds together, each due listener in turn.</summary>
        public void Advance(long ms)
        {
            long end = State.ElapsedMs + ms;
            double startHours = State.Calendar.TotalHours, startMs = State.ElapsedMs;
            while (true)
            {
                var due = AllEvents().SelectMany(e => e.Timers.Select(t => (e, t))).Where(x => x.t.NextAt <= end)
                    .OrderBy(x => x.t.NextAt).FirstOrDefault();
                if (due.t == null) break;
                Step(due.t.NextAt, startHours, startMs);
                if (due.t.Once) due.e.Timers.Remove(due.t); else due.t.NextAt += due.t.Interval;
                // Each listener receives its fixed interval in seconds as dt, not the time
                // actually measured since its last run as the game passes it. A listener
                // registered at 500 ms is always handed 0.5, even when it falls due during one
                // long Advance.
                due.t.Run(due.t.Interval / 1000f);
                Pump();
            }
            Step(end, startHours, startMs);
        }

        void Step(long at, double startHours, double startMs)
        {
            State.ElapsedMs = Math.Max(State.ElapsedMs, at);
            State.Calendar.TotalHours = startHours + (State.ElapsedMs - startMs) / State.Calendar.MsPerHour;
        }

        public void AdvanceHours(double hours) => Advance((long)(hours * State.Calendar.MsPerHour));

        // ------------------------------------------------------------------ commands

        /// <summary>Runs a chat command as a player, or as the console when <paramref name="name"/> is null.</summary>
        public string RunCommand(string name, string line)
        {
            var words = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var player = name == null ? null : Server.PlayerView(Player(name)?.Uid);
            string answer;
            if (words.Length == 0 || !Server.Commands.TryGetValue(words[0], out var cmd)) answer = "Unknown command " + line;
            else if (player != null && cmd.Privilege != null && !player.HasPrivilege(cmd.Privilege)) answer = "No privilege";
            else answer = cmd.Execute(new Caller { Player = player }, words[1..]).StatusMessage;
            Print?.Invoke("[" + (name ?? "console") + " <- " + words.FirstOrDefault() + "] " + answer);
            Pump();
            return answer;
        }

        // ------------------------------------------------------------------ world

        /// <summary>Places a block with its block entity (a treasury chest, a tronc).</summary>
        public BlockEntity Place(string code, BlockPos pos)
        {
            var block = Server.ServerWorld.GetBlock(new AssetLocation(code)) ?? throw new ArgumentException("Unknown block " + code);
            var be = (BlockEntity)Activator.CreateInstance(Server.BlockEntityClasses[block.EntityClass]);
            be.Pos = pos;
            be.Block = block;
            Server.ServerWorld.PlaceBlockEntity(be);
            be.OnBlockPlaced();
            return be;
        }

        public void Break(BlockPos pos)
        {
            if (!State.BlockEntities.Remove(pos, out var be)) return;
            be.OnBlockBroken();
            be.OnBlockRemoved();
        }

        /// <summary>A creature killed by a player.</summary>
        public void Kill(string name, string entityCode)
        {
            var slayer = Player(name).Entity;
            var victim = new Entity { Code = new AssetLocation(entityCode), EntityId = State.NextEntityId++, Api = Server, Alive = false };
            victim.Pos.SetPos(slayer.Pos.X + 2, slayer.Pos.Y, slayer.Pos.Z);
            Server.Events.FireEntityDeath(victim, new DamageSource { Source = EnumDamageSource.Player, SourceEntity = slayer });
            Pump();
        }

        /// <summary>Saves and starts the server again from the savegame; the players join again.</summary>
        public void Restart()
        {
            Server.Events.FireGameWorldSave();
            foreach (var m in Server.Mods) m.Dispose();
            foreach (var c in clients.Values) foreach (var m in c.Mods) m.Dispose();
            var online = State.Players.Values.Where(p => p.State == EnumClientState.Playing).ToList();
            clients.Clear();
            foreach (var p in online) p.State = EnumClientState.Offline;
            Start();
            // read back from the save, every stack stands for its item or block of the new world
            foreach (var slot in State.Players.Values.SelectMany(p => p.Hotbar.Concat(p.Backpack).Concat(p.LeftHand))
                .Concat(State.BlockEntities.Values.OfType<BlockEntityContainer>().SelectMany(be => be.Inventory)).Where(s => !s.Empty))
                slot.Itemstack.Collectible = (CollectibleObject)Server.ServerWorld.GetItem(slot.Itemstack.Collectible.Code) ?? Server.ServerWorld.GetBlock(slot.Itemstack.Collectible.Code);
            foreach (var p in online) Join(p.Name);
        }

        public void Save() => Server.Events.FireGameWorldSave();
    }
}
