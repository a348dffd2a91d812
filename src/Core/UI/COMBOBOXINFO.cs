/*
 * Mirrors the native combo box info structure and fills it for a WinForms ComboBox by sending a
 * window message to its handle. GetInfo sets cbSize to the marshaled struct size before the call,
 * as the message requires.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System;

using Quarelix.Core.Win32;

namespace Quarelix.Core.UI
{
	public struct COMBOBOXINFO
	{
		public int cbSize;
		public RECT rcItem;
		public RECT rcButton;
		public int buttonState;
		public IntPtr hwndCombo;
		public IntPtr hwndEdit;
		public IntPtr hwndList;

		[DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessageCb(IntPtr hWnd, int msg, IntPtr wp, out COMBOBOXINFO lp);

		public static COMBOBOXINFO GetInfo(ComboBox combo)
		{
			COMBOBOXINFO info = new COMBOBOXINFO();

			info.cbSize = Marshal.SizeOf(info);
			SendMessageCb(combo.Handle, 0x0164, IntPtr.Zero, out info); // CB_GETCOMBOBOXINFO = 0x0164

			return info;
		}
	}
}
