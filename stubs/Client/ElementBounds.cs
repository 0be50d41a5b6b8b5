// Stand-in for the Vintage Story client GUI API, written for this mod: element bounds (fixed, percentual or fit to children), laid out with real arithmetic.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// This stub has only None and CenterMiddle, while the game's EnumDialogArea also offers the
    /// left, right, top, bottom and fixed placements. CalcWorldBounds here therefore knows no
    /// placement but those two.
    /// </summary>
    public enum EnumDialogArea { None, CenterMiddle }

    /// <summary>
    /// The game's ElementSizing also has PercentualSubstractFixed, which this stub lacks.
    /// </summary>
    public enum ElementSizing { Fixed, Percentual, FitToChildren }

    public class ElementBounds
    {
        /// <summary>
        /// In this stub, root bounds, percentual sizes and centring are measured against this fixed
        /// 1920×1080 screen, whatever the window. The game measures them against its actual window
        /// size.
        /// </summary>
        const double ScreenWidth = 1920, ScreenHeight = 1080;

        internal ElementBounds ParentBounds;
        internal readonly List<ElementBounds> ChildBounds = new List<ElementBounds>();
        internal EnumDialogArea Alignment;
        internal ElementSizing horizontalSizing, verticalSizing;
        internal double fixedX, fixedWidth, fixedPaddingX, fixedPaddingY;
        public double fixedY, fixedHeight;
        double percentWidth = 1, percentHeight = 1;
        double width, height; // inner size, unscaled

        /// <summary>Screen position (scaled), from the top left of the outer box.</summary>
        public double renderX, renderY;
        /// <summary>Position (scaled) in the composer's surface, from the top left of the outer box.</summary>
        public double drawX, drawY;
        public double InnerWidth, InnerHeight;
        public double OuterWidth => InnerWidth + 2 * GuiElement.scaled(fixedPaddingX);
        public double OuterHeight => InnerHeight + 2 * GuiElement.scaled(fixedPaddingY);

        public ElementSizing BothSizing { set { horizontalSizing = verticalSizing = value; } }

        public static ElementBounds Fixed(double x, double y, double width, double height) =>
            new ElementBounds { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };

        public static ElementBounds Fill => new ElementBounds { BothSizing = ElementSizing.Percentual };

        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedPosition(double x, double y) { fixedX = x; fixedY = y; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }

        public ElementBounds WithChildren(params ElementBounds[] bounds)
        {
            foreach (ElementBounds child in bounds)
            {
                child.ParentBounds = this;
                if (!ChildBounds.Contains(child)) ChildBounds.Add(child);
            }
            return this;
        }

        /// <summary>A new parent around this one, at this one's place; this one moves inside it by (left, top).</summary>
        public ElementBounds ForkBoundingParent(double left, double top, double right, double bottom)
        {
            var parent = Fixed(fixedX, fixedY, fixedWidth + left + right, fixedHeight + top + bottom);
            fixedX = left;
            fixedY = top;
            return parent.WithChildren(this);
        }

        /// <summary>A new child inside this one, inset by the given margins.</summary>
        public ElementBounds ForkContainingChild(double left, double top, double right, double bottom)
        {
            var child = Fixed(left, top, fixedWidth - left - right, fixedHeight - top - bottom);
            WithChildren(child);
            return child;
        }

        public ElementBounds CopyOffsetedSibling(double dx, double dy, double dwidth, double dheight)
        {
            var copy = Fixed(fixedX + dx, fixedY + dy, fixedWidth + dwidth, fixedHeight + dheight);
            copy.horizontalSizing = horizontalSizing;
            copy.verticalSizing = verticalSizing;
            copy.fixedPaddingX = fixedPaddingX;
            copy.fixedPaddingY = fixedPaddingY;
            ParentBounds?.WithChildren(copy);
            return copy;
        }

        public bool PointInside(double x, double y) =>
            x >= renderX && x < renderX + OuterWidth && y >= renderY && y < renderY + OuterHeight;

        void CalcSize()
        {
            bool fit = horizontalSizing == ElementSizing.FitToChildren || verticalSizing == ElementSizing.FitToChildren;
            var fixedChildren = ChildBounds.Where(c => c.horizontalSizing != ElementSizing.Percentual && c.verticalSizing != ElementSizing.Percentual).ToList();
            if (fit) foreach (ElementBounds child in fixedChildren) child.CalcSize();
            width = horizontalSizing switch
            {
                ElementSizing.Percentual => (ParentBounds?.width ?? ScreenWidth) * percentWidth - 2 * fixedPaddingX,
                ElementSizing.FitToChildren => fixedChildren.Select(c => c.fixedX + c.width + 2 * c.fixedPaddingX).DefaultIfEmpty(0).Max(),
                _ => fixedWidth
            };
            height = verticalSizing switch
            {
                ElementSizing.Percentual => (ParentBounds?.height ?? ScreenHeight) * percentHeight - 2 * fixedPaddingY,
                ElementSizing.FitToChildren => fixedChildren.Select(c => c.fixedY + c.height + 2 * c.fixedPaddingY).DefaultIfEmpty(0).Max(),
                _ => fixedHeight
            };
        }

        /// <summary>Sizes and places this bounds and all its children.</summary>
        public void CalcWorldBounds()
        {
            CalcSize();
            InnerWidth = GuiElement.scaled(Math.Max(0, width));
            InnerHeight = GuiElement.scaled(Math.Max(0, height));
            ElementBounds p = ParentBounds;
            double areaX = p == null ? 0 : p.renderX + GuiElement.scaled(p.fixedPaddingX);
            double areaY = p == null ? 0 : p.renderY + GuiElement.scaled(p.fixedPaddingY);
            double areaW = p == null ? GuiElement.scaled(ScreenWidth) : p.InnerWidth;
            double areaH = p == null ? GuiElement.scaled(ScreenHeight) : p.InnerHeight;
            renderX = areaX + GuiElement.scaled(fixedX);
            renderY = areaY + GuiElement.scaled(fixedY);
            if (Alignment == EnumDialogArea.CenterMiddle)
            {
                renderX += (areaW - OuterWidth) / 2;
                renderY += (areaH - OuterHeight) / 2;
            }
            ElementBounds root = this;
            while (root.ParentBounds != null) root = root.ParentBounds;
            drawX = renderX - root.renderX;
            drawY = renderY - root.renderY;
            foreach (ElementBounds child in ChildBounds) child.CalcWorldBounds();
        }
    }

    public static class ElementStdBounds
    {
        /// <summary>A dialog sized by its content.</summary>
        public static ElementBounds AutosizedMainDialog => new ElementBounds { BothSizing = ElementSizing.FitToChildren };
    }
}
