// Stand-in for the NoticeBoard mod's own Discord notice (it only logs and records the call), a stand-in written for Contrats & Gages.
using System.Collections.Generic;
using NoticeBoard.Database;
using Vintagestory.API.Server;

namespace NoticeBoard
{
    /// <summary>One call of the board's Discord notice.</summary>
    public class DiscordNotice
    {
        public string BoardId = "", BoardName = "", DisplayName = "";
    }

    public static class DiscordNoticeBridge
    {
        /// <summary>Sends the board's notice (here: one log line, recorded on the mod system);
        /// false when the board has its Discord notice off.</summary>
        public static bool TryNotify(ICoreServerAPI sapi, SQLiteHandler db, NoticeBoardObject board, string displayName)
        {
            if (board == null || board.EnableDiscord != 1) return false;
            var notice = new DiscordNotice { BoardId = board.BoardId, BoardName = board.BoardName, DisplayName = displayName ?? "" };
            var system = NoticeBoardModSystem.getModInstance();
            if (system != null) lock (system.DiscordNotices) system.DiscordNotices.Add(notice);
            sapi?.Logger.Notification("[NoticeBoard] Discord notice: {0}", notice.DisplayName + " posted on " + notice.BoardName + " (" + notice.BoardId + ")");
            return true;
        }
    }
}
