// Stand-in for the NoticeBoard mod's board block entity, a stand-in written for Contrats & Gages.
using System.Collections.Generic;
using NoticeBoard.Database;
using Vintagestory.API.Common;

namespace NoticeBoard.BlockType
{
    /// <summary>The board in the world, at the position of its row; shows the row's papers.</summary>
    public class NoticeBoardBlockEntity : BlockEntity
    {
        /// <summary>The board id of its row.</summary>
        public string uniqueID;

        /// <summary>The papers shown since the last refresh.</summary>
        public List<Message> Papers { get; private set; } = new();
        public int RefreshCount { get; private set; }

        /// <summary>Started by the host when placed and again after a restart: shows the stored papers.</summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            RefreshPaperVisuals();
        }

        /// <summary>Re-reads the board's papers from the store.</summary>
        public void RefreshPaperVisuals()
        {
            Papers = new SQLiteHandler().GetAllMessages(uniqueID);
            RefreshCount++;
        }

        /// <summary>A player takes the n-th paper (1 = oldest) off the board; false when there is none.</summary>
        public bool TakeDown(int n)
        {
            var papers = new SQLiteHandler().GetAllMessages(uniqueID);
            bool done = n >= 1 && n <= papers.Count && new SQLiteHandler().DeleteMessage(papers[n - 1].Id, uniqueID);
            RefreshPaperVisuals();
            return done;
        }
    }
}

namespace NoticeBoard.Extensions
{
    using NoticeBoard.BlockType;
    using Vintagestory.API.MathTools;

    public static class NoticeBoardApiExtensions
    {
        /// <summary>The board standing at that position, or null.</summary>
        public static NoticeBoardBlockEntity GetNoticeBoardEntity(this ICoreAPI api, BlockPos pos) =>
            pos == null ? null : api?.World?.BlockAccessor?.GetBlockEntity(pos) as NoticeBoardBlockEntity;
    }
}
