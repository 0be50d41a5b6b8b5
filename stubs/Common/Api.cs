// Stand-in for the Vintage Story API (Vintagestory.API.Common, .Server, .Client), written for this mod: the
// interfaces the mod is handed by the game; stubs/Host/ implements them over one shared world.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// The game's API is declared here as bare interfaces and hook base classes, most of which
    /// carry no logic. Block entity saving and land claims are simpler than the game's, as noted
    /// below.
    /// </summary>
    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        float HoursPerDay { get; }
        int DaysPerMonth { get; }
    }

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        bool IsModEnabled(string modID);
    }

    public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, IAttribute data);

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null);
        void PushEvent(string eventName, IAttribute data = null);
    }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType<T>();
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface IBlockAccessor
    {
        BlockEntity GetBlockEntity(BlockPos position);
        object GetChunkAtBlockPos(BlockPos pos);
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        IGameCalendar Calendar { get; }
        IBlockAccessor BlockAccessor { get; }
        long ElapsedMilliseconds { get; }
        Random Rand { get; }
        EntityPos DefaultSpawnPosition { get; }
        IPlayer[] AllOnlinePlayers { get; }
        List<EntityProperties> EntityTypes { get; }
        IList<CollectibleObject> Collectibles { get; }
        Item GetItem(AssetLocation code);
        Block GetBlock(AssetLocation code);
        IPlayer PlayerByUid(string uid);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
    }

    public interface IPlayerRole
    {
        string Code { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        IInventory GetOwnInventory(string className);
        void OpenInventory(IInventory inventory);
        void CloseInventory(IInventory inventory);
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerRole Role { get; }
        IPlayerInventoryManager InventoryManager { get; }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        INetworkAPI Network { get; }
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    /// <summary>Something placed at a block position that keeps its own state.</summary>
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;

        public virtual void Initialize(ICoreAPI api) { Api = api; }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        /// <summary>
        /// This does nothing here; the game's marks the block entity so that it is saved and its
        /// data is sent to clients.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false) { }
        /// <summary>On the server: a packet the block entity's copy on a player's client sent.</summary>
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        /// <summary>On a client: a packet the block entity on the server sent.</summary>
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
    }

    public enum EnumBlockEntityPacketId { Open = 1000, Close = 1001 }

    /// <summary>What a block does beyond its type: the game's own behaviors, named in a block type's "behaviors".</summary>
    public abstract class BlockBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) { this.block = block; }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    }

    /// <summary>A block entity holding an inventory that players open and close.</summary>
    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public virtual string InventoryClassName => "container";

        /// <summary>As the game's: the inventory, made with the block entity, gets its id and api here.</summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        }

        /// <summary>As the game's: a broken container drops what it holds.</summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
    }
}

namespace Vintagestory.API.Server
{
    using Vintagestory.API.Common;

    public enum EnumClientState { Offline, Connecting, Connected, Playing, Queued }
    public enum EnumChatType { Notification, CommandSuccess, CommandError, OthersMessage, OwnMessage }
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public enum EnumWorldAccessResponse { Granted, NotEnoughPrivileges, LandClaimed, DeniedByMod }

    public static class Privilege
    {
        public const string chat = "chat";
        public const string controlserver = "controlserver";
    }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void EntityDeathDelegate(Entity entity, DamageSource damageSource);

    public interface IServerPlayer : IPlayer
    {
        string LanguageCode { get; }
        EnumClientState ConnectionState { get; }
        bool HasPrivilege(string privilegeCode);
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface IServerEventAPI : IEventAPI
    {
        event Action SaveGameLoaded;
        event Action GameWorldSave;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event EntityDeathDelegate OnEntityDeath;
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null);
    }

    public class LandClaim
    {
        public string OwnedByPlayerUid = "";
        public List<string> Members = new List<string>();
        public BlockPos Start, End;
        /// <summary>
        /// A claim is one box from Start to End with both ends included, so Start 0,0,0 and End
        /// 9,9,9 contain 9,9,9. The game's claim holds a list of areas instead.
        /// </summary>
        public bool Contains(BlockPos pos) => pos.X >= Start.X && pos.X <= End.X && pos.Y >= Start.Y && pos.Y <= End.Y && pos.Z >= Start.Z && pos.Z <= End.Z;
    }

    public interface ILandClaimAPI
    {
        LandClaim[] Get(BlockPos pos);
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        ILandClaimAPI Claims { get; }
    }

    public interface ISaveGame
    {
        byte[] GetData(string name);
        void StoreData(string name, byte[] value);
    }

    public interface IWorldManagerAPI
    {
        ISaveGame SaveGame { get; }
    }

    public interface IPermissionManager
    {
        void RegisterPrivilege(string code, string shortdescription, bool adminAutoGrant = true);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        IWorldManagerAPI WorldManager { get; }
        IPermissionManager Permissions { get; }
        IChatCommandApi ChatCommands { get; }
    }
}
