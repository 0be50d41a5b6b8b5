// Stand-in for the NoticeBoard mod's data rows (boards, papers, players), a stand-in written for Contrats & Gages.
using System.Collections.Generic;

namespace NoticeBoard.Database
{
    /// <summary>One notice board as the board store keeps it.</summary>
    public class NoticeBoardObject
    {
        public string BoardId { get; set; } = "";
        public string BoardName { get; set; } = "";
        /// <summary>Position written by <see cref="NoticeBoard.Utils.PositionHelper.ToPosString"/>.</summary>
        public string Pos { get; set; } = "";
        /// <summary>Owner's player uid.</summary>
        public string PlayerId { get; set; } = "";
        /// <summary>0 open, 1 owner may moderate, 2 locked (only the owner and admins post).</summary>
        public int PermissionMode { get; set; }
        public int MaxPapersOnBoard { get; set; } = 20;
        /// <summary>1 when the board's own Discord notice is on.</summary>
        public int EnableDiscord { get; set; }
        /// <summary>Comma list of the paper themes allowed on this board; empty allows all.</summary>
        public string Themes { get; set; } = "";

        public NoticeBoardObject Copy() => (NoticeBoardObject)MemberwiseClone();
    }

    /// <summary>A paper on a board, as read back from the store.</summary>
    public class Message
    {
        public int Id { get; set; }
        public string BoardId { get; set; } = "";
        public string PlayerId { get; set; } = "";
        /// <summary>Account name given when the paper was posted.</summary>
        public string PlayerName { get; set; } = "";
        public string Text { get; set; } = "";
        public double TotalHours { get; set; }
        public int IsAnonymous { get; set; }
        public int Holder { get; set; }
        public string PaperTheme { get; set; } = "";
        public bool HasPin { get; set; }
        public bool HasWaypoint { get; set; }
        public float WaypointX { get; set; }
        public float WaypointZ { get; set; }
        public string WaypointTitle { get; set; } = "";
        public string WaypointIcon { get; set; } = "";
        public string WaypointColor { get; set; } = "";
        /// <summary>Times the paper was edited.</summary>
        public int Edits { get; set; }

        public Message Copy() => (Message)MemberwiseClone();
    }

    /// <summary>A player known to the boards: account name and the signature shown on papers.</summary>
    public class PlayerRow
    {
        public string PlayerId { get; set; } = "";
        public string Account { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    /// <summary>Everything the boards keep; held by the mod system, saved in the savegame as JSON.</summary>
    public class BoardStore
    {
        public Dictionary<string, NoticeBoardObject> Boards { get; set; } = new();
        public List<Message> Messages { get; set; } = new();
        public Dictionary<string, PlayerRow> Players { get; set; } = new();
        /// <summary>Board id → uids that have read it since its last new paper.</summary>
        public Dictionary<string, HashSet<string>> ReadBy { get; set; } = new();
        public int NextBoardId { get; set; } = 1;
        public int NextMessageId { get; set; } = 1;
    }
}

namespace NoticeBoard.Packets
{
    /// <summary>A paper a player sends to a board.</summary>
    public class PlayerSendMessage
    {
        public string BoardId { get; set; } = "";
        public string PlayerId { get; set; } = "";
        public string Message { get; set; } = "";
        public double TotalHours { get; set; }
        public int IsAnonymous { get; set; }
        public int Holder { get; set; }
        public string PaperTheme { get; set; } = "";
        public bool HasPin { get; set; }
        public bool HasWaypoint { get; set; }
        public float WaypointX { get; set; }
        public float WaypointZ { get; set; }
        public string WaypointTitle { get; set; } = "";
        public string WaypointIcon { get; set; } = "";
        public string WaypointColor { get; set; } = "";
    }
}
