/*
 * Holds hex colour strings, one foreground and one background per message kind (success, info,
 * warning, error), which NiceColors converts.
 */
using System;

namespace Quarelix.Core.Utils
{
	public static class NiceColorsHex
	{
		public static readonly String SUCCESS_FG = "#476A34";
		public static readonly String SUCCESS_BG = "#DFF2BF";
		public static readonly String INFO_FG = "#00529B";
		public static readonly String INFO_BG = "#BDE5F8";
		public static readonly String WARNING_FG = "#9F6000";
		public static readonly String WARNING_BG = "#FEEFB3";
		public static readonly String ERROR_FG = "#D8000C";
		public static readonly String ERROR_BG = "#FFBABA";
	}
}
