// Stand-in for AForge.Video (the AForge.NET video library, not served as a package here):
// the new-frame event pattern a video source uses to hand each captured frame to its listeners.
using System;
using System.Drawing;

namespace AForge.Video
{
    /// <summary>Raised by a video source for every new frame.</summary>
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    /// <summary>
    /// Carries one frame. The source disposes the frame once every handler has returned, so a
    /// handler that keeps it must clone it.
    /// </summary>
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; }
    }
}
