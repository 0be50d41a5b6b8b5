using System;
using Vintagestory.API.Client;

namespace ContratsGages;

/// <summary>Barre de défilement dont la molette n'agit que lorsque le pointeur survole la barre ou la zone qu'elle fait défiler.</summary>
public class GuiElementCgScrollbar : GuiElementScrollbar
{
    readonly ElementBounds area;

    public GuiElementCgScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds, ElementBounds area)
        : base(capi, onNewScrollbarValue, bounds)
        => this.area = area;

    public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
    {
        int x = api.Input.MouseX, y = api.Input.MouseY;
        bool inside = Bounds.PointInside(x, y) || area.PointInside(x, y);
        if (!inside)
            return;
        base.OnMouseWheel(api, args);
    }
}
