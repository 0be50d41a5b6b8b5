// Stand-in for the Vintage Story client GUI API, written for this mod: the few style constants the mod names.
namespace Vintagestory.API.Client
{
    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
        public static double[] DialogDefaultTextColor = { 0.88, 0.83, 0.75, 1 };
        public static double[] ActiveButtonTextColor = { 0.77, 0.93, 1, 1 };
        internal static double[] DialogBackground = { 0.25, 0.2, 0.16, 1 };
    }
}
