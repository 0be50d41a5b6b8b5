/*
 * Lists contract rows from a RegistryView in a dialog with four state tabs, showing only the rows
 * whose Tab matches the selected tab. Compose rebuilds the whole composer from scratch. It runs on
 * construction, on Update with a fresh view, and after a tab change through a queued main-thread
 * task. Each row gives a text line and a button that sends a "cg.view" request with the row id.
 * The list sits in a clip region that OnScroll shifts, and closing the dialog tells CgClient to
 * forget it.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;

namespace ContratsGages;

/// <summary>Registre des contrats pour le gérant : un onglet par état, une ligne et un bouton d'ouverture par contrat.</summary>
public class GuiDialogRegistre : GuiDialog
{
    /// <summary>
    /// Order matters: an index here is both the tab's DataInt and the value of tab, and index 2
    /// must stay "dispute" for the constructor.
    /// </summary>
    static readonly string[] Tabs = { "posted", "active", "dispute", "closed" };

    readonly CgClient cg;
    RegistryView view;
    int tab;
    ElementBounds listBounds = null!;
    ElementBounds clipBounds = null!;

    public GuiDialogRegistre(CgClient cg, RegistryView view) : base(cg.Api)
    {
        this.cg = cg;
        this.view = view;
        if (view.Rows.Any(r => r.Dispute)) tab = 2;     // un litige en cours : on ouvre sur son onglet
        Compose();
    }

    public override string ToggleKeyCombinationCode => null;
    public override bool UnregisterOnClose => true;

    public void Update(RegistryView view)
    {
        this.view = view;
        Compose();
    }

    void Compose()
    {
        const double width = 820;
        const double listHeight = 420;

        ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
        ElementBounds bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bgBounds.BothSizing = ElementSizing.FitToChildren;

        ElementBounds tabBounds = ElementBounds.Fixed(0, 30, width, 28);
        ElementBounds columnsBounds = ElementBounds.Fixed(0, 72, width, 20);
        ElementBounds insetBounds = ElementBounds.Fixed(0, 96, width, listHeight);
        clipBounds = insetBounds.ForkContainingChild(3, 3, 3, 3);
        listBounds = clipBounds.ForkContainingChild(0, 0, 0, -3);
        ElementBounds scrollBounds = ElementBounds.Fixed(width + 6, 96, 20, listHeight);
        ElementBounds closeBounds = ElementBounds.Fixed(width - 120, 96 + listHeight + 14, 120, 30);
        bgBounds.WithChildren(tabBounds, columnsBounds, insetBounds, scrollBounds, closeBounds);

        // Counts cover every row in the view, not only the selected tab, so each tab label shows
        // its own total.
        int[] counts = Tabs.Select(t => view.Rows.Count(r => r.Tab == t)).ToArray();
        GuiTab[] tabs = Tabs.Select((t, i) => new GuiTab
        {
            Name = L.Get("reg-tab-" + t, counts[i]),
            DataInt = i,
        }).ToArray();

        CairoFont rowFont = CairoFont.WhiteSmallText();
        CairoFont columnsFont = CairoFont.WhiteDetailText().WithColor(GuiStyle.DialogDefaultTextColor);

        GuiComposer old = SingleComposer;
        GuiComposer composer = capi.Gui.CreateCompo("contratsgages-registre", dialogBounds)
            .AddShadedDialogBG(bgBounds, true, 5, 0.75f)
            .AddDialogTitleBar(L.Get("reg-title"), () => TryClose())
            .BeginChildElements(bgBounds)
                .AddHorizontalTabs(tabs, tabBounds, OnTab, CairoFont.WhiteSmallText(),
                    CairoFont.WhiteSmallText().WithColor(GuiStyle.ActiveButtonTextColor), "tabs")
                .AddStaticText(L.Get("reg-columns"), columnsFont, columnsBounds)
                .AddInset(insetBounds, 3, 0.85f)
                .BeginClip(clipBounds)
                    .AddContainer(listBounds, "list");

        GuiElementContainer container = composer.GetContainer("list");
        List<RegistryRow> rows = view.Rows.Where(r => r.Tab == Tabs[tab]).ToList();

        double y = 0;
        foreach (RegistryRow row in rows)
        {
            // Copied into a local so the button callback sends this row's id.
            int id = row.Id;
            string line = $"n° {row.Ref}   {Short(row.Title, 34)}   —   {Short(row.IssuerName, 18)}   ·   {row.Status}   ·   {row.Free}/{row.Lots}   ·   {row.DeadlineText}";
            // Cloned so that recolouring a disputed row leaves the shared rowFont unchanged for
            // the other rows.
            CairoFont font = row.Dispute ? rowFont.Clone().WithColor(new[] { 0.85, 0.6, 1.0, 1.0 }) : rowFont;
            container.Add(new GuiElementStaticText(capi, line, EnumTextOrientation.Left,
                ElementBounds.Fixed(6, y + 7, width - 140, 22), font));
            container.Add(new GuiElementTextButton(capi, L.Get("reg-open"), CairoFont.WhiteSmallText(), CairoFont.WhiteSmallText(),
                () =>
                {
                    cg.Request("cg.view", id, 0, "staff");
                    return true;
                },
                ElementBounds.Fixed(width - 124, y + 3, 110, 26), EnumButtonStyle.Small));
            // Rows are 34 units apart, so 15 rows reach y = 510, taller than the 420-high inset,
            // and the list has to scroll.
            y += 34;
        }

        if (rows.Count == 0)
        {
            container.Add(new GuiElementStaticText(capi, L.Get("reg-empty"), EnumTextOrientation.Left,
                ElementBounds.Fixed(6, 8, width - 20, 22), rowFont));
            y = 34;
        }

        // Never shorter than listHeight - 6 = 414, so with 3 rows (y = 102) the scrollbar is given
        // a content height of 414, not 102.
        listBounds.fixedHeight = System.Math.Max(y, listHeight - 6);

        composer
                .EndClip()
                .AddVerticalScrollbar(OnScroll, scrollBounds, "scroll")
                .AddSmallButton(L.Get("ui-close"), () => TryClose(), closeBounds, EnumButtonStyle.Normal)
            .EndChildElements();

        // The new composer is assigned before the old one is disposed, so the dialog never holds a
        // disposed composer.
        SingleComposer = composer.Compose();
        old?.Dispose();

        // The rebuilt tab bar is told which tab is current.
        SingleComposer.GetHorizontalTabs("tabs").activeElement = tab;
        clipBounds.CalcWorldBounds();
        listBounds.CalcWorldBounds();
        // World bounds are computed first so the scrollbar gets both the visible clip height and
        // the full list height.
        SingleComposer.GetScrollbar("scroll").SetHeights((float)clipBounds.fixedHeight, (float)listBounds.fixedHeight);
    }

    /// <summary>
    /// With max 18, a 20-character name becomes its first 17 characters plus an ellipsis, 18
    /// characters in all.
    /// </summary>
    static string Short(string text, int max) =>
        text.Length > max ? text.Substring(0, max - 1) + "…" : text;

    void OnTab(int index)
    {
        tab = index;
        // The rebuild is queued instead of run inside the tab callback, and it is skipped if the
        // dialog has closed in the meantime.
        capi.Event.EnqueueMainThreadTask(() =>
        {
            if (IsOpened()) Compose();
        }, "contratsgages-registre");
    }

    void OnScroll(float value)
    {
        if (listBounds is null) return;
        // Moving the list up by the scroll value shows the lower rows through the clip.
        listBounds.fixedY = -value;
        listBounds.CalcWorldBounds();
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        cg.Forget(this);
    }
}
