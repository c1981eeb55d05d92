using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using AppLib;

// The native half of the library: the C++ classes as unmanaged structs, and Module1, the functions
// that work on them. Windows calls go to the stand-in in stubs/Win32.cs.

/// <summary>Win32's HWND__.</summary>
internal struct NativeWindowHandle
{
	public int unused;
}

internal enum CRecordType
{
	SelectedArea,
	SelectedWindow,
	TrackMouse
}

/// <summary>
/// A frame's header: the stride at byte 0 and the capture time at byte 8. The 32-bit BGRA pixels
/// follow it.
/// </summary>
internal struct CImageBuffer
{
	public int stride;

	public long ticks;
}

internal unsafe struct CScreenshotCapture
{
	public CRecordType type;

	public IntPtr hwnd;

	public int x;

	public int y;

	public int width;

	public int height;

	public CImageBuffer* frame;

	/// <summary>The frame's lock: 1 while held.</summary>
	public int frameLock;
}

internal struct CffmpegEncoder
{
	/// <summary>A GCHandle to the ffmpeg Process; zero while none is open.</summary>
	public IntPtr process;

	public int width;

	public int height;

	public int frameRate;

	public long firstTicks;

	/// <summary>The next frame slot not yet written.</summary>
	public long nextSlot;
}

internal struct Cffmpeg
{
	public CffmpegEncoder encoder;
}

/// <summary>The audio input. Nothing in this library creates one.</summary>
internal struct CffmpegInput
{
}

internal static unsafe class Module1
{
	public static void* @new(uint size)
	{
		return (void*)Marshal.AllocHGlobal((int)size);
	}

	public static void delete(void* p)
	{
		Marshal.FreeHGlobal((IntPtr)p);
	}

	public static void FreeBuffer(void* p)
	{
		delete(p);
	}

	public static void AssignNativeValueB(std.NativeValueB* target, std.NativeValueB* source)
	{
		*target = *source;
	}

	public static void AssignNativeValueC(std.NativeValueC* target, std.NativeValueC* source)
	{
		*target = *source;
	}

	public static Cffmpeg* ConstructFfmpeg(Cffmpeg* p)
	{
		*p = default(Cffmpeg);
		return p;
	}

	public static void TestFfmpeg(Cffmpeg* p)
	{
		CloseFfmpegContext(p);
		fixed (char* fileName = "test.mp4")
		{
			ConstructEncoder(&p->encoder, fileName, 320, 240, 25, NAVPixelFormat.AV_PIX_FMT_YUV420P);
		}
		EncodeTestPicture(&p->encoder);
	}

	public static void CloseFfmpegContext(Cffmpeg* p)
	{
		DestroyEncoder(&p->encoder);
	}

	public static CScreenshotCapture* ConstructScreenshotCapture(CScreenshotCapture* p, CRecordType type, IntPtr hwnd, int x, int y, int width, int height)
	{
		int size = sizeof(CImageBuffer) + width * height * 4;
		CImageBuffer* frame = (CImageBuffer*)Marshal.AllocHGlobal(size);
		new Span<byte>(frame, size).Clear();
		*p = new CScreenshotCapture { type = type, hwnd = hwnd, x = x, y = y, width = width, height = height, frame = frame };
		return p;
	}

	public static void CaptureScreenshot(CScreenshotCapture* p, long ticks)
	{
		IntPtr hwnd = p->type == CRecordType.SelectedWindow ? p->hwnd : (IntPtr)GetDesktopWindow();
		int x = p->x;
		int y = p->y;
		if (p->type == CRecordType.TrackMouse)
		{
			// Centred on the hook's latest cursor point, kept inside the screen.
			x = Math.Max(0, Math.Min(s_cursorX - p->width / 2, Win32.GetSystemMetrics(Win32.SM_CXSCREEN) - p->width));
			y = Math.Max(0, Math.Min(s_cursorY - p->height / 2, Win32.GetSystemMetrics(Win32.SM_CYSCREEN) - p->height));
		}
		LockFrame(p);
		Win32.CopyWindowBits(hwnd, x, y, p->width, p->height, GetFramePixels(p));
		p->frame->stride = p->width * 4;
		p->frame->ticks = ticks;
		UnlockFrame(p);
	}

	public static CImageBuffer* LockFrame(CScreenshotCapture* p)
	{
		while (Interlocked.Exchange(ref p->frameLock, 1) != 0)
		{
			Thread.Sleep(1);
		}
		return p->frame->ticks != 0 ? p->frame : null;
	}

	public static byte* GetFramePixels(CScreenshotCapture* p)
	{
		return (byte*)(p->frame + 1);
	}

	public static void UnlockFrame(CScreenshotCapture* p)
	{
		Volatile.Write(ref p->frameLock, 0);
	}

	public static void DestroyScreenshotCapture(CScreenshotCapture* p)
	{
		Marshal.FreeHGlobal((IntPtr)p->frame);
	}

	public static CffmpegEncoder* ConstructEncoder(CffmpegEncoder* p, char* fileName, int width, int height, int frameRate, NAVPixelFormat pixelFormat)
	{
		ProcessStartInfo startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardInput = true };
		string pixelFormatName = pixelFormat.ToString().Substring("AV_PIX_FMT_".Length).ToLowerInvariant();
		foreach (string argument in new[] { "-v", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgra", "-s", width + "x" + height, "-r", frameRate.ToString(), "-i", "-", "-pix_fmt", pixelFormatName, new string(fileName) })
		{
			startInfo.ArgumentList.Add(argument);
		}
		Process process = Process.Start(startInfo);
		*p = new CffmpegEncoder { process = GCHandle.ToIntPtr(GCHandle.Alloc(process)), width = width, height = height, frameRate = frameRate };
		return p;
	}

	public static int EncodeFrame(CffmpegEncoder* p, int stride, long ticks, byte* pixels)
	{
		if (p->nextSlot == 0)
		{
			p->firstTicks = ticks;
		}
		// The frame fills every slot from the next unwritten one up to its own: a skipped tick
		// repeats it, and a slot already written drops it.
		long slot = (ticks - p->firstTicks) * p->frameRate / TimeSpan.TicksPerSecond;
		Stream input = ((Process)GCHandle.FromIntPtr(p->process).Target).StandardInput.BaseStream;
		int written = 0;
		for (; p->nextSlot <= slot; p->nextSlot++, written++)
		{
			for (int row = 0; row < p->height; row++)
			{
				input.Write(new ReadOnlySpan<byte>(pixels + (long)row * stride, p->width * 4));
			}
		}
		return written;
	}

	public static void EncodeTestPicture(CffmpegEncoder* p)
	{
		int width = p->width;
		byte[] picture = new byte[width * p->height * 4];
		long now = DateTime.Now.Ticks;
		for (int frame = 0; frame < p->frameRate; frame++)
		{
			// Diagonal colour bands that move from frame to frame.
			for (int i = 0; i < picture.Length; i += 4)
			{
				picture[i] = (byte)(i / 4 % width + frame * 8);
				picture[i + 1] = (byte)(i / 4 / width + frame * 8);
				picture[i + 2] = (byte)(frame * 255 / p->frameRate);
				picture[i + 3] = 255;
			}
			fixed (byte* pixels = picture)
			{
				// Rounded up, so that each frame falls in a slot of its own.
				EncodeFrame(p, width * 4, now + (frame * TimeSpan.TicksPerSecond + p->frameRate - 1) / p->frameRate, pixels);
			}
		}
	}

	public static void EncodeTestCapture(CffmpegEncoder* p)
	{
		byte[] picture = new byte[p->width * p->height * 4];
		fixed (byte* pixels = picture)
		{
			Win32.CopyWindowBits((IntPtr)GetDesktopWindow(), 0, 0, p->width, p->height, pixels);
			EncodeFrame(p, p->width * 4, DateTime.Now.Ticks, pixels);
		}
	}

	public static void DestroyEncoder(CffmpegEncoder* p)
	{
		if (p->process == IntPtr.Zero)
		{
			return;
		}
		GCHandle handle = GCHandle.FromIntPtr(p->process);
		Process process = (Process)handle.Target;
		process.StandardInput.Close();
		process.WaitForExit();
		process.Dispose();
		handle.Free();
		p->process = IntPtr.Zero;
	}

	public static void DestroyInput(CffmpegInput* p)
	{
		// An audio input holds nothing of its own to release here.
	}

	/// <summary>The mouse hook's procedure, kept alive while it is installed.</summary>
	private static Win32.HookProc s_hookProc;

	private static IntPtr s_hook;

	/// <summary>The latest cursor point the hook saw.</summary>
	private static int s_cursorX;

	private static int s_cursorY;

	public static void SetupMouseHook()
	{
		s_hookProc = MouseHookProc;
		s_hook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, s_hookProc, IntPtr.Zero, 0);
	}

	public static void RemoveMouseHook()
	{
		Win32.UnhookWindowsHookEx(s_hook);
	}

	private static IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
	{
		// lParam is an MSLLHOOKSTRUCT, whose first member is the point.
		if (nCode >= 0)
		{
			s_cursorX = ((int*)lParam)[0];
			s_cursorY = ((int*)lParam)[1];
		}
		return IntPtr.Zero;
	}

	public static NativeWindowHandle* GetDesktopWindow()
	{
		return (NativeWindowHandle*)Win32.GetDesktopWindow();
	}
}

namespace AppLib
{
	public unsafe partial class Nffmpeg
	{
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			Cffmpeg* pffmpeg = this.m_pffmpeg;
			if (pffmpeg != null)
			{
				Module1.CloseFfmpegContext(pffmpeg);
				Module1.delete(pffmpeg);
				this.m_pffmpeg = null;
			}
		}
	}
}
