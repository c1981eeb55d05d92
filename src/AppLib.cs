/*
 * Managed wrappers drive native screen capture and video encoding through Module1 calls.
 * NScreenRecorder allocates a native capture object and a native encoder, and a timer running at
 * the frame rate wakes two worker threads through AutoResetEvents. One thread takes screenshots;
 * the other locks the latest frame, encodes it under the instance lock and unlocks it. The
 * msclr.interop types hold a managed string as unmanaged UTF-16 memory until their marshal_context
 * is disposed. The recorder expects the call order constructor, Start, Stop, Dispose.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace msclr
{
	namespace interop
	{
		internal class context_node_base
		{
			public context_node_base()
			{

			}

			public static bool _Needs_Context = true;
		}

		/// <summary>
		/// Owns objects that must outlive a marshalling call; disposing the context disposes them,
		/// so pointers they hand out stay valid only inside its using block.
		/// </summary>
		internal class marshal_context : IDisposable
		{
			public marshal_context()
			{
				this._clean_up_list = new LinkedList<object>();
			}

			protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				if (disposing)
				{
					this.CleanUp();
				}
			}

			public void Dispose()
			{
				this.Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// Walks the list in insertion order, disposes each entry that implements IDisposable
			/// and skips the rest.
			/// </summary>
			private void CleanUp()
			{
				foreach (object obj in this._clean_up_list)
				{
					IDisposable disposable = obj as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}

			internal readonly LinkedList<object> _clean_up_list;
		}

		internal unsafe class NativeBuffer : context_node_base, IDisposable
		{
			protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				if (disposing)
				{
					if (this._ptr != null)
					{
						Module1.FreeBuffer(this._ptr);
					}
				}
				else
				{
					this.FreePointer();
				}
			}

			public void Dispose()
			{
				this.Dispose(true);
				GC.SuppressFinalize(this);
			}

			private unsafe void FreePointer()
			{
				if (this._ptr != null)
				{
					Module1.FreeBuffer(this._ptr);
				}
			}

			private sbyte* _ptr;
		}

		internal class MarshaledString : context_node_base, IDisposable
		{
			/// <summary>
			/// StringToHGlobalUni copies the string into unmanaged memory with a terminating null
			/// and writes that address to the caller's pointer; a null string gives IntPtr.Zero and
			/// so a null pointer.
			/// </summary>
			public unsafe MarshaledString(char** _to_object, string _from_object)
			{
				this._ip = Marshal.StringToHGlobalUni(_from_object);
				*_to_object = (char*)this._ip.ToPointer();
			}

			/// <summary>
			/// Both branches free the unmanaged copy when one exists; the check on IntPtr.Zero
			/// covers the null-string case.
			/// </summary>
			protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				if (disposing)
				{
					if (this._ip != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(this._ip);
						return;
					}
				}
				else
				{
					this.FreeHandle();
				}
			}

			public void Dispose()
			{
				this.Dispose(true);
				GC.SuppressFinalize(this);
			}

			private void FreeHandle()
			{
				if (this._ip != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(this._ip);
				}
			}

			private IntPtr _ip;
		}
	}
}
namespace std
{
	internal struct NativeValueA
	{
		[SpecialName]
		public unsafe static void Assign(NativeValueA* target, NativeValueA* source) { }
	}

	/// <summary>
	/// Assign forwards to Module1 here and in NativeValueC; the Assign methods of NativeValueA and
	/// NativeValueD do nothing.
	/// </summary>
	internal struct NativeValueB
	{
		[SpecialName]
		public unsafe static void Assign(NativeValueB* target, NativeValueB* source)
		{
			Module1.AssignNativeValueB(target, source);
		}
	}

	internal struct NativeValueC
	{
		[SpecialName]
		public unsafe static void Assign(NativeValueC* target, NativeValueC* source)
		{
			Module1.AssignNativeValueC(target, source);
		}
	}

	internal struct NativeValueD
	{
		[SpecialName]
		public unsafe static void Assign(NativeValueD* target, NativeValueD* source) { }
	}
}

namespace AppLib
{
	public class NMediaInfo
	{
		public NMediaInfo()
		{
		}

		public long duration;

		public int bitrate;

		public bool hasVideo;

		public int width;

		public int height;

		public float fps;

		public int videoBitrate;

		public bool hasAudio;

		public int audioBitrate;

		public int audioSampleRate;

		public int audioChannelCount;

		public int audioSampleFormat;
	}
public unsafe partial class Nffmpeg : IDisposable
	{
		public Nffmpeg()
		{
			// Allocates 72 raw bytes for the native object, then constructs it in place with
			// ConstructFfmpeg.
			Cffmpeg* ptr = (Cffmpeg*)Module1.@new(72U);
			// constructed is set on both branches, so the finally deletes the block only when
			// ConstructFfmpeg throws.
			bool constructed = false;
			try
			{
				if (ptr != null)
				{
					this.m_pffmpeg = Module1.ConstructFfmpeg(ptr);
					constructed = true;
				}
				else
				{
					this.m_pffmpeg = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.delete(ptr);
				}
			}
		}

		/// <summary>
		/// Test and CloseContext pass m_pffmpeg as it stands, which is null when the allocation in
		/// the constructor returned null.
		/// </summary>
		public void Test()
		{
			Module1.TestFfmpeg(this.m_pffmpeg);
		}

		public void CloseContext()
		{
			Module1.CloseFfmpegContext(this.m_pffmpeg);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private unsafe Cffmpeg* m_pffmpeg;
	}
	public unsafe class NScreenRecorder : IDisposable
	{
		public NScreenRecorder(string fileName, NRecordType recordType, IntPtr hwnd, int x, int y, int width, int height, int frameRate, NAVPixelFormat pixelFormat)
		{
			// The capture object is allocated and constructed before the file name is marshalled,
			// and TranslateRecordType picks its mode.
			CScreenshotCapture* screenshotCapture = (CScreenshotCapture*)Module1.@new((uint)sizeof(CScreenshotCapture));
			this.m_pscreenshotCapture = Module1.ConstructScreenshotCapture(screenshotCapture, this.TranslateRecordType(recordType), hwnd, x, y, width, height);
			// nativeFileName points into memory owned by the context, so it is valid only until
			// this using block ends and the MarshaledString frees it.
			using (msclr.interop.marshal_context context = new msclr.interop.marshal_context())
			{
				char* nativeFileName;
				context._clean_up_list.AddLast(new msclr.interop.MarshaledString(&nativeFileName, fileName));
				CffmpegEncoder* ffmpegEncoder = (CffmpegEncoder*)Module1.@new((uint)sizeof(CffmpegEncoder));
				this.m_pffmpegEncoder = Module1.ConstructEncoder(ffmpegEncoder, nativeFileName, width, height, frameRate, pixelFormat);
			}
			// Kept for Start, which turns it into the timer interval.
			this.m_videoFrameRate = frameRate;
			this.m_screenCaptureAutoResetEvent = new AutoResetEvent(false);
			this.m_videoEncodeAutoResetEvent = new AutoResetEvent(false);
		}

		/// <summary>
		/// Both workers and the timer are created here, so Stop must not run before Start, since it
		/// uses the timer and threads without null checks.
		/// </summary>
		public void Start()
		{
			this.m_isRunning = true;
			this.m_threadCaptureScreen = new Thread(this.ThreadCaptureScreen);
			this.m_threadEncodeVideo = new Thread(this.ThreadEncodeVideo);
			this.m_threadCaptureScreen.Start();
			this.m_threadEncodeVideo.Start();
			// The interval is 1000 / frameRate milliseconds, e.g. 25 gives 40 ms; a frameRate of 0
			// gives an infinite interval, which System.Timers.Timer rejects with an exception.
			this.m_videoCaptureTimer = new System.Timers.Timer(1000.0 / this.m_videoFrameRate);
			this.m_videoCaptureTimer.Elapsed += this.OnTimerEvent;
			this.m_videoCaptureTimer.Start();
		}

		/// <summary>
		/// Clearing m_isRunning first lets each worker leave its loop on the next check.
		/// </summary>
		public void Stop()
		{
			this.m_isRunning = false;
			this.m_videoCaptureTimer.Stop();
			// One more Set each, so that both workers wake, see m_isRunning cleared and end.
			this.m_screenCaptureAutoResetEvent.Set();
			this.m_videoEncodeAutoResetEvent.Set();
			// The pass woken by the final Set still runs one capture or encode before its loop
			// condition is checked, so Join returns only after that last pass.
			this.m_threadCaptureScreen.Join();
			this.m_threadEncodeVideo.Join();
		}

		/// <summary>
		/// Runs on a thread-pool thread for each tick. An AutoResetEvent holds at most one pending
		/// signal, so if a worker is still busy when several ticks arrive, those ticks count as one
		/// wake-up rather than queuing.
		/// </summary>
		private void OnTimerEvent(object source, ElapsedEventArgs e)
		{
			this.m_screenCaptureAutoResetEvent.Set();
			this.m_videoEncodeAutoResetEvent.Set();
		}

		/// <summary>
		/// Each wake-up captures once and tags it with DateTime.Now.Ticks, in 100-nanosecond units.
		/// </summary>
		private void ThreadCaptureScreen()
		{
			while (this.m_isRunning)
			{
				this.m_screenCaptureAutoResetEvent.WaitOne();
				Module1.CaptureScreenshot(this.m_pscreenshotCapture, DateTime.Now.Ticks);
			}
		}

		/// <summary>
		/// The capture and encode threads wake on the same tick but run separately, so this loop
		/// encodes whichever frame LockFrame returns at that moment.
		/// </summary>
		private void ThreadEncodeVideo()
		{
			while (this.m_isRunning)
			{
				this.m_videoEncodeAutoResetEvent.WaitOne();
				// LockFrame may return null, for instance before any capture; the null check below
				// then skips encoding for this pass.
				CImageBuffer* imageBufferPtr = Module1.LockFrame(this.m_pscreenshotCapture);
				Monitor.Enter(this);
				try
				{
					if (imageBufferPtr != null)
					{
						// The encode call runs under the lock on this, so it never overlaps other
						// code that locks this instance.
						Module1.EncodeFrame(this.m_pffmpegEncoder, imageBufferPtr->stride, imageBufferPtr->ticks, Module1.GetFramePixels(this.m_pscreenshotCapture));
					}
				}
				finally
				{
					Monitor.Exit(this);
					// Runs in finally, outside the lock, on every pass, including when LockFrame
					// returned null or EncodeFrame threw. Each LockFrame call is therefore always
					// paired with an UnlockFrame call.
					Module1.UnlockFrame(this.m_pscreenshotCapture);
				}
			}
		}

		/// <summary>
		/// Converts the public enum to the native one. FullScreen maps to SelectedArea, and any
		/// value outside the four cases keeps the SelectedArea default.
		/// </summary>
		private CRecordType TranslateRecordType(NRecordType recordType)
		{
			CRecordType result = CRecordType.SelectedArea;
			switch (recordType)
			{
			case NRecordType.SelectedArea:
				result = CRecordType.SelectedArea;
				break;
			case NRecordType.SelectedWindow:
				result = CRecordType.SelectedWindow;
				break;
			case NRecordType.FullScreen:
				result = CRecordType.SelectedArea;
				break;
			case NRecordType.TrackMouse:
				result = CRecordType.TrackMouse;
				break;
			}
			return result;
		}

		/// <summary>
		/// Destroys and deletes capture, input and encoder in that order. Each pointer is nulled
		/// afterwards, so a second call skips objects already freed. While recording runs, Stop
		/// should come first, because the worker threads use these pointers.
		/// </summary>
		private unsafe void ReleaseNativeObjects()
		{
			CScreenshotCapture* screenshotCapture = this.m_pscreenshotCapture;
			if (screenshotCapture != null)
			{
				Module1.DestroyScreenshotCapture(screenshotCapture);
				Module1.delete(screenshotCapture);
				this.m_pscreenshotCapture = null;
			}
			CffmpegInput* ffmpegInput = this.m_ffmpegInput;
			if (ffmpegInput != null)
			{
				Module1.DestroyInput(ffmpegInput);
				Module1.delete(ffmpegInput);
				this.m_ffmpegInput = null;
			}
			CffmpegEncoder* ffmpegEncoder = this.m_pffmpegEncoder;
			if (ffmpegEncoder != null)
			{
				Module1.DestroyEncoder(ffmpegEncoder);
				Module1.delete(ffmpegEncoder);
				this.m_pffmpegEncoder = null;
			}
		}

		/// <summary>
		/// Both branches release the native objects; neither stops the timer or the worker threads.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.ReleaseNativeObjects();
				return;
			}
			this.ReleaseNativeObjects();
		}

		/// <summary>
		/// lock(this) serializes this call with the encode thread, which takes the same monitor
		/// around its EncodeFrame call. fixed pins rgbBuffer while native code reads it; a null or
		/// empty array yields a null pointer. The timestamp is taken now, not from a capture, and
		/// the native result is returned unchanged.
		/// </summary>
		public int EncodeVideoSample(byte[] rgbBuffer, int frameStride)
		{
			lock (this)
			{
				fixed (byte* pixels = rgbBuffer)
				{
					return Module1.EncodeFrame(this.m_pffmpegEncoder, frameStride, DateTime.Now.Ticks, pixels);
				}
			}
		}

		/// <summary>
		/// Test and TestCapture hand the encoder to Module1 test routines and use none of the
		/// capture state.
		/// </summary>
		public void Test()
		{
			Module1.EncodeTestPicture(this.m_pffmpegEncoder);
		}

		public void TestCapture()
		{
			Module1.EncodeTestCapture(this.m_pffmpegEncoder);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private unsafe CScreenshotCapture* m_pscreenshotCapture;

		private unsafe CffmpegInput* m_ffmpegInput;

		private unsafe CffmpegEncoder* m_pffmpegEncoder;

		private System.Timers.Timer m_videoCaptureTimer;

		private int m_videoFrameRate;

		private AutoResetEvent m_screenCaptureAutoResetEvent;

		private AutoResetEvent m_videoEncodeAutoResetEvent;

		private Thread m_threadCaptureScreen;

		private Thread m_threadEncodeVideo;

		private Thread m_threadEncodeAudio;

		private bool m_isRunning;

		private bool m_encodeAudio;

		private string m_audioDeviceName;
	}
	/// <summary>
	/// ToString returns title unchanged, so formatting an instance with no title set gives null.
	/// </summary>
	public class NWindowData
	{
		public override string ToString()
		{
			return this.title;
		}

		public NWindowData()
		{

		}

		public string title;

		public IntPtr hwndPtr;
	}

	public class NW32Helper
	{
		public static void SetupMouseHook()
		{
			Module1.SetupMouseHook();
		}

		public static void RemoveMouseHook()
		{
			Module1.RemoveMouseHook();
		}

		/// <summary>
		/// Wraps the native window pointer from Module1 in an IntPtr.
		/// </summary>
		public unsafe static IntPtr GetDesktopWindowPtr()
		{
			return new IntPtr(Module1.GetDesktopWindow());
		}
	}
	/// <summary>
	/// Values are defined by the enum itself, not by their order, and reach native code only
	/// through TranslateRecordType.
	/// </summary>
	public enum NRecordType
	{
		TrackMouse = 4,
		SelectedWindow = 2,
		FullScreen = 3,
		SelectedArea = 1
	}

	/// <summary>
	/// Passed unchanged to ConstructEncoder as the encoder's pixel format; the constructor does not
	/// check the value.
	/// </summary>
	public enum NAVPixelFormat
	{
		AV_PIX_FMT_NB = 317,
		AV_PIX_FMT_GBRP14LE = 316,
		AV_PIX_FMT_GBRP14BE = 315,
		AV_PIX_FMT_GBRP12LE = 314,
		AV_PIX_FMT_GBRP12BE = 313,
		AV_PIX_FMT_YUV444P14LE = 312,
		AV_PIX_FMT_YUV444P14BE = 311,
		AV_PIX_FMT_YUV444P12LE = 310,
		AV_PIX_FMT_YUV444P12BE = 309,
		AV_PIX_FMT_YUV422P14LE = 308,
		AV_PIX_FMT_YUV422P14BE = 307,
		AV_PIX_FMT_YUV422P12LE = 306,
		AV_PIX_FMT_YUV422P12BE = 305,
		AV_PIX_FMT_YUV420P14LE = 304,
		AV_PIX_FMT_YUV420P14BE = 303,
		AV_PIX_FMT_YUV420P12LE = 302,
		AV_PIX_FMT_YUV420P12BE = 301,
		AV_PIX_FMT_YUVA422P = 300,
		AV_PIX_FMT_YUVA444P = 299,
		AV_PIX_FMT_BGR0 = 298,
		AV_PIX_FMT_0BGR = 297,
		AV_PIX_FMT_RGB0 = 296,
		AV_PIX_FMT_0RGB = 295,
		AV_PIX_FMT_BGRA64LE = 294,
		AV_PIX_FMT_BGRA64BE = 293,
		AV_PIX_FMT_RGBA64LE = 292,
		AV_PIX_FMT_RGBA64BE = 291,
		AV_PIX_FMT_XYZ12BE = 111,
		AV_PIX_FMT_XYZ12LE = 110,
		AV_PIX_FMT_VDPAU = 109,
		AV_PIX_FMT_YUVA444P16LE = 108,
		AV_PIX_FMT_YUVA444P16BE = 107,
		AV_PIX_FMT_YUVA422P16LE = 106,
		AV_PIX_FMT_YUVA422P16BE = 105,
		AV_PIX_FMT_YUVA420P16LE = 104,
		AV_PIX_FMT_YUVA420P16BE = 103,
		AV_PIX_FMT_YUVA444P10LE = 102,
		AV_PIX_FMT_YUVA444P10BE = 101,
		AV_PIX_FMT_YUVA422P10LE = 100,
		AV_PIX_FMT_YUVA422P10BE = 99,
		AV_PIX_FMT_YUVA420P10LE = 98,
		AV_PIX_FMT_YUVA420P10BE = 97,
		AV_PIX_FMT_YUVA444P9LE = 96,
		AV_PIX_FMT_YUVA444P9BE = 95,
		AV_PIX_FMT_YUVA422P9LE = 94,
		AV_PIX_FMT_YUVA422P9BE = 93,
		AV_PIX_FMT_YUVA420P9LE = 92,
		AV_PIX_FMT_YUVA420P9BE = 91,
		AV_PIX_FMT_YUVA444P_LIBAV = 90,
		AV_PIX_FMT_YUVA422P_LIBAV = 89,
		AV_PIX_FMT_GBRP16LE = 88,
		AV_PIX_FMT_GBRP16BE = 87,
		AV_PIX_FMT_GBRP10LE = 86,
		AV_PIX_FMT_GBRP10BE = 85,
		AV_PIX_FMT_GBRP9LE = 84,
		AV_PIX_FMT_GBRP9BE = 83,
		AV_PIX_FMT_GBRP = 82,
		AV_PIX_FMT_VDA_VLD = 81,
		AV_PIX_FMT_YUV422P9LE = 80,
		AV_PIX_FMT_YUV422P9BE = 79,
		AV_PIX_FMT_YUV444P10LE = 78,
		AV_PIX_FMT_YUV444P10BE = 77,
		AV_PIX_FMT_YUV444P9LE = 76,
		AV_PIX_FMT_YUV444P9BE = 75,
		AV_PIX_FMT_YUV422P10LE = 74,
		AV_PIX_FMT_YUV422P10BE = 73,
		AV_PIX_FMT_YUV420P10LE = 72,
		AV_PIX_FMT_YUV420P10BE = 71,
		AV_PIX_FMT_YUV420P9LE = 70,
		AV_PIX_FMT_YUV420P9BE = 69,
		AV_PIX_FMT_BGR48LE = 68,
		AV_PIX_FMT_BGR48BE = 67,
		AV_PIX_FMT_GRAY8A = 66,
		AV_PIX_FMT_BGR444BE = 65,
		AV_PIX_FMT_BGR444LE = 64,
		AV_PIX_FMT_RGB444BE = 63,
		AV_PIX_FMT_RGB444LE = 62,
		AV_PIX_FMT_DXVA2_VLD = 61,
		AV_PIX_FMT_VDPAU_MPEG4 = 60,
		AV_PIX_FMT_YUV444P16BE = 59,
		AV_PIX_FMT_YUV444P16LE = 58,
		AV_PIX_FMT_YUV422P16BE = 57,
		AV_PIX_FMT_YUV422P16LE = 56,
		AV_PIX_FMT_YUV420P16BE = 55,
		AV_PIX_FMT_YUV420P16LE = 54,
		AV_PIX_FMT_VAAPI_VLD = 53,
		AV_PIX_FMT_VAAPI_IDCT = 52,
		AV_PIX_FMT_VAAPI_MOCO = 51,
		AV_PIX_FMT_BGR555LE = 50,
		AV_PIX_FMT_BGR555BE = 49,
		AV_PIX_FMT_BGR565LE = 48,
		AV_PIX_FMT_BGR565BE = 47,
		AV_PIX_FMT_RGB555LE = 46,
		AV_PIX_FMT_RGB555BE = 45,
		AV_PIX_FMT_RGB565LE = 44,
		AV_PIX_FMT_RGB565BE = 43,
		AV_PIX_FMT_RGB48LE = 42,
		AV_PIX_FMT_RGB48BE = 41,
		AV_PIX_FMT_VDPAU_VC1 = 40,
		AV_PIX_FMT_VDPAU_WMV3 = 39,
		AV_PIX_FMT_VDPAU_MPEG2 = 38,
		AV_PIX_FMT_VDPAU_MPEG1 = 37,
		AV_PIX_FMT_VDPAU_H264 = 36,
		AV_PIX_FMT_YUVA420P = 35,
		AV_PIX_FMT_YUVJ440P = 34,
		AV_PIX_FMT_YUV440P = 33,
		AV_PIX_FMT_GRAY16LE = 32,
		AV_PIX_FMT_GRAY16BE = 31,
		AV_PIX_FMT_BGRA = 30,
		AV_PIX_FMT_ABGR = 29,
		AV_PIX_FMT_RGBA = 28,
		AV_PIX_FMT_ARGB = 27,
		AV_PIX_FMT_NV21 = 26,
		AV_PIX_FMT_NV12 = 25,
		AV_PIX_FMT_RGB4_BYTE = 24,
		AV_PIX_FMT_RGB4 = 23,
		AV_PIX_FMT_RGB8 = 22,
		AV_PIX_FMT_BGR4_BYTE = 21,
		AV_PIX_FMT_BGR4 = 20,
		AV_PIX_FMT_BGR8 = 19,
		AV_PIX_FMT_UYYVYY411 = 18,
		AV_PIX_FMT_UYVY422 = 17,
		AV_PIX_FMT_XVMC_MPEG2_IDCT = 16,
		AV_PIX_FMT_XVMC_MPEG2_MC = 15,
		AV_PIX_FMT_YUVJ444P = 14,
		AV_PIX_FMT_YUVJ422P = 13,
		AV_PIX_FMT_YUVJ420P = 12,
		AV_PIX_FMT_PAL8 = 11,
		AV_PIX_FMT_MONOBLACK = 10,
		AV_PIX_FMT_MONOWHITE = 9,
		AV_PIX_FMT_GRAY8 = 8,
		AV_PIX_FMT_YUV411P = 7,
		AV_PIX_FMT_YUV410P = 6,
		AV_PIX_FMT_YUV444P = 5,
		AV_PIX_FMT_YUV422P = 4,
		AV_PIX_FMT_BGR24 = 3,
		AV_PIX_FMT_RGB24 = 2,
		AV_PIX_FMT_YUYV422 = 1,
		AV_PIX_FMT_YUV420P = 0,
		AV_PIX_FMT_NONE = -1
	}
}
