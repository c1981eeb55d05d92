using System;
using System.Threading;
using AppLib;

// Records the top-left 640x480 of the screen for three seconds into the file named on the command line.
string fileName = args.Length > 0 ? args[0] : "screen.mp4";
using (NScreenRecorder recorder = new NScreenRecorder(fileName, NRecordType.SelectedWindow, NW32Helper.GetDesktopWindowPtr(), 0, 0, 640, 480, 10, NAVPixelFormat.AV_PIX_FMT_YUV420P))
{
	recorder.Start();
	Thread.Sleep(3000);
	recorder.Stop();
}
Console.WriteLine("Recorded " + fileName);
