using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ContratsGages;

/// <summary>
/// The mod's entry point: registers the paper item, the treasury and tronc block entities and the network
/// channel on both sides, then starts the server half (with its config) or the client half.
/// </summary>
public class CgMod : ModSystem
{
    public const string ConfigFile = "contratsgages.json";
    public const string Channel = "contratsgages";

    public CgServer Server { get; private set; }
    public CgClient Client { get; private set; }

    public override void Start(ICoreAPI api)
    {
        // Start runs on both sides, so both register the same message types in the same order, as
        // the channel requires.
        api.RegisterItemClass("ItemCgPaper", typeof(ItemCgPaper));
        api.RegisterBlockEntityClass("CgTreasury", typeof(BlockEntityCgTreasury));
        api.RegisterBlockEntityClass("CgTronc", typeof(BlockEntityCgTronc));
        api.Network.RegisterChannel(Channel).RegisterMessageType<CgRequest>().RegisterMessageType<CgResponse>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        CgConfig config = null;
        // A config that cannot be read gives defaults but is not rewritten, so the file stays on
        // disk for the admin to fix.
        try { config = api.LoadModConfig<CgConfig>(ConfigFile); }
        catch (System.Exception e) { api.Logger.Error("[ContratsGages] Could not read {0}, using the defaults: {1}", ConfigFile, e.Message); config = new CgConfig(); }
        // Only a missing config gets the defaults written out.
        if (config == null)
        {
            config = new CgConfig();
            api.StoreModConfig(config, ConfigFile);
        }
        Server = new CgServer(api, config);
    }

    public override void StartClientSide(ICoreClientAPI api) => Client = new CgClient(api);

    /// <summary>Sends a response to one player, as <see cref="CgServer.Send"/> does.</summary>
    public static void SendTo(ICoreServerAPI sapi, IServerPlayer player, string action, object payload)
        => sapi.Network.GetChannel(Channel).SendPacket(new CgResponse { Action = action, Json = JsonUtil.ToString(payload) }, player);

    public override void Dispose()
    {
        // Only one side is ever started, so either property may be null.
        Server?.Dispose();
        Client?.Dispose();
    }
}
