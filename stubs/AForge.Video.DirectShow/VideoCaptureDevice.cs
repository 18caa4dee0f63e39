// Stand-in for AForge.Video.DirectShow.VideoCaptureDevice (a webcam; there is no camera here):
// once started, the stand-in camera produces 640x480 frames on its own thread, about 15 a second,
// each drawn from the frame number and the time, and raises NewFrame for each until stopped.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public class VideoCaptureDevice
    {
        internal const string StandInName = "Stand-in Camera";
        internal const string StandInMoniker = @"@device:pnp:\\?\stand-in#camera#0#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";

        private const int Width = 640, Height = 480, FrameIntervalMs = 66;

        private Thread thread;
        private ManualResetEvent stopEvent;

        public VideoCaptureDevice(string deviceMoniker)
        {
            Source = deviceMoniker;
        }

        public event NewFrameEventHandler NewFrame;

        public string Source { get; }

        public bool IsRunning => thread != null && thread.IsAlive;

        public void Start()
        {
            if (IsRunning) return;
            if (string.IsNullOrEmpty(Source))
                throw new ArgumentException("Video source is not specified.");
            if (Source != StandInMoniker)
                throw new ArgumentException("No video input device has the moniker " + Source);

            stopEvent = new ManualResetEvent(false);
            thread = new Thread(WorkerThread) { IsBackground = true, Name = Source };
            thread.Start();
        }

        public void SignalToStop()
        {
            stopEvent?.Set();
        }

        public void WaitForStop()
        {
            thread?.Join();
            thread = null;
        }

        public void Stop()
        {
            SignalToStop();
            WaitForStop();
        }

        private void WorkerThread()
        {
            long frameNumber = 0;
            do
            {
                using (var frame = DrawFrame(frameNumber++))
                {
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
            }
            while (!stopEvent.WaitOne(FrameIntervalMs));
        }

        private static Bitmap DrawFrame(long frameNumber)
        {
            var bitmap = new Bitmap(Width, Height);
            using (var g = Graphics.FromImage(bitmap))
            using (var background = new LinearGradientBrush(new Rectangle(0, 0, Width, Height),
                       Color.FromArgb(30, 60, 90), Color.FromArgb(90, 140, 180), (frameNumber * 6) % 360))
            using (var font = new Font(FontFamily.GenericSansSerif, 18f))
            {
                g.FillRectangle(background, 0, 0, Width, Height);
                g.DrawString(StandInName, font, Brushes.White, 20, 20);
                g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), font, Brushes.White, 20, 50);
                g.DrawString("Frame " + frameNumber, font, Brushes.White, 20, 80);
            }
            return bitmap;
        }
    }
}
