using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using AForge.Video;
using AForge.Video.DirectShow;

namespace GardeVio
{
    /// <summary>
    /// Lists the video input devices and takes a single photo from one of them for the login
    /// alert. Device indexes are positions in GetAvailableDevices, as AppSettings.SelectedWebcamDeviceIndex
    /// stores them.
    /// </summary>
    public class WebcamCapture
    {
        /// <summary>How long to wait for the camera's first frame.</summary>
        private const int FrameTimeoutMs = 5000;

        /// <summary>Friendly names of the video input devices; empty when there are none.</summary>
        public List<string> GetAvailableDevices()
        {
            var names = new List<string>();
            try
            {
                foreach (FilterInfo device in new FilterInfoCollection(FilterCategory.VideoInputDevice))
                    names.Add(device.Name);
            }
            catch (Exception ex)
            {
                Logger.Log($"[Webcam] Listing devices failed: {ex.Message}");
            }
            return names;
        }

        /// <summary>
        /// Takes one frame from the device at <paramref name="deviceIndex"/> and returns it as JPEG
        /// bytes. An index that is unset (-1) or no longer present falls back to the first device.
        /// Returns null when there is no device or no frame arrives in time.
        /// </summary>
        public byte[] CapturePhoto(int deviceIndex)
        {
            try
            {
                var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                if (devices.Count == 0)
                {
                    Logger.Log("[Webcam] No video input device found.");
                    return null;
                }
                if (deviceIndex < 0 || deviceIndex >= devices.Count) deviceIndex = 0;

                Bitmap photo = null;
                using (var frameArrived = new ManualResetEventSlim(false))
                {
                    var camera = new VideoCaptureDevice(devices[deviceIndex].MonikerString);
                    NewFrameEventHandler onFrame = (sender, e) =>
                    {
                        // Frames come one after another on the device's thread, and the device
                        // disposes each after the event, so the first one is kept as a copy.
                        if (photo != null) return;
                        photo = (Bitmap)e.Frame.Clone();
                        frameArrived.Set();
                    };
                    camera.NewFrame += onFrame;
                    camera.Start();
                    try
                    {
                        frameArrived.Wait(FrameTimeoutMs);
                    }
                    finally
                    {
                        camera.NewFrame -= onFrame;
                        camera.SignalToStop();
                        camera.WaitForStop();
                    }
                }

                if (photo == null)
                {
                    Logger.Log("[Webcam] No frame received from " + devices[deviceIndex].Name);
                    return null;
                }
                using (photo)
                using (var jpeg = new MemoryStream())
                {
                    photo.Save(jpeg, ImageFormat.Jpeg);
                    return jpeg.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[Webcam] Capture failed: {ex.Message}");
                return null;
            }
        }
    }
}
