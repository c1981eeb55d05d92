/*
 * Checks the recorder end to end against a live X display: fixed coloured windows are mapped once
 * per test class, recordings are made through NScreenRecorder, Nffmpeg and NW32Helper, and each
 * video is probed and decoded back. Record writes a fresh temporary file per call, so the tests
 * share only the windows, the display connection and the mouse hook's last cursor point. Colour
 * checks use wide thresholds, so YUV420P encoding shifts don't turn a pure window colour into
 * "other".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AppLib;
using Xunit;

// Runs under an X display (xvfb-run -a): windows of known colours are put on the screen, and the
// videos are read back with ffprobe and ffmpeg.
public class RecorderTests
{
	[DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
	[DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
	[DllImport("libX11.so.6")] private static extern int XDisplayWidth(IntPtr display, int screen);
	[DllImport("libX11.so.6")] private static extern int XDisplayHeight(IntPtr display, int screen);
	[DllImport("libX11.so.6")] private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint borderWidth, ulong border, ulong background);
	[DllImport("libX11.so.6")] private static extern int XMapWindow(IntPtr display, IntPtr window);
	[DllImport("libX11.so.6")] private static extern int XWarpPointer(IntPtr display, IntPtr source, IntPtr destination, int sourceX, int sourceY, uint sourceWidth, uint sourceHeight, int x, int y);
	[DllImport("libX11.so.6")] private static extern int XSync(IntPtr display, bool discard);

	private static readonly IntPtr Display = XOpenDisplay(IntPtr.Zero);
	private static readonly IntPtr Root = XDefaultRootWindow(Display);
	// Blue from (0, 0) to (150, 150), red from (100, 100) to (300, 300) above it, green from (700, 400) to (900, 600).
	private static readonly IntPtr Blue = Window(0, 0, 150, 0x0000FF), Red = Window(100, 100, 200, 0xFF0000), Green = Window(700, 400, 200, 0x00FF00);

	static RecorderTests()
	{
		// The windows are made before any test, even one run alone; and the recorder's timer, on
		// the thread pool, is not held up while test threads block the pool's few threads.
		ThreadPool.SetMinThreads(16, 16);
	}

	private static IntPtr Window(int x, int y, uint size, ulong colour)
	{
		// Border width 0 keeps each window exactly size pixels wide, which the colour coordinates
		// rely on.
		IntPtr window = XCreateSimpleWindow(Display, Root, x, y, size, size, 0, 0, colour);
		XMapWindow(Display, window);
		// XSync makes the server create and map the window before any capture reads the screen.
		XSync(Display, false);
		return window;
	}

	private static void Warp(int x, int y)
	{
		// A zero source window moves the pointer to (x, y) on the root; the sleep gives the hook's
		// polling thread, which checks every 10 ms, time to see it.
		XWarpPointer(Display, IntPtr.Zero, Root, 0, 0, 0, 0, x, y);
		XSync(Display, false);
		Thread.Sleep(200);
	}

	private static byte[] Run(string program, string arguments)
	{
		using Process process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
		MemoryStream output = new MemoryStream();
		// The whole output is read before WaitForExit, so ffmpeg can't block on a full pipe.
		process.StandardOutput.BaseStream.CopyTo(output);
		process.WaitForExit();
		return output.ToArray();
	}

	/// <summary>The video's width, height, duration in seconds and frame count.</summary>
	private static double[] Probe(string file)
	{
		byte[] csv = Run("ffprobe", "-v error -count_frames -show_entries stream=width,height,duration,nb_read_frames -of csv=p=0 " + file);
		return System.Text.Encoding.ASCII.GetString(csv).Trim().Split(',').Select(double.Parse).ToArray();
	}

	/// <summary>Frame n of the video as RGB rows.</summary>
	private static byte[] Frame(string file, int n)
	{
		// The backslash escapes the comma inside the filter; rgb24 gives rows of width * 3 bytes,
		// top-down.
		return Run("ffmpeg", $"-v error -i {file} -vf select=eq(n\\,{n}) -frames:v 1 -f rawvideo -pix_fmt rgb24 -");
	}

	private static string Colour(byte[] frame, int width, int x, int y)
	{
		int i = (y * width + x) * 3;
		string[] names = { "red", "green", "blue" };
		// A channel is named when it is above 200 and the other two are below 60: (250, 20, 30) is
		// "red", (180, 20, 20) is "other".
		return names.Where((name, c) => frame[i + c] > 200 && frame[i + (c + 1) % 3] < 60 && frame[i + (c + 2) % 3] < 60).FirstOrDefault() ?? "other";
	}

	private static string Record(NRecordType type, IntPtr hwnd, int x, int y, int width, int height, int milliseconds)
	{
		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
		NScreenRecorder recorder = new NScreenRecorder(file, type, hwnd, x, y, width, height, 10, NAVPixelFormat.AV_PIX_FMT_YUV420P);
		recorder.Start();
		Thread.Sleep(milliseconds);
		recorder.Stop();
		// Dispose runs a second time here, so it must not throw.
		recorder.Dispose();
		recorder.Dispose();
		return file;
	}

	[Fact]
	public void NffmpegTestWritesOneSecondOfAChangingPicture()
	{
		string previous = Environment.CurrentDirectory;
		// Test writes test.mp4 into the current directory, so each run gets an empty one.
		Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
		try
		{
			using (Nffmpeg ffmpeg = new Nffmpeg())
			{
				ffmpeg.Test();
				ffmpeg.CloseContext();
				// 25 frames at 25 fps make one second.
				Assert.Equal(new double[] { 320, 240, 1, 25 }, Probe("test.mp4"));
				Assert.NotEqual(Frame("test.mp4", 0), Frame("test.mp4", 24));
				File.Delete("test.mp4");
				ffmpeg.Test();
			}
			// The second file is probed only after the using block, since disposal is what
			// finishes it.
			Assert.Equal(25, Probe("test.mp4")[3]);
		}
		finally
		{
			Environment.CurrentDirectory = previous;
		}
	}

	[Fact]
	public void DesktopWindowPtrIsTheRootWindow()
	{
		Assert.Equal(Root, NW32Helper.GetDesktopWindowPtr());
	}

	[Fact]
	public void NWindowDataShowsItsTitle()
	{
		Assert.Equal("Editor", new NWindowData { title = "Editor" }.ToString());
	}

	[Theory]
	[InlineData(NRecordType.SelectedArea)]
	[InlineData((NRecordType)0)]
	public void RecordsAnAreaWithTheScreensPixelsForTheTimeRecorded(NRecordType type)
	{
		string file = Record(type, IntPtr.Zero, 50, 50, 200, 200, 2000);
		double[] probe = Probe(file);
		// Area pixel (10, 10) is screen (60, 60), inside blue only; (150, 150) is screen (200,
		// 200), inside red. Frame 5 at 10 fps is half a second in.
		Assert.Equal(new double[] { 200, 200 }, probe[..2]);
		// Two seconds recorded; the range leaves room for start and stop timing.
		Assert.InRange(probe[2], 1.2, 2.2);
		byte[] frame = Frame(file, 5);
		Assert.Equal("blue", Colour(frame, 200, 10, 10));
		Assert.Equal("red", Colour(frame, 200, 150, 150));
	}

	[Theory]
	[InlineData(NRecordType.FullScreen)]
	[InlineData(NRecordType.SelectedWindow)]
	public void RecordsTheFullScreenAndTheDesktopWindow(NRecordType type)
	{
		int width = XDisplayWidth(Display, 0), height = XDisplayHeight(Display, 0);
		string file = Record(type, NW32Helper.GetDesktopWindowPtr(), 0, 0, width, height, 1000);
		Assert.Equal(new double[] { width, height }, Probe(file)[..2]);
		byte[] frame = Frame(file, 0);
		Assert.Equal("red", Colour(frame, width, 200, 200));
		Assert.Equal("green", Colour(frame, width, 800, 500));
	}

	[Fact]
	public void RecordsAWindowByItsHandle()
	{
		// The area is in the green window's own coordinates, so all of it is green.
		string file = Record(NRecordType.SelectedWindow, Green, 0, 0, 100, 100, 1000);
		Assert.Equal("green", Colour(Frame(file, 0), 100, 10, 10));
	}

	[Fact]
	public void EncodeVideoSamplePlacesTheCallersFrameByTime()
	{
		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
		// Blue 64x48 pixels in rows 288 bytes apart; the 32 bytes after each row are white.
		byte[] buffer = Enumerable.Range(0, 288 * 48).Select(i => (byte)(i % 288 >= 256 || i % 4 != 1 && i % 4 != 2 ? 255 : 0)).ToArray();
		using (NScreenRecorder recorder = new NScreenRecorder(file, NRecordType.SelectedArea, IntPtr.Zero, 0, 0, 64, 48, 10, NAVPixelFormat.AV_PIX_FMT_YUV420P))
		{
			// The first sample fills slot 0; an immediate second one lands in the same slot and
			// adds none. After 350 ms at 10 fps the slot is 3, so slots 1 to 3 are written: 3.
			Assert.Equal(1, recorder.EncodeVideoSample(buffer, 288));
			Assert.Equal(0, recorder.EncodeVideoSample(buffer, 288));
			Thread.Sleep(350);
			Assert.InRange(recorder.EncodeVideoSample(buffer, 288), 3, 5);
		}
		byte[] frame = Frame(file, 0);
		Assert.All(Enumerable.Range(0, 64 * 48), i => Assert.Equal("blue", Colour(frame, 64, i % 64, i / 64)));
	}

	[Fact]
	public void TestAndTestCaptureEncodeTheTestPictureAndTheScreen()
	{
		string test = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4"), capture = test + ".mp4";
		using (NScreenRecorder recorder = new NScreenRecorder(test, NRecordType.SelectedArea, IntPtr.Zero, 0, 0, 320, 240, 25, NAVPixelFormat.AV_PIX_FMT_YUV420P))
		{
			recorder.Test();
		}
		using (NScreenRecorder recorder = new NScreenRecorder(capture, NRecordType.SelectedArea, IntPtr.Zero, 0, 0, 320, 240, 25, NAVPixelFormat.AV_PIX_FMT_YUV420P))
		{
			recorder.TestCapture();
		}
		Assert.Equal(25, Probe(test)[3]);
		// TestCapture encodes a single frame of the screen at (0, 0), where blue and red lie.
		Assert.Equal(1, Probe(capture)[3]);
		Assert.Equal("blue", Colour(Frame(capture, 0), 320, 50, 50));
		Assert.Equal("red", Colour(Frame(capture, 0), 320, 150, 150));
	}

	[Fact]
	public void TrackMouseFollowsThePointerUntilTheHookIsRemoved()
	{
		NW32Helper.SetupMouseHook();
		try
		{
			Warp(800, 500);
			// The area is centred on (800, 500): its corner is (750, 450), so (10, 10) is screen
			// (760, 460), inside green.
			Assert.Equal("green", Colour(Frame(Record(NRecordType.TrackMouse, IntPtr.Zero, 0, 0, 100, 100, 500), 0), 100, 10, 10));
			// Near the corner, the area stays inside the screen: (0, 0) to (100, 100).
			Warp(5, 5);
			byte[] frame = Frame(Record(NRecordType.TrackMouse, IntPtr.Zero, 0, 0, 100, 100, 500), 0);
			Assert.Equal("blue", Colour(frame, 100, 1, 1));
			Assert.Equal("blue", Colour(frame, 100, 98, 98));
		}
		finally
		{
			NW32Helper.RemoveMouseHook();
		}
		Warp(800, 500);
		// With the hook gone the stored cursor point stays at (5, 5), so the area is still the
		// blue corner.
		Assert.Equal("blue", Colour(Frame(Record(NRecordType.TrackMouse, IntPtr.Zero, 0, 0, 100, 100, 500), 0), 100, 10, 10));
	}
}
