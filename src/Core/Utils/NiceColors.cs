/*
 * Turns the hex colour strings from NiceColorsHex into Color values once, giving a back colour and
 * a fore colour for success, info, warning and error messages.
 */
using System.Drawing;

namespace Quarelix.Core.Utils
{
	public static class NiceColors
	{
		/// <summary>
		/// Static readonly fields are set when the class is first used, so ColorUtil.ToColor runs
		/// once per colour.
		/// </summary>
		public static readonly Color SuccessBackColor = ColorUtil.ToColor(NiceColorsHex.SUCCESS_BG);
		public static readonly Color SuccessForeColor = ColorUtil.ToColor(NiceColorsHex.SUCCESS_FG);
		public static readonly Color InfoBackColor = ColorUtil.ToColor(NiceColorsHex.INFO_BG);
		public static readonly Color InfoForeColor = ColorUtil.ToColor(NiceColorsHex.INFO_FG);
		public static readonly Color WarningBackColor = ColorUtil.ToColor(NiceColorsHex.WARNING_BG);
		public static readonly Color WarningForeColor = ColorUtil.ToColor(NiceColorsHex.WARNING_FG);
		public static readonly Color ErrorBackColor = ColorUtil.ToColor(NiceColorsHex.ERROR_BG);
		public static readonly Color ErrorForeColor = ColorUtil.ToColor(NiceColorsHex.ERROR_FG);
	}
}
