// Stand-in for the Vintage Story game host, written for this mod: the API objects a mod is handed on the server
// and on each client — events and tick listeners, the loopback network through protobuf-net, the mod loader,
// the logger and each side's view of the world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Host
{
    public class HostLogger(string side) : ILogger
    {
        void Log(string level, string format, object[] args)
            => Host.Print?.Invoke("[" + side + " " + level + "] " + (args.Length == 0 ? format : string.Format(format, args)));
        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
    }

    /// <summary>One side's events: tick listeners and callbacks on the host's clock, the event bus, the server's events.</summary>
    public class HostEvents : IServerEventAPI, IClientEventAPI
    {
        public class Timer { public long Id, Interval, NextAt; public Action<float> Run; public bool Once; }
        readonly HostState state;
        public readonly List<Timer> Timers = new();
        readonly List<(EventBusListenerDelegate Handler, double Priority, string Filter)> bus = new();
        public readonly Queue<Action> MainThread = new();
        long nextId = 1;

        public HostEvents(HostState state) { this.state = state; }

        public event Action SaveGameLoaded;
        public event Action GameWorldSave;
        public event PlayerDelegate PlayerNowPlaying;
        public event PlayerDelegate PlayerDisconnect;
        public event EntityDeathDelegate OnEntityDeath;

        public void FireSaveGameLoaded() => SaveGameLoaded?.Invoke();
        public void FireGameWorldSave() => GameWorldSave?.Invoke();
        public void FireNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
        public void FireDisconnect(IServerPlayer p) => PlayerDisconnect?.Invoke(p);
        public void FireEntityDeath(Entity e, DamageSource s) => OnEntityDeath?.Invoke(e, s);

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var t = new Timer { Id = nextId++, Interval = Math.Max(1, millisecondInterval), Run = onGameTick };
            t.NextAt = state.ElapsedMs + t.Interval + initialDelayOffsetMs;
            Timers.Add(t);
            return t.Id;
        }

        public void UnregisterGameTickListener(long listenerId) => Timers.RemoveAll(t => t.Id == listenerId);

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
        {
            var t = new Timer { Id = nextId++, Interval = millisecondDelay, NextAt = state.ElapsedMs + millisecondDelay, Run = onDelayedCallback, Once = true };
            Timers.Add(t);
            return t.Id;
        }

        public void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null)
            => bus.Add((OnEvent, priority, filterByEventName));

        public void PushEvent(string eventName, IAttribute data = null)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var l in bus.Where(l => l.Filter == null || l.Filter == eventName).OrderByDescending(l => l.Priority).ToList())
            {
                l.Handler(eventName, ref handling, data);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
        }

        public void EnqueueMainThreadTask(Action action, string code) => MainThread.Enqueue(action);
    }

    public class HostChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly Host host;
        readonly string playerUid; // null on the server
        readonly Dictionary<Type, Delegate> handlers = new();
        public readonly HashSet<Type> Types = new();

        public HostChannel(Host host, string name, string playerUid) { this.host = host; ChannelName = name; this.playerUid = playerUid; }
        public string ChannelName { get; }

        public INetworkChannel RegisterMessageType<T>() { Types.Add(typeof(T)); return this; }
        public IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler) { handlers[typeof(T)] = handler; return this; }
        public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler) { handlers[typeof(T)] = handler; return this; }

        static byte[] Pack<T>(T message)
        {
            var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, message);
            return ms.ToArray();
        }

        void Check(Type type)
        {
            if (!Types.Contains(type)) throw new InvalidOperationException("Message type " + type.Name + " is not registered on channel " + ChannelName);
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            Check(typeof(T));
            var bytes = Pack(message);
            foreach (var p in players) host.Enqueue(p.PlayerUID, () => host.ClientOf(p.PlayerUID)?.Channel(ChannelName).Receive(typeof(T), bytes, null));
        }

        public void SendPacket<T>(T message)
        {
            Check(typeof(T));
            var bytes = Pack(message);
            string uid = playerUid;
            host.Enqueue(null, () => host.Server.Channel(ChannelName).Receive(typeof(T), bytes, host.Server.PlayerView(uid)));
        }

        /// <summary>Unpacks a packet and hands it to this side's handler.</summary>
        public void Receive(Type type, byte[] bytes, IServerPlayer from)
        {
            var msg = ProtoBuf.Serializer.NonGeneric.Deserialize(type, new MemoryStream(bytes));
            if (!handlers.TryGetValue(type, out var h)) return;
            if (from != null) h.DynamicInvoke(from, msg); else h.DynamicInvoke(msg);
        }
    }

    /// <summary>What the server and the clients share of an API object.</summary>
    public abstract class HostApiBase : ICoreAPI, IModLoader, INetworkAPI
    {
        public readonly Host Host;
        public readonly HostEvents Events;
        public readonly List<ModSystem> Mods = new();
        readonly Dictionary<string, HostChannel> channels = new();
        public readonly Dictionary<string, Type> ItemClasses = new() { ["Item"] = typeof(Item) };
        public readonly Dictionary<string, Type> BlockEntityClasses = new();
        /// <summary>The block behaviors the base game registers.</summary>
        public readonly Dictionary<string, Type> BlockBehaviorClasses = new() { ["Container"] = typeof(GameContent.BlockBehaviorContainer) };

        protected HostApiBase(Host host, EnumAppSide side)
        {
            Host = host;
            Side = side;
            Events = new HostEvents(host.State);
            Logger = new HostLogger(side == EnumAppSide.Server ? "Server" : "Client");
        }

        public EnumAppSide Side { get; }
        public ILogger Logger { get; }
        public IModLoader ModLoader => this;
        public abstract IWorldAccessor World { get; }
        public IEventAPI Event => Events;
        public INetworkAPI Network => this;
        protected abstract string PlayerUid { get; }

        /// <summary>
        /// withInheritance is ignored, so a subclass of T is always found; in the game, false takes
        /// only a system of exactly that type.
        /// </summary>
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem => Mods.OfType<T>().FirstOrDefault();
        public bool IsModEnabled(string modID) => Host.State.EnabledMods.Contains(modID);

        public INetworkChannel RegisterChannel(string channelName) => Channel(channelName);
        public HostChannel Channel(string name)
        {
            if (!channels.TryGetValue(name, out var c)) channels[name] = c = new HostChannel(Host, name, PlayerUid);
            return c;
        }

        public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => BlockEntityClasses[className] = blockentityType;

        public T LoadModConfig<T>(string filename)
        {
            var path = Path.Combine(Host.State.ConfigDir, filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            Directory.CreateDirectory(Host.State.ConfigDir);
            File.WriteAllText(Path.Combine(Host.State.ConfigDir, filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }
    }

    /// <summary>One side's world: that side's item and block types over the host's shared state.</summary>
    public class HostWorld : IServerWorldAccessor, IClientWorldAccessor, IBlockAccessor
    {
        readonly HostApiBase api;
        readonly HostState state;
        public readonly Dictionary<AssetLocation, Item> Items = new();
        public readonly Dictionary<AssetLocation, Block> Blocks = new();
        public IClientPlayer Player { get; set; }

        public HostWorld(HostApiBase api, HostState state) { this.api = api; this.state = state; }

        public ICoreAPI Api => api;
        public IGameCalendar Calendar => state.Calendar;
        public IBlockAccessor BlockAccessor => this;
        public long ElapsedMilliseconds => state.ElapsedMs;
        /// <summary>
        /// The seed is fixed at 1, so each side's draws repeat the same way on every run; the
        /// game's world random is not seeded like this.
        /// </summary>
        public Random Rand { get; } = new Random(1);
        /// <summary>
        /// This is fixed at 0, 110, 0 for every world; in the game, the default spawn comes from
        /// the world being played.
        /// </summary>
        public EntityPos DefaultSpawnPosition { get; } = new EntityPos { X = 0, Y = 110, Z = 0 };
        public List<EntityProperties> EntityTypes => api.Host.EntityTypes;
        public IList<CollectibleObject> Collectibles => Items.Values.Cast<CollectibleObject>().Concat(Blocks.Values).ToList();
        public ILandClaimAPI Claims => state.Claims;

        public IPlayer[] AllOnlinePlayers => state.Players.Values.Where(p => p.State == EnumClientState.Playing)
            .Select(p => (IPlayer)api.Host.Server.PlayerView(p.Uid)).ToArray();
        public IPlayer PlayerByUid(string uid) => api.Host.Server.PlayerView(uid);

        public Item GetItem(AssetLocation code) => code != null && Items.TryGetValue(code, out var i) ? i : null;
        public Block GetBlock(AssetLocation code) => code != null && Blocks.TryGetValue(code, out var b) ? b : null;

        /// <summary>
        /// No sound plays: only the sound's code goes into the shared sound list, and position,
        /// pitch, range and volume are ignored, in this overload as in the next.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => state.Sounds.Add(location.ToString());
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => state.Sounds.Add(location.ToString());

        /// <summary>
        /// No item entity enters the world: the stack and position are only recorded in the shared
        /// dropped list and printed, and the velocity is ignored.
        /// </summary>
        public void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            state.Dropped.Add((itemstack, position));
            Host.Print?.Invoke("[world] dropped " + itemstack + " at " + position);
        }

        readonly Dictionary<BlockPos, (BlockEntity Of, BlockEntity Mine)> own = new();

        /// <summary>On a client, its own copy of the server's block entity, made as the game makes it from the chunk's data; a
        /// container's slots are kept in step with the server's, as the game sends them.</summary>
        public BlockEntity GetBlockEntity(BlockPos position)
        {
            if (position == null || !state.BlockEntities.TryGetValue(position, out var be)) return null;
            if (api.Side == EnumAppSide.Server) return be;
            if (own.TryGetValue(position, out var copy) && copy.Of == be) return copy.Mine;
            var mine = (BlockEntity)Activator.CreateInstance(be.GetType());
            mine.Pos = be.Pos.Copy();
            mine.Block = GetBlock(be.Block?.Code);
            own[position] = (be, mine);
            mine.Initialize(api);
            if (be is BlockEntityContainer from && mine is BlockEntityContainer to)
            {
                for (int i = 0; i < from.Inventory.Count; i++) to.Inventory[i].Itemstack = from.Inventory[i].Itemstack?.Clone();
                from.Inventory.SlotModified += i => { if (i >= 0) to.Inventory[i].Itemstack = from.Inventory[i].Itemstack?.Clone(); };
            }
            return mine;
        }
        /// <summary>
        /// Any loaded position gives the host's shared state, not a chunk, so a caller can only
        /// test the result against null; the game returns the chunk itself.
        /// </summary>
        public object GetChunkAtBlockPos(BlockPos pos) => state.Unloaded.Contains(pos) ? null : state;

        /// <summary>Puts a block entity at its position and starts it.</summary>
        public void PlaceBlockEntity(BlockEntity be)
        {
            state.BlockEntities[be.Pos] = be;
            be.Initialize(api);
        }
    }

    public class ServerApi : HostApiBase, ICoreServerAPI, IServerNetworkAPI, IWorldManagerAPI, IPermissionManager, IChatCommandApi
    {
        public readonly HostWorld ServerWorld;
        public readonly Dictionary<string, ChatCommand> Commands = new();
        public readonly Dictionary<string, string> PrivilegeDescriptions = new();
        readonly Dictionary<string, HostPlayer> views = new();

        public ServerApi(Host host) : base(host, EnumAppSide.Server) { ServerWorld = new HostWorld(this, host.State); }

        protected override string PlayerUid => null;
        public override IWorldAccessor World => ServerWorld;
        IServerWorldAccessor ICoreServerAPI.World => ServerWorld;
        IServerEventAPI ICoreServerAPI.Event => Events;
        IServerNetworkAPI ICoreServerAPI.Network => this;
        public IServerNetworkChannel GetChannel(string channelName) => Channel(channelName);
        /// <summary>
        /// The packet goes through the host's queue straight to that player's client copy of the
        /// block entity, not over a network; nothing arrives when the host finds no client for the
        /// player.
        /// </summary>
        public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null)
            => Host.Enqueue(player.PlayerUID, () => Host.ClientOf(player.PlayerUID)?.ClientWorld.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data));
        public IWorldManagerAPI WorldManager => this;
        public ISaveGame SaveGame => Host.State.SaveGame;
        public IPermissionManager Permissions => this;
        public IChatCommandApi ChatCommands => this;
        public CommandArgumentParsers Parsers { get; } = new();

        public HostPlayer PlayerView(string uid)
        {
            if (uid == null || !Host.State.Players.TryGetValue(Host.State.Players.Values.FirstOrDefault(p => p.Uid == uid)?.Name ?? "", out var data)) return null;
            if (!views.TryGetValue(uid, out var v)) views[uid] = v = new HostPlayer(data);
            return v;
        }

        /// <summary>
        /// Only the description is stored and adminAutoGrant is ignored, whereas the game grants
        /// the privilege to admin roles when that flag is true.
        /// </summary>
        public void RegisterPrivilege(string code, string shortdescription, bool adminAutoGrant = true) => PrivilegeDescriptions[code] = shortdescription;

        public IChatCommand Create(string commandName)
        {
            var cmd = new ChatCommand(commandName, null);
            Commands[commandName] = cmd;
            return cmd;
        }
    }

    public class ClientApi : HostApiBase, ICoreClientAPI, IClientNetworkAPI
    {
        public readonly HostWorld ClientWorld;
        public readonly HostPlayer PlayerView;
        public readonly Dictionary<string, Action<LinkTextComponent>> LinkProtocols = new();
        public readonly List<string> Shown = new();

        public ClientApi(Host host, PlayerData player) : base(host, EnumAppSide.Client)
        {
            PlayerView = new HostPlayer(player);
            ClientWorld = new HostWorld(this, host.State) { Player = PlayerView };
            Gui = new GuiApi(this);
            Input = new InputApi(this);
            Render = new RenderApi(this);
        }

        protected override string PlayerUid => PlayerView.PlayerUID;
        public override IWorldAccessor World => ClientWorld;
        IClientWorldAccessor ICoreClientAPI.World => ClientWorld;
        IClientNetworkAPI ICoreClientAPI.Network => this;
        IClientEventAPI ICoreClientAPI.Event => Events;
        public IGuiAPI Gui { get; }
        public IInputAPI Input { get; }
        public IRenderAPI Render { get; }
        public IClientNetworkChannel GetChannel(string channelName) => Channel(channelName);
        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
            => Host.Enqueue(null, () => Host.Server.ServerWorld.GetBlockEntity(pos)?.OnReceivedClientPacket(Host.Server.PlayerView(PlayerUid), packetId, data));
        /// <summary>Slot grids send no packets here: the host moves stacks into the server's inventory itself (escrow, put, take).</summary>
        public void SendPacketClient(object packet) { }

        /// <summary>
        /// Nothing is drawn on screen: in-game errors, discoveries and chat lines are only
        /// collected in Shown and printed with the player's name.
        /// </summary>
        void Show(string kind, string text)
        {
            Shown.Add(kind + ": " + text);
            Host.Print?.Invoke("[" + PlayerView.PlayerName + " " + kind + "] " + text);
        }

        public void TriggerIngameError(object sender, string errorCode, string text) => Show("error", text);
        public void TriggerIngameDiscovery(object sender, string errorCode, string text) => Show("toast", text);
        public void SendChatMessage(string message)
        {
            Show("says", message);
            // The message reaches no other player or chat group; only a line that starts with a
            // slash goes on, to the host's command runner.
            if (message.StartsWith("/")) Host.RunCommand(PlayerView.PlayerName, message);
        }
        public void RegisterLinkProtocol(string protocolname, Action<LinkTextComponent> onLinkClicked) => LinkProtocols[protocolname] = onLinkClicked;
    }
}
