// Stand-in for the NoticeBoard mod's helpers (position strings, paper themes, claim access), a stand-in written for Contrats & Gages.
using System;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace NoticeBoard.Utils
{
    /// <summary>Board positions as stored in the rows: "X,Y,Z,dimension".</summary>
    public static class PositionHelper
    {
        public static string ToPosString(BlockPos pos) =>
            pos == null ? "" : string.Join(",", new[] { pos.X, pos.Y, pos.Z, pos.dimension }
                .Select(v => v.ToString(CultureInfo.InvariantCulture)));

        /// <summary>Reads "X,Y,Z" or "X,Y,Z,dimension"; null when malformed.</summary>
        public static BlockPos FromString(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string[] parts = text.Split(',');
            if (parts.Length != 3 && parts.Length != 4) return null;
            var v = new int[4];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i])) return null;
            return new BlockPos(v[0], v[1], v[2], v[3]);
        }
    }

    /// <summary>The paper themes a board knows.</summary>
    public static class ThemeManager
    {
        public const string DefaultTheme = "default";
        static readonly string[] names = { "default", "parchment", "aged", "bark", "slate" };

        public static string[] GetThemeNames() => (string[])names.Clone();

        /// <summary>A known theme name (case-insensitive), else the default theme.</summary>
        public static string Sanitize(string theme)
        {
            string t = theme?.Trim().ToLowerInvariant();
            return t != null && names.Contains(t) ? t : DefaultTheme;
        }
    }

    /// <summary>Whether a player may reach a board, from the world's land claims.</summary>
    public static class ClaimAccess
    {
        public static bool MayTraverse(IWorldAccessor world, IPlayer player, BlockPos pos)
        {
            ILandClaimAPI claims = (world as IServerWorldAccessor)?.Claims;
            if (claims == null || player == null || pos == null) return true;
            return claims.TestAccess(player, pos, EnumBlockAccessFlags.Traverse) == EnumWorldAccessResponse.Granted;
        }
    }
}
