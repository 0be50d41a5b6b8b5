// Stand-in for the Vintage Story client GUI API, written for this mod: mouse and key events as the GUI receives them.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum GlKeys { BackSpace, Delete }

    public class MouseEvent
    {
        public int X { get; }
        public int Y { get; }
        public EnumMouseButton Button { get; }
        public bool Handled { get; set; }

        public MouseEvent(int x, int y, EnumMouseButton button = EnumMouseButton.Left)
        {
            X = x;
            Y = y;
            Button = button;
        }
    }

    public class MouseWheelEventArgs
    {
        internal int delta;
        internal bool IsHandled;
    }

    public class KeyEvent
    {
        public int KeyCode;
        public char KeyChar;
        internal bool Handled;
    }
}
