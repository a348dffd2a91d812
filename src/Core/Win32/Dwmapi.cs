using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Quarelix.Core.Win32
{
    /// <summary>
    /// Desktop Window Manager calls.
    /// </summary>
    public static class Dwmapi
    {
        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern void DwmGetColorizationColor(out uint pcrColorization, out bool pfOpaqueBlend);

        /// <summary>
        /// The window colorization (accent) colour; opaque drops its alpha. Throws where the
        /// Desktop Window Manager is not there.
        /// </summary>
        public static Color GetWindowColorizationColor(bool opaque)
        {
            uint argb;
            bool blend;
            DwmGetColorizationColor(out argb, out blend);
            Color c = Color.FromArgb((int)argb);
            return opaque ? Color.FromArgb(255, c) : c;
        }
    }
}
