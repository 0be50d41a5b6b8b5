// Stand-in for the Vintage Story game host, written for this mod: what outlives a server restart — the
// calendar, the save store, the players' characters and bags, block entities, claims — and the clock that
// drives every side's tick listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Host
{
    /// <summary>The game calendar: game hours advance with the host's clock.</summary>
    public class HostCalendar : IGameCalendar
    {
        public double TotalHours { get; set; } = 24;
        public float HoursPerDay { get; set; } = 24;
        public int DaysPerMonth { get; set; } = 9;
        /// <summary>Real milliseconds one game hour lasts (the game's default: a day in 48 minutes).</summary>
        public double MsPerHour = 120000;
    }

    /// <summary>The save store: named byte arrays, kept in memory and, when a folder is given, on disk.</summary>
    public class HostSaveGame : ISaveGame
    {
        readonly Dictionary<string, byte[]> data = new();
        readonly string dir;

        public HostSaveGame(string dir)
        {
            this.dir = dir;
            if (dir == null || !System.IO.Directory.Exists(dir)) return;
            foreach (var f in System.IO.Directory.GetFiles(dir, "*.bin"))
                data[System.IO.Path.GetFileNameWithoutExtension(f)] = System.IO.File.ReadAllBytes(f);
        }

        public byte[] GetData(string name) => data.TryGetValue(name, out var b) ? b : null;

        public void StoreData(string name, byte[] value)
        {
            data[name] = value;
            if (dir == null) return;
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".bin"), value);
        }
    }

    public class HostRole(string code) : IPlayerRole
    {
        public string Code => code;
    }

    /// <summary>A character: its account, entity, bags and rights, shared by its server and client views.</summary>
    public class PlayerData
    {
        public string Uid, Name, Lang = "en";
        public HostRole Role = new("suplayer");
        public HashSet<string> Privileges = new() { Privilege.chat };
        public EnumClientState State = EnumClientState.Offline;
        public EntityPlayer Entity = new();
        public InventoryGeneric Hotbar, Backpack, LeftHand;
        public int ActiveSlot;
        public readonly List<string> Chat = new();

        public PlayerData(string name)
        {
            Name = name;
            Uid = "uid-" + name.ToLowerInvariant();
            Hotbar = new InventoryGeneric(10, "hotbar-" + Uid, null);
            Backpack = new InventoryGeneric(16, "backpack-" + Uid, null);
            LeftHand = new InventoryGeneric(1, "lefthand-" + Uid, null);
            Entity.Code = new AssetLocation("game:player");
            Entity.LeftHandItemSlot = LeftHand[0];
            Entity.SidedBehaviors.Add(new GameContent.EntityBehaviorNameTag(Entity));
        }
    }

    /// <summary>One side's view of a character (the server's or a client's), with that side's open inventories.</summary>
    public class HostPlayer : IServerPlayer, Client.IClientPlayer, IPlayerInventoryManager
    {
        public readonly PlayerData Data;
        public readonly Dictionary<string, IInventory> Opened = new();
        public BlockSelection CurrentBlockSelection { get; set; }

        public HostPlayer(PlayerData data) { Data = data; }

        public string PlayerUID => Data.Uid;
        public string PlayerName => Data.Name;
        public string LanguageCode => Data.Lang;
        public EntityPlayer Entity => Data.Entity;
        public IPlayerRole Role => Data.Role;
        public EnumClientState ConnectionState => Data.State;
        public IPlayerInventoryManager InventoryManager => this;
        public bool HasPrivilege(string privilegeCode) => Data.Privileges.Contains(privilegeCode);

        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            Data.Chat.Add(message);
            Host.Print?.Invoke("[chat " + Data.Name + "] " + message);
        }

        public ItemSlot ActiveHotbarSlot => Data.Hotbar[Data.ActiveSlot];

        public IInventory GetOwnInventory(string className) => className switch
        {
            Config.GlobalConstants.hotBarInvClassName => Data.Hotbar,
            Config.GlobalConstants.backpackInvClassName => Data.Backpack,
            _ => null,
        };

        public void OpenInventory(IInventory inventory)
        {
            Opened[inventory.InventoryID] = inventory;
            (inventory as InventoryBase)?.Open(this);
        }
        public void CloseInventory(IInventory inventory)
        {
            if (Opened.Remove(inventory.InventoryID)) (inventory as InventoryBase)?.Close(this);
        }

        /// <summary>Merges into the hotbar then the backpack; what does not fit stays in the stack.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            int before = itemstack.StackSize;
            var source = new DummySlot(itemstack);
            foreach (var inv in new[] { Data.Hotbar, Data.Backpack })
            {
                while (!source.Empty)
                {
                    var best = inv.GetBestSuitedSlot(source);
                    if (best.slot == null || source.TryPutInto(null, best.slot, source.StackSize) <= 0) break;
                    best.slot.MarkDirty();
                }
            }
            itemstack.StackSize = source.Empty ? 0 : source.Itemstack.StackSize;
            return itemstack.StackSize < before;
        }
    }

    public class HostClaims : ILandClaimAPI
    {
        public readonly List<LandClaim> All = new();
        public LandClaim[] Get(BlockPos pos) => All.Where(c => c.Contains(pos)).ToArray();
        public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
            => Get(pos).All(c => c.OwnedByPlayerUid == player.PlayerUID || c.Members.Contains(player.PlayerUID))
                ? EnumWorldAccessResponse.Granted : EnumWorldAccessResponse.LandClaimed;
    }

    /// <summary>Everything of the world that a restart keeps.</summary>
    public class HostState
    {
        public readonly HostCalendar Calendar = new();
        public readonly HostSaveGame SaveGame;
        public readonly string ConfigDir;
        public readonly Dictionary<string, PlayerData> Players = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
        public readonly HashSet<BlockPos> Unloaded = new();
        public readonly HostClaims Claims = new();
        public readonly List<(ItemStack Stack, Vec3d Pos)> Dropped = new();
        public readonly List<string> Sounds = new();
        public readonly HashSet<string> EnabledMods = new() { "game", "noticeboard", "contratsgages" };
        /// <summary>The game has been running a moment when anyone joins.</summary>
        public long ElapsedMs = 10000;
        public long NextEntityId = 1;

        public HostState(string dataDir)
        {
            SaveGame = new HostSaveGame(dataDir == null ? null : System.IO.Path.Combine(dataDir, "save"));
            ConfigDir = dataDir == null ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cg-config-" + Guid.NewGuid().ToString("N")) : System.IO.Path.Combine(dataDir, "ModConfig");
        }
    }
}
