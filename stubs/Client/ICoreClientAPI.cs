// Stand-in for the Vintage Story client API (Vintagestory.API.Client), written for this mod: what a client mod is
// handed; stubs/Host/ClientApi.cs implements it for each player.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Declares the client-side interfaces that a client mod is handed. The game's EnumEntityAction
    /// lists many more actions, such as moving and jumping, so these four take different numeric
    /// values here.
    /// </summary>
    public enum EnumEntityAction { InWorldLeftMouseDown, InWorldRightMouseDown, Sneak, Sprint }
    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
}

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer
    {
        BlockSelection CurrentBlockSelection { get; }
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public interface IClientEventAPI : IEventAPI
    {
        void EnqueueMainThreadTask(Action action, string code);
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        IClientNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
        /// <summary>An inventory packet from a slot grid.</summary>
        void SendPacketClient(object packet);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        new IClientWorldAccessor World { get; }
        new IClientNetworkAPI Network { get; }
        new IClientEventAPI Event { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
        void TriggerIngameDiscovery(object sender, string errorCode, string text);
        void SendChatMessage(string message);
        void RegisterLinkProtocol(string protocolname, Action<LinkTextComponent> onLinkClicked);
    }
}
