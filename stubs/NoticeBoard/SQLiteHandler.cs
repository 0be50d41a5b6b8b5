// Stand-in for the NoticeBoard mod's database handler (an in-memory store despite the name), a stand-in written for Contrats & Gages.
using System;
using System.Collections.Generic;
using System.Linq;
using NoticeBoard.Packets;

namespace NoticeBoard.Database
{
    /// <summary>
    /// Operations on the boards' store held by the running <see cref="NoticeBoardModSystem"/>.
    /// A fresh handle per query is fine: every handle works on the same store. Without a running
    /// mod system the reads are empty and the writes fail.
    /// </summary>
    public class SQLiteHandler
    {
        public const int DefaultMaxPapers = 20;
        readonly BoardStore store;

        public SQLiteHandler() : this(NoticeBoardModSystem.getModInstance()) { }
        public SQLiteHandler(NoticeBoardModSystem system) { store = system?.Store; }

        T Read<T>(Func<BoardStore, T> f, T none)
        {
            if (store == null) return none;
            lock (store) return f(store);
        }

        // ---- boards ----

        public NoticeBoardObject GetBoardData(string boardId) => Read(s =>
            boardId != null && s.Boards.TryGetValue(boardId, out var b) ? b.Copy() : null, null);

        public NoticeBoardObject GetBoardByPos(string pos) => Read(s =>
            s.Boards.Values.FirstOrDefault(b => b.Pos == pos)?.Copy(), null);

        public List<NoticeBoardObject> GetAllBoards() => Read(s =>
            s.Boards.Values.Select(b => b.Copy()).ToList(), new List<NoticeBoardObject>());

        /// <summary>Registers a board row (the board at that position when there is one already).</summary>
        public NoticeBoardObject InsertBoard(string pos, string ownerUid, string name) => Read(s =>
        {
            var found = s.Boards.Values.FirstOrDefault(b => b.Pos == pos);
            if (found != null) return found.Copy();
            var row = new NoticeBoardObject
            {
                BoardId = "board-" + s.NextBoardId++,
                BoardName = name ?? "",
                Pos = pos,
                PlayerId = ownerUid ?? "",
                MaxPapersOnBoard = DefaultMaxPapers,
            };
            s.Boards[row.BoardId] = row;
            return row.Copy();
        }, null);

        /// <summary>Changes a board's settings; false when the board is unknown.</summary>
        public bool UpdateBoard(string boardId, Action<NoticeBoardObject> change) => Read(s =>
        {
            if (boardId == null || !s.Boards.TryGetValue(boardId, out var b)) return false;
            change(b);
            b.BoardId = boardId;
            return true;
        }, false);

        public bool SetPermissionMode(string boardId, int mode) => UpdateBoard(boardId, b => b.PermissionMode = mode);
        public bool SetMaxPapers(string boardId, int max) => UpdateBoard(boardId, b => b.MaxPapersOnBoard = max);
        public bool SetEnableDiscord(string boardId, bool on) => UpdateBoard(boardId, b => b.EnableDiscord = on ? 1 : 0);
        public bool SetBoardName(string boardId, string name) => UpdateBoard(boardId, b => b.BoardName = name ?? "");

        /// <summary>Removes a board and its papers.</summary>
        public bool DeleteBoard(string boardId) => Read(s =>
        {
            if (boardId == null || !s.Boards.Remove(boardId)) return false;
            s.Messages.RemoveAll(m => m.BoardId == boardId);
            s.ReadBy.Remove(boardId);
            return true;
        }, false);

        // ---- papers ----

        static int Capacity(NoticeBoardObject b) => b.MaxPapersOnBoard > 0 ? b.MaxPapersOnBoard : DefaultMaxPapers;

        /// <summary>Posts a paper; false when the board is unknown or full, or the text empty.</summary>
        public bool InsertMessage(PlayerSendMessage msg, string playerName) => Read(s =>
        {
            if (msg == null || string.IsNullOrEmpty(msg.Message) || msg.BoardId == null
                || !s.Boards.TryGetValue(msg.BoardId, out var board)) return false;
            if (s.Messages.Count(m => m.BoardId == msg.BoardId) >= Capacity(board)) return false;
            s.Messages.Add(new Message
            {
                Id = s.NextMessageId++,
                BoardId = msg.BoardId,
                PlayerId = msg.PlayerId ?? "",
                PlayerName = playerName ?? "",
                Text = msg.Message,
                TotalHours = msg.TotalHours,
                IsAnonymous = msg.IsAnonymous,
                Holder = msg.Holder,
                PaperTheme = msg.PaperTheme ?? "",
                HasPin = msg.HasPin,
                HasWaypoint = msg.HasWaypoint,
                WaypointX = msg.WaypointX,
                WaypointZ = msg.WaypointZ,
                WaypointTitle = msg.WaypointTitle ?? "",
                WaypointIcon = msg.WaypointIcon ?? "",
                WaypointColor = msg.WaypointColor ?? "",
            });
            AddPlayer(s, msg.PlayerId, playerName);
            s.ReadBy.Remove(msg.BoardId);  // a new paper: unread for everyone
            return true;
        }, false);

        /// <summary>The board's papers, oldest first.</summary>
        public List<Message> GetAllMessages(string boardId) => Read(s =>
            s.Messages.Where(m => m.BoardId == boardId).Select(m => m.Copy()).ToList(), new List<Message>());

        public Message GetMessageById(int id) => Read(s =>
            s.Messages.FirstOrDefault(m => m.Id == id)?.Copy(), null);

        public int CountMessageElementsByBoardId(string boardId) => Read(s =>
            s.Messages.Count(m => m.BoardId == boardId), 0);

        /// <summary>Edits a paper of that board; false when there is no such paper on it.</summary>
        public bool EditMessageById(int id, string boardId, string text, int isAnonymous, int holder, string theme,
            bool hasWaypoint, float waypointX, float waypointZ, string waypointTitle, string waypointIcon, string waypointColor)
            => Read(s =>
            {
                var m = s.Messages.FirstOrDefault(x => x.Id == id && x.BoardId == boardId);
                if (m == null) return false;
                m.Text = text ?? "";
                m.IsAnonymous = isAnonymous;
                m.Holder = holder;
                m.PaperTheme = theme ?? "";
                m.HasWaypoint = hasWaypoint;
                m.WaypointX = waypointX;
                m.WaypointZ = waypointZ;
                m.WaypointTitle = waypointTitle ?? "";
                m.WaypointIcon = waypointIcon ?? "";
                m.WaypointColor = waypointColor ?? "";
                m.Edits++;
                return true;
            }, false);

        /// <summary>Takes a paper off its board; false when there is no such paper on it.</summary>
        public bool DeleteMessage(int id, string boardId) => Read(s =>
            s.Messages.RemoveAll(m => m.Id == id && m.BoardId == boardId) > 0, false);

        public void MarkBoardAsRead(string uid, string boardId) => Read(s =>
        {
            if (string.IsNullOrEmpty(uid) || boardId == null || !s.Boards.ContainsKey(boardId)) return false;
            if (!s.ReadBy.TryGetValue(boardId, out var set)) s.ReadBy[boardId] = set = new HashSet<string>();
            return set.Add(uid);
        }, false);

        /// <summary>True when the player read the board since its last new paper.</summary>
        public bool HasReadBoard(string uid, string boardId) => Read(s =>
            boardId != null && s.ReadBy.TryGetValue(boardId, out var set) && set.Contains(uid), false);

        // ---- players ----

        static PlayerRow AddPlayer(BoardStore s, string uid, string account)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            if (!s.Players.TryGetValue(uid, out var row)) s.Players[uid] = row = new PlayerRow { PlayerId = uid };
            if (!string.IsNullOrEmpty(account)) row.Account = account;
            return row;
        }

        /// <summary>Records the player (or updates his account name).</summary>
        public void AddPlayerToDatabase(string uid, string account) => Read(s => AddPlayer(s, uid, account), null);

        /// <summary>The signature shown on the player's papers; false when the player is unknown.</summary>
        public bool SetPlayerDisplayName(string uid, string displayName) => Read(s =>
        {
            if (uid == null || !s.Players.TryGetValue(uid, out var row)) return false;
            row.DisplayName = displayName ?? "";
            Vintagestory.API.Host.Host.Print?.Invoke("[NoticeBoard] " + (row.Account ?? uid) + " signs as " + row.DisplayName);
            return true;
        }, false);

        /// <summary>The display name, else the account name, else null when unknown.</summary>
        public string GetPlayerDisplayName(string uid) => Read(s =>
            uid != null && s.Players.TryGetValue(uid, out var row)
                ? (row.DisplayName.Length > 0 ? row.DisplayName : row.Account) : null, null);

        /// <summary>How a paper is signed on the board.</summary>
        public string SignatureOf(Message m) =>
            m == null ? "" : m.IsAnonymous == 1 ? "Anonymous" : GetPlayerDisplayName(m.PlayerId) ?? m.PlayerName;
    }
}
