using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace GardeVio
{
    /// <summary>
    /// Records a short microphone clip for an alert (NAudio, WinMM wave-in). Device numbers are
    /// WinMM's; -1 is the system's default input. Where no audio system is there (no device, or
    /// no winmm as under Mono) it logs and gives an empty device list or a null file, so the alert
    /// goes on without audio.
    /// </summary>
    public class AudioRecorder
    {
        /// <summary>Input device names, indexed by WinMM device number.</summary>
        public static List<string> GetDevices()
        {
            var devices = new List<string>();
            try
            {
                for (int i = 0; i < WaveInEvent.DeviceCount; i++)
                    devices.Add(WaveInEvent.GetCapabilities(i).ProductName);
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioRecorder] Device enumeration failed: " + ex.Message);
            }
            return devices;
        }

        /// <summary>
        /// Records <paramref name="durationSeconds"/> seconds from the device into a WAV file
        /// under %TEMP%\GardeVio and returns its path, or null when recording failed.
        /// </summary>
        public async Task<string> RecordAsync(int deviceIndex, int durationSeconds, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (durationSeconds <= 0) durationSeconds = 10;
            string dir = Path.Combine(Path.GetTempPath(), "GardeVio");
            string path = Path.Combine(dir, $"audio_{DateTime.Now:yyyyMMdd_HHmmss_fff}.wav");
            WaveInEvent waveIn = null;
            WaveFileWriter writer = null;
            try
            {
                Directory.CreateDirectory(dir);
                waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceIndex,
                    WaveFormat = new WaveFormat(16000, 16, 1)
                };
                writer = new WaveFileWriter(path, waveIn.WaveFormat);
                var stopped = new TaskCompletionSource<Exception>();
                var w = writer;
                waveIn.DataAvailable += (s, e) => w.Write(e.Buffer, 0, e.BytesRecorded);
                waveIn.RecordingStopped += (s, e) => stopped.TrySetResult(e.Exception);

                waveIn.StartRecording();
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(durationSeconds), cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    waveIn.StopRecording();
                }
                Exception error = await stopped.Task.ConfigureAwait(false);
                if (error != null) throw error;

                writer.Dispose();
                writer = null;
                Logger.Log($"[AudioRecorder] Recorded {durationSeconds}s from device {deviceIndex} to {path}");
                return path;
            }
            catch (Exception ex)
            {
                Logger.Log($"[AudioRecorder] Recording from device {deviceIndex} failed: {ex.Message}");
                writer?.Dispose();
                writer = null;
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return null;
            }
            finally
            {
                writer?.Dispose();
                waveIn?.Dispose();
            }
        }
    }
}
