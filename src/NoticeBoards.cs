using System;
using System.Collections.Generic;
using System.Linq;
using NoticeBoard;
using NoticeBoard.BlockType;
using NoticeBoard.Database;
using NoticeBoard.Extensions;
using NoticeBoard.Packets;
using NoticeBoard.Utils;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ContratsGages;

public class BoardInfo
{
    public string Id = "", Name = "";
    public BlockPos Pos = new BlockPos(0);
    public string OwnerUid = "";
    public bool Locked;
    public int Papers, MaxPapers;
    public bool DiscordEnabled;
}

/// <summary>
/// Waypoint a contract paper carries: when non-null, posting and updating also store it with the
/// host's message.
/// </summary>
public class NoticeWaypoint
{
    public double X, Z;
    public string Title = "", Icon = "x", Color = "crimson";
}

/// <summary>
/// Bridge to the host mod: posting, editing and deleting papers go through the host's own
/// database operations; board lookups read the host database.
/// </summary>
public class NoticeBoards
{
    /// <summary>
    /// Compared with the host's PermissionMode; only this value makes BoardInfo.Locked true.
    /// </summary>
    const int PermissionLocked = 2;
    readonly ICoreServerAPI sapi;

    public NoticeBoards(ICoreServerAPI sapi) { this.sapi = sapi; }

    /// <summary>Live host database; null when the host mod is absent or mid-load.</summary>
    public bool Ready => NoticeBoardModSystem.getModInstance()?.getDatabaseHandler() != null;

    /// <summary>Fresh handle per query.</summary>
    SQLiteHandler Db() => new SQLiteHandler();

    public BoardInfo Get(string boardId)
    {
        // Null means "no such board" to every caller, including when the host database is not
        // ready or the id is empty.
        if (!Ready || string.IsNullOrEmpty(boardId)) return null;
        NoticeBoardObject data = Db().GetBoardData(boardId);
        if (data == null) return null;
        BlockPos pos = PositionHelper.FromString(data.Pos);
        if (pos == null) return null;
        // A host capacity of zero or less falls back to 20 papers.
        int max = data.MaxPapersOnBoard > 0 ? data.MaxPapersOnBoard : 20;
        return new BoardInfo
        {
            Id = data.BoardId,
            Name = string.IsNullOrWhiteSpace(data.BoardName) ? "Notice Board" : data.BoardName,
            Pos = pos,
            OwnerUid = data.PlayerId ?? "",
            Locked = data.PermissionMode == PermissionLocked,
            Papers = Db().CountMessageElementsByBoardId(boardId),
            MaxPapers = max,
            DiscordEnabled = data.EnableDiscord == 1,
        };
    }

    /// <summary>Boards within reach of the eye, nearest first.</summary>
    public List<BoardInfo> FindNear(Vec3d eye, double reach)
    {
        var found = new List<BoardInfo>();
        if (!Ready) return found;
        // One extra block of margin because Distance measures to a block's origin corner; reach
        // 4.5 gives r = 6, a 13×13×13 scan of 2197 positions.
        int r = (int)Math.Ceiling(reach) + 1;
        BlockPos center = eye.AsBlockPos;
        var seen = new HashSet<string>();
        // One position object is reused for the whole scan, in the eye's dimension.
        var scan = new BlockPos(center.dimension);
        for (int dx = -r; dx <= r; dx++)
            for (int dy = -r; dy <= r; dy++)
                for (int dz = -r; dz <= r; dz++)
                {
                    scan.Set(center.X + dx, center.Y + dy, center.Z + dz);
                    if (sapi.World.BlockAccessor.GetBlockEntity(scan) is not NoticeBoardBlockEntity bEntity) continue;
                    // Each board id is looked up once even if several entities report it; entities
                    // without an id are skipped.
                    if (string.IsNullOrEmpty(bEntity.uniqueID) || !seen.Add(bEntity.uniqueID)) continue;
                    BoardInfo board = Get(bEntity.uniqueID);
                    // The scan is a cube; this keeps only boards inside the reach sphere.
                    if (board != null && Distance(eye, board.Pos) <= reach) found.Add(board);
                }
        return found.OrderBy(b => Distance(eye, b.Pos)).ToList();
    }

    /// <summary>
    /// Measured to the block's minimum corner, not its centre: eye (0.5, 0, 0) to block (1, 0, 0)
    /// gives 0.5.
    /// </summary>
    public static double Distance(Vec3d eye, BlockPos origin)
    {
        double dx = eye.X - origin.X, dy = eye.Y - origin.Y, dz = eye.Z - origin.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Admission check (capacity, then lock, then claim access) evaluated without
    /// posting; null when admitted, else an err-* key.</summary>
    public string PostProblem(IServerPlayer player, BoardInfo board)
    {
        // Capacity is checked before the null-player return, so a full board refuses every caller.
        if (board.Papers >= board.MaxPapers) return "err-board-full";
        if (player == null) return null;  // no player: no per-player admission
        // The owner and the "admin" role pass a locked board.
        if (board.Locked && board.OwnerUid != player.PlayerUID && player.Role?.Code != "admin")
            return "err-board-locked";
        if (!ClaimAccess.MayTraverse(sapi.World, player, board.Pos)) return "err-board-claim";
        return null;
    }

    /// <summary>
    /// Posts through the host's own operation and returns the new message id, or 0 on failure.
    /// </summary>
    public int Post(string boardId, string authorUid, string authorAccount, string vtml, int holder, string theme, bool anonymous, NoticeWaypoint waypoint)
    {
        if (!Ready) return 0;
        SQLiteHandler db = Db();
        var message = new PlayerSendMessage
        {
            BoardId = boardId,
            PlayerId = authorUid,
            Message = vtml,
            TotalHours = sapi.World.Calendar.TotalHours,
            IsAnonymous = anonymous ? 1 : 0,
            Holder = holder,
            PaperTheme = ThemeManager.Sanitize(theme),
            HasPin = false,
            HasWaypoint = waypoint != null,
        };
        if (waypoint != null)
        {
            // The host stores waypoint coordinates as float, so large coordinates lose precision
            // here.
            message.WaypointX = (float)waypoint.X;
            message.WaypointZ = (float)waypoint.Z;
            message.WaypointTitle = waypoint.Title;
            message.WaypointIcon = waypoint.Icon;
            message.WaypointColor = waypoint.Color;
        }
        if (!db.InsertMessage(message, authorAccount)) return 0;
        // InsertMessage only reports success, so the new id is the highest id on the board with
        // the same author and text, or 0 if none matches.
        int id = db.GetAllMessages(boardId)
            .Where(m => m.PlayerId == authorUid && m.Text == vtml)
            .Select(m => m.Id)
            .DefaultIfEmpty(0)
            .Max();
        // The author's own post does not show as unread to him.
        db.MarkBoardAsRead(authorUid, boardId);
        Refresh(boardId);
        return id;
    }

    /// <summary>Update the paper's contents through the host's own edit operation.</summary>
    public void Update(string boardId, int messageId, string vtml, int holder, string theme, bool anonymous, NoticeWaypoint waypoint)
    {
        // Ids of 0 or less are ignored, matching the 0 that Post returns on failure.
        if (!Ready || messageId <= 0) return;
        // Without a waypoint, the flag is false and zeros and empty strings are passed.
        Db().EditMessageById(messageId, boardId, vtml, anonymous ? 1 : 0, holder, ThemeManager.Sanitize(theme),
            waypoint != null,
            (float)(waypoint?.X ?? 0), (float)(waypoint?.Z ?? 0),
            waypoint?.Title ?? "", waypoint?.Icon ?? "", waypoint?.Color ?? "");
        Refresh(boardId);
    }

    /// <summary>Delete the paper through the host's own DELETE path.</summary>
    public void Remove(string boardId, int messageId)
    {
        if (!Ready || messageId <= 0) return;
        Db().DeleteMessage(messageId, boardId);
        Refresh(boardId);
    }

    public bool Exists(string boardId, int messageId)
    {
        if (!Ready || messageId <= 0) return false;
        Message row = Db().GetMessageById(messageId);
        // An id that belongs to another board counts as absent.
        return row != null && row.BoardId == boardId;
    }

    /// <summary>Make the board entity rebuild its paper visuals from the host database.</summary>
    public void Refresh(string boardId)
    {
        // The board is read again only for its position; an unknown board refreshes nothing.
        BoardInfo info = Get(boardId);
        if (info == null) return;
        sapi.GetNoticeBoardEntity(info.Pos)?.RefreshPaperVisuals();
    }

    /// <summary>Keep the host's cached signature in step with the ingame player name.</summary>
    public void SetDisplayName(string uid, string account, string displayName)
    {
        if (!Ready || string.IsNullOrEmpty(uid)) return;
        SQLiteHandler db = Db();
        // The uid is registered with its account before its display name is set.
        db.AddPlayerToDatabase(uid, account);
        db.SetPlayerDisplayName(uid, displayName);
    }

    /// <summary>Mirror the host's own gate: only boards with EnableDiscord ship to the bridge.</summary>
    public void NotifyDiscord(string boardId, string displayName)
    {
        if (!Ready) return;
        // Any failure is only logged as a warning, so a Discord error never reaches the caller.
        try
        {
            SQLiteHandler db = Db();
            NoticeBoardObject data = db.GetBoardData(boardId);
            if (data != null && data.EnableDiscord == 1)
                DiscordNoticeBridge.TryNotify(sapi, db, data, displayName);
        }
        catch (Exception e)
        {
            sapi.Logger.Warning("[ContratsGages] Discord notice failed: " + e.Message);
        }
    }

    public string[] ThemeNames()
    {
        // Any failure in the theme lookup yields an empty list.
        try { return ThemeManager.GetThemeNames(); }
        catch (Exception) { return Array.Empty<string>(); }
    }
}
