using System.ComponentModel;

namespace Quarelix.NüHelp
{
    /// <summary>
    /// How headings with no text are treated in the contents. OptionsPanel shows each value by its
    /// Description.
    /// </summary>
    public enum BlankHeader
    {
        [Description("Show in TOC")]
        ShowInTOC,
        [Description("Hide in TOC")]
        HideInTOC,
        [Description("Hide in TOC, linked in navigation")]
        HideInTOCLinked,
        [Description("Hide in TOC, not linked")]
        HideInTOCNotLinked,
    }

    /// <summary>
    /// Where an appended document goes against its topic: as its children (marker '*'), before
    /// it ('*+') or after it ('*-'). Nested is the default of entries without a marker.
    /// </summary>
    public enum InsertPosition
    {
        Nested = 0,
        Above,
        Below,
    }
}

namespace Quarelix.NüHelp.CHM
{
    using System;

    /// <summary>
    /// The HTML Help window's tool bar buttons (HHWIN_BUTTON_*).
    /// </summary>
    [Flags]
    public enum CHMButton
    {
        Expand = 0x2,
        Back = 0x4,
        Forward = 0x8,
        Stop = 0x10,
        Refresh = 0x20,
        Home = 0x40,
        BrowseForward = 0x80,
        BrowseBack = 0x100,
        Notes = 0x200,
        Contents = 0x400,
        Sync = 0x800,
        Options = 0x1000,
        Print = 0x2000,
        Index = 0x4000,
        Search = 0x8000,
        History = 0x10000,
        Favorites = 0x20000,
        Jump1 = 0x40000,
        Jump2 = 0x80000,
        Zoom = 0x100000,
        TOCNext = 0x200000,
        TOCPrev = 0x400000,
    }

    /// <summary>
    /// The HTML Help window's properties (HHWIN_PROP_*).
    /// </summary>
    [Flags]
    public enum CHMWinProp
    {
        TabAutoHideShow = 0x1,
        OnTop = 0x2,
        NoTitleBar = 0x4,
        NoDefStyles = 0x8,
        NoDefExStyles = 0x10,
        TriPane = 0x20,
        NoToolbarText = 0x40,
        PostQuit = 0x80,
        AutoSync = 0x100,
        Tracking = 0x200,
        TabSearch = 0x400,
        TabHistory = 0x800,
        TabFavorites = 0x1000,
        ChangeTitle = 0x2000,
        NavOnlyWin = 0x4000,
        NoToolbar = 0x8000,
        Menu = 0x10000,
        TabAdvSearch = 0x20000,
        UserPos = 0x40000,
    }

    /// <summary>
    /// Where the HTML Help window shows its navigation tabs (HHWIN_NAVTAB_*).
    /// </summary>
    public enum CHMTabPosition
    {
        Top = 0,
        Left = 1,
        Bottom = 2,
    }
}
