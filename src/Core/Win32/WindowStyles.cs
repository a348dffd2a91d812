/*
 * Win32 constants for P/Invoke: window styles, extended window styles, ShowWindow commands,
 * tree-view styles and font character sets. The values follow the Win32 headers and are meant to
 * be combined and cast where native calls take plain integers.
 */
using System;

namespace Quarelix.Core.Win32
{
    /// <summary>
    /// Win32 window styles (WS_*).
    /// </summary>
    [Flags]
    public enum WS : uint
    {
        OVERLAPPED = 0x00000000,
        TABSTOP = 0x00010000,
        /// <summary>
        /// MAXIMIZEBOX shares its bit with TABSTOP. Win32 reads the bit as a maximize box on
        /// top-level windows and as a tab stop on child controls, so the meaning depends on CHILD.
        /// </summary>
        MAXIMIZEBOX = 0x00010000,
        GROUP = 0x00020000,
        /// <summary>
        /// MINIMIZEBOX shares its bit with GROUP in the same way. Since two names share one value,
        /// Enum formatting may print either name.
        /// </summary>
        MINIMIZEBOX = 0x00020000,
        THICKFRAME = 0x00040000,
        SYSMENU = 0x00080000,
        HSCROLL = 0x00100000,
        VSCROLL = 0x00200000,
        DLGFRAME = 0x00400000,
        BORDER = 0x00800000,
        /// <summary>
        /// CAPTION is BORDER and DLGFRAME together, so a test such as (style &amp; CAPTION) != 0 is
        /// also true when only one of the two is set.
        /// </summary>
        CAPTION = 0x00C00000,
        MAXIMIZE = 0x01000000,
        CLIPCHILDREN = 0x02000000,
        CLIPSIBLINGS = 0x04000000,
        DISABLED = 0x08000000,
        VISIBLE = 0x10000000,
        MINIMIZE = 0x20000000,
        CHILD = 0x40000000,
        POPUP = 0x80000000,
        /// <summary>
        /// OVERLAPPED is zero, so it adds nothing to this combination; the value comes from
        /// caption, system menu, sizing frame and both boxes.
        /// </summary>
        OVERLAPPEDWINDOW = OVERLAPPED | CAPTION | SYSMENU | THICKFRAME | MINIMIZEBOX | MAXIMIZEBOX,
        /// <summary>
        /// POPUP is the top bit, which is why the enum's base type is uint rather than int.
        /// </summary>
        POPUPWINDOW = POPUP | BORDER | SYSMENU,
    }

    /// <summary>
    /// Win32 extended window styles (WS_EX_*).
    /// </summary>
    [Flags]
    public enum WSEX : uint
    {
        /// <summary>
        /// LEFT is zero, the default alignment; combining it with other flags does not change them.
        /// </summary>
        LEFT = 0x00000000,
        DLGMODALFRAME = 0x00000001,
        NOPARENTNOTIFY = 0x00000004,
        TOPMOST = 0x00000008,
        ACCEPTFILES = 0x00000010,
        TRANSPARENT = 0x00000020,
        MDICHILD = 0x00000040,
        TOOLWINDOW = 0x00000080,
        WINDOWEDGE = 0x00000100,
        CLIENTEDGE = 0x00000200,
        CONTEXTHELP = 0x00000400,
        RIGHT = 0x00001000,
        RTLREADING = 0x00002000,
        LEFTSCROLLBAR = 0x00004000,
        CONTROLPARENT = 0x00010000,
        STATICEDGE = 0x00020000,
        APPWINDOW = 0x00040000,
        LAYERED = 0x00080000,
        NOINHERITLAYOUT = 0x00100000,
        LAYOUTRTL = 0x00400000,
        COMPOSITED = 0x02000000,
        NOACTIVATE = 0x08000000,
    }

    /// <summary>
    /// Win32 ShowWindow commands (SW_*).
    /// </summary>
    public enum SW
    {
        HIDE = 0,
        SHOWNORMAL = 1,
        SHOWMINIMIZED = 2,
        SHOWMAXIMIZED = 3,
        SHOWNOACTIVATE = 4,
        SHOW = 5,
        MINIMIZE = 6,
        SHOWMINNOACTIVE = 7,
        SHOWNA = 8,
        /// <summary>
        /// RESTORE and SHOWNORMAL both bring a minimized or maximized window back to its normal
        /// place, but they are separate commands with different values.
        /// </summary>
        RESTORE = 9,
        SHOWDEFAULT = 10,
        FORCEMINIMIZE = 11,
    }

    /// <summary>
    /// Win32 tree-view styles (TVS_*).
    /// </summary>
    [Flags]
    public enum TVS
    {
        /// <summary>
        /// Plain int flags, unlike WS and WSEX; the highest value, NOHSCROLL, still fits in a
        /// positive int.
        /// </summary>
        HASBUTTONS = 0x0001,
        HASLINES = 0x0002,
        LINESATROOT = 0x0004,
        EDITLABELS = 0x0008,
        DISABLEDRAGDROP = 0x0010,
        SHOWSELALWAYS = 0x0020,
        RTLREADING = 0x0040,
        NOTOOLTIPS = 0x0080,
        CHECKBOXES = 0x0100,
        TRACKSELECT = 0x0200,
        SINGLEEXPAND = 0x0400,
        INFOTIP = 0x0800,
        FULLROWSELECT = 0x1000,
        NOSCROLL = 0x2000,
        NONEVENHEIGHT = 0x4000,
        NOHSCROLL = 0x8000,
    }

    /// <summary>
    /// Win32 font character sets (LOGFONT lfCharSet).
    /// </summary>
    public enum GdiCharSet : byte
    {
        /// <summary>
        /// Stored as a byte, matching LOGFONT's one-byte lfCharSet; every value listed is between 0
        /// and 255.
        /// </summary>
        ANSI = 0,
        DEFAULT = 1,
        SYMBOL = 2,
        MAC = 77,
        SHIFTJIS = 128,
        HANGEUL = 129,
        JOHAB = 130,
        GB2312 = 134,
        CHINESEBIG5 = 136,
        GREEK = 161,
        TURKISH = 162,
        VIETNAMESE = 163,
        HEBREW = 177,
        ARABIC = 178,
        BALTIC = 186,
        RUSSIAN = 204,
        THAI = 222,
        EASTEUROPE = 238,
        OEM = 255,
    }
}
