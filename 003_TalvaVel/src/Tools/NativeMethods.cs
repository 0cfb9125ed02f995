/*
 * Declares P/Invoke entry points into user32.dll for the system menu, mouse capture, window
 * messages and device-change notifications, each a bare extern with no wrapping logic.
 */
using System;
using System.Runtime.InteropServices;


namespace TalvaVel.Tools
{
	internal class NativeMethods
	{
		[DllImport("user32.dll", EntryPoint = "GetMenuItemCount")]
		public static extern int GetMenuItemCount(
			IntPtr hWnd);

		[DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
		public static extern IntPtr GetSystemMenu(
			IntPtr hWnd,
			bool bRevert);

		/// <summary>
		/// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error when a
		/// null handle comes back.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW", SetLastError = true)]
		public static extern IntPtr RegisterDeviceNotificationW(
			IntPtr hRecipient,
			IntPtr NotificationFilter,
			uint Flags);

		[DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
		public static extern bool ReleaseCapture();

		[DllImport("user32.dll", EntryPoint = "RemoveMenu")]
		public static extern int RemoveMenu(
			IntPtr hMenu,
			int nPosition,
			int wFlags);

		[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(
			IntPtr hWnd,
			uint Msg,
			IntPtr wParam,
			IntPtr lParam);
	}
}
