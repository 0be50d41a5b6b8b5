// Stand-in for the Vintage Story API (Vintagestory.API.Common.Entities and GameContent bits), written for this
// mod: entities with a code, a position, watched attributes and behaviours; players' entities with a left hand.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public abstract class EntityBehavior
    {
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        public Entity entity;
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        public EntitySidedProperties Server = new EntitySidedProperties();
    }

    public class EntitySidedProperties
    {
        /// <summary>The behaviours as declared in the entity type's JSON.</summary>
        public JsonObject[] BehaviorsAsJsonObj = System.Array.Empty<JsonObject>();
    }

    public class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public ICoreAPI Api;
        public EntityPos Pos = new EntityPos();
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public List<EntityBehavior> SidedBehaviors = new List<EntityBehavior>();
        public bool Alive = true;

        public T GetBehavior<T>() where T : EntityBehavior => SidedBehaviors.OfType<T>().FirstOrDefault();
    }

    public class EntityControls
    {
        public bool ShiftKey;
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public ItemSlot LeftHandItemSlot;
    }

    public class EntityPlayer : EntityAgent
    {
        public Vec3d LocalEyePos = new Vec3d(0, 1.7, 0);
        public IPlayer Player;
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumDamageSource { Internal, Entity, Player }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>The name shown over an entity's head.</summary>
    public class EntityBehaviorNameTag : EntityBehavior
    {
        public EntityBehaviorNameTag(Entity entity) : base(entity) { }
        public string DisplayName
        {
            get => entity.WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");
            set => entity.WatchedAttributes.GetOrAddTreeAttribute("nametag").SetString("name", value);
        }
    }

    /// <summary>A paper item that can be rolled up: held and used like any item here.</summary>
    public class ItemRollable : Item { }

    public class Waypoint
    {
        public Vec3d Position = new Vec3d();
        public string Title = "", Icon = "circle", OwningPlayerUid = "";
    }

    public abstract class MapLayer { }

    public class WaypointMapLayer : MapLayer
    {
        public List<Waypoint> Waypoints = new List<Waypoint>();
    }

    /// <summary>The world map: its layers, the waypoints among them.</summary>
    public class WorldMapManager : ModSystem
    {
        public List<MapLayer> MapLayers = new List<MapLayer> { new WaypointMapLayer() };

        /// <summary>`/waypoint addati ICON X Y Z PINNED COLOR TITLE`, X and Z counted from the spawn, as the game's map shows them.</summary>
        public override void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api)
        {
            var p = api.ChatCommands.Parsers;
            api.ChatCommands.Create("waypoint").BeginSubCommand("addati")
                .WithArgs(p.Word("icon"), p.Int("x"), p.Int("y"), p.Int("z"), p.Word("pinned"), p.Word("color"), p.Word("title"))
                .HandleWith(args =>
                {
                    var spawn = api.World.DefaultSpawnPosition;
                    var wp = new Waypoint { Icon = (string)args[0], Title = (string)args[6], OwningPlayerUid = args.Caller.Player?.PlayerUID ?? "",
                        Position = new Vec3d(spawn.X + (int)args[1], (int)args[2], spawn.Z + (int)args[3]) };
                    MapLayers.OfType<WaypointMapLayer>().First().Waypoints.Add(wp);
                    return TextCommandResult.Success("Waypoint " + wp.Title + " added");
                });
        }
    }
}
