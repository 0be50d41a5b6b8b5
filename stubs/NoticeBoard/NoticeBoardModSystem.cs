// Stand-in for the NoticeBoard mod's mod system (boards and papers kept in memory, saved with the savegame), a stand-in written for Contrats & Gages.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using NoticeBoard.BlockType;
using NoticeBoard.Database;
using NoticeBoard.Extensions;
using NoticeBoard.Utils;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace NoticeBoard
{
    /// <summary>
    /// The boards' mod system. Its server instance holds the store (boards, papers, players) that every
    /// <see cref="SQLiteHandler"/> works on; the store is saved with the savegame and read back at load,
    /// when the boards' block entities are put back where they stood.
    /// </summary>
    public class NoticeBoardModSystem : ModSystem
    {
        public const string SaveKey = "noticeboard-standin";
        static NoticeBoardModSystem instance;

        public BoardStore Store { get; private set; } = new();
        /// <summary>The board Discord notices sent (see <see cref="DiscordNoticeBridge"/>); lock it to read.</summary>
        public readonly List<DiscordNotice> DiscordNotices = new();
        public ICoreServerAPI Sapi { get; private set; }

        /// <summary>The running server instance, or null.</summary>
        public static NoticeBoardModSystem getModInstance() => instance;

        /// <summary>The database handle; null until the server side has started.</summary>
        public SQLiteHandler getDatabaseHandler() => Sapi == null ? null : new SQLiteHandler(this);

        /// <summary>Before the mods that use the boards.</summary>
        public override double ExecuteOrder() => 0.05;

        public override void Start(ICoreAPI api)
        {
            if (api is not ICoreServerAPI sapi) return;
            Sapi = sapi;
            instance = this;
            sapi.Event.SaveGameLoaded += Load;
            sapi.Event.GameWorldSave += Save;
        }

        public override void Dispose()
        {
            if (instance == this) instance = null;
        }

        void Load()
        {
            byte[] raw = Sapi.WorldManager.SaveGame.GetData(SaveKey);
            if (raw == null || raw.Length == 0) return;
            try
            {
                var loaded = JsonConvert.DeserializeObject<BoardStore>(Encoding.UTF8.GetString(raw));
                if (loaded == null) return;
                lock (Store) Store = loaded;
            }
            catch (Exception e)
            {
                Sapi.Logger.Error("[NoticeBoard] Could not read the boards: " + e.Message);
                return;
            }
            foreach (NoticeBoardObject row in new SQLiteHandler(this).GetAllBoards())
            {
                BlockPos pos = PositionHelper.FromString(row.Pos);
                if (pos != null && Sapi.GetNoticeBoardEntity(pos) == null) Place(Sapi, pos, row.BoardId);
            }
        }

        void Save()
        {
            string json;
            lock (Store) json = JsonConvert.SerializeObject(Store);
            Sapi.WorldManager.SaveGame.StoreData(SaveKey, Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Host helper: registers a board owned by ownerUid at pos and places its block entity there.
        /// A board already registered at pos is kept and returned. Needs the server side started.
        /// </summary>
        public static NoticeBoardObject CreateBoard(ICoreServerAPI sapi, BlockPos pos, string ownerUid, string name)
        {
            NoticeBoardModSystem system = instance
                ?? throw new InvalidOperationException("The NoticeBoard mod system is not started on the server.");
            NoticeBoardObject row = new SQLiteHandler(system).InsertBoard(PositionHelper.ToPosString(pos), ownerUid, name);
            if (sapi.GetNoticeBoardEntity(pos)?.uniqueID != row.BoardId) Place(sapi, pos, row.BoardId);
            return row;
        }

        static NoticeBoardBlockEntity Place(ICoreServerAPI sapi, BlockPos pos, string boardId)
        {
            var be = new NoticeBoardBlockEntity { uniqueID = boardId, Pos = pos.Copy(), Api = sapi };
            ((Vintagestory.API.Host.HostWorld)sapi.World).PlaceBlockEntity(be);  // starts it (Initialize)
            return be;
        }
    }
}
