// Stand-in for Windows (user32, gdi32), which can't be had here: the calls the native part makes,
// answered from the X display (DISPLAY; Xvfb under xvfb-run) through libX11. Xlib calls are
// serialised by one lock, and an X error is ignored rather than ending the process.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

internal static unsafe class Win32
{
	public const int SM_CXSCREEN = 0, SM_CYSCREEN = 1, WH_MOUSE_LL = 14, WM_MOUSEMOVE = 0x200;

	public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

	private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

	private const string X = "libX11.so.6";
	[DllImport(X)] private static extern IntPtr XOpenDisplay(IntPtr name);
	[DllImport(X)] private static extern IntPtr XSetErrorHandler(XErrorHandler handler);
	[DllImport(X)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
	[DllImport(X)] private static extern int XDefaultScreen(IntPtr display);
	[DllImport(X)] private static extern int XDisplayWidth(IntPtr display, int screen);
	[DllImport(X)] private static extern int XDisplayHeight(IntPtr display, int screen);
	[DllImport(X)] private static extern byte* XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint width, uint height, ulong planeMask, int format);
	[DllImport(X)] private static extern int XDestroyImage(byte* image);
	[DllImport(X)] private static extern int XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);

	private static readonly object s_xLock = new object();
	private static readonly XErrorHandler s_ignoreErrors = (display, errorEvent) => 0;
	private static readonly IntPtr s_display = OpenDisplay();
	private static readonly Dictionary<IntPtr, HookProc> s_hooks = new Dictionary<IntPtr, HookProc>();
	private static int s_lastHook;

	private static IntPtr OpenDisplay()
	{
		IntPtr display = XOpenDisplay(IntPtr.Zero);
		if (display == IntPtr.Zero)
		{
			throw new InvalidOperationException("No X display: set DISPLAY, or run under xvfb-run -a.");
		}
		XSetErrorHandler(s_ignoreErrors);
		return display;
	}

	public static IntPtr GetDesktopWindow()
	{
		lock (s_xLock) return XDefaultRootWindow(s_display);
	}

	public static int GetSystemMetrics(int index)
	{
		lock (s_xLock)
		{
			int screen = XDefaultScreen(s_display);
			return index == SM_CXSCREEN ? XDisplayWidth(s_display, screen) : index == SM_CYSCREEN ? XDisplayHeight(s_display, screen) : 0;
		}
	}

	/// <summary>
	/// Stands for GetWindowDC, BitBlt and GetDIBits: copies the area (x, y, width, height) of the
	/// window into bits as top-down 32-bit BGRA rows, width * 4 bytes apart. False when the area
	/// can't be read (off the window, or the window is gone); bits are left as they were.
	/// </summary>
	public static bool CopyWindowBits(IntPtr hwnd, int x, int y, int width, int height, byte* bits)
	{
		lock (s_xLock)
		{
			// 2 is ZPixmap; a 24-bit TrueColor image has 32 bits a pixel, stored B, G, R, unused.
			byte* image = XGetImage(s_display, hwnd, x, y, (uint)width, (uint)height, ~0UL, 2);
			if (image == null)
			{
				return false;
			}
			byte* data = *(byte**)(image + 16);
			int bytesPerLine = *(int*)(image + 44);
			for (int row = 0; row < height; row++)
			{
				Buffer.MemoryCopy(data + (long)row * bytesPerLine, bits + (long)row * width * 4, width * 4, width * 4);
			}
			XDestroyImage(image);
			return true;
		}
	}

	/// <summary>
	/// Only the low-level mouse hook: a thread polls the X pointer and calls proc with
	/// WM_MOUSEMOVE and a pointer to the point (MSLLHOOKSTRUCT's first member) when it moves.
	/// </summary>
	public static IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr hMod, uint threadId)
	{
		IntPtr hook;
		lock (s_hooks)
		{
			hook = (IntPtr)(++s_lastHook);
			s_hooks[hook] = proc;
		}
		// The pointer's place at install, so a move right after SetWindowsHookEx returns is reported.
		int* start = stackalloc int[2];
		long last = QueryPointer(start);
		new Thread(() =>
		{
			int* point = stackalloc int[2];
			while (true)
			{
				lock (s_hooks)
				{
					if (!s_hooks.ContainsKey(hook))
					{
						return;
					}
					long now = QueryPointer(point);
					if (now != last)
					{
						proc(0, (IntPtr)WM_MOUSEMOVE, (IntPtr)point);
					}
					last = now;
				}
				Thread.Sleep(10);
			}
		}) { IsBackground = true }.Start();
		return hook;
	}

	private static long QueryPointer(int* point)
	{
		lock (s_xLock)
		{
			XQueryPointer(s_display, XDefaultRootWindow(s_display), out _, out _, out point[0], out point[1], out _, out _, out _);
		}
		return *(long*)point;
	}

	public static bool UnhookWindowsHookEx(IntPtr hhk)
	{
		lock (s_hooks) return s_hooks.Remove(hhk);
	}
}
