using System;
using System.IO;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace NORROMEX
{
    /// <summary>
    /// Helper for playing SNMP alert sounds
    /// </summary>
    public static class SnmpAlertSound
    {
        public enum AlertType
        {
            SoftBeep,
            SystemDing,
            Chime,
            CustomFile
        }

        /// <summary>
        /// Guards _activeDevice and _activeReader, which Stop and the playback task touch from
        /// different threads.
        /// </summary>
        private static readonly object _lock = new();
        private static WaveOutEvent? _activeDevice;
        private static AudioFileReader? _activeReader;

        public static void Stop()
        {
            lock (_lock)
            {
                if (_activeDevice != null)
                {
                    // Each step has its own try, so a failing Stop still disposes and clears the
                    // field.
                    try { _activeDevice.Stop(); } catch { }
                    try { _activeDevice.Dispose(); } catch { }
                    _activeDevice = null;
                }
                if (_activeReader != null)
                {
                    try { _activeReader.Dispose(); } catch { }
                    _activeReader = null;
                }
            }
        }

        public static void Play(AlertType type = AlertType.SoftBeep, double volume = 0.5, string? customPath = null)
        {
            // Out-of-range input is clamped, e.g. 1.7 becomes 1.0 and -0.2 becomes 0.0; only
            // CustomFile uses it.
            float vol = (float)Math.Clamp(volume, 0.0, 1.0);

            switch (type)
            {
                case AlertType.SoftBeep:
                    PlaySoftBeep();
                    break;
                case AlertType.SystemDing:
                    System.Media.SystemSounds.Asterisk.Play();
                    break;
                case AlertType.Chime:
                    PlayChime();
                    break;
                case AlertType.CustomFile:
                    // An empty or missing file falls back to the soft beep rather than silence.
                    if (!string.IsNullOrEmpty(customPath) && File.Exists(customPath))
                    {
                        PlayCustomFile(customPath, vol);
                    }
                    else
                    {
                        PlaySoftBeep(); // Fallback
                    }
                    break;
            }
        }

        private static void PlaySoftBeep()
        {
            // Generate a soft beep programmatically
            Task.Run(() =>
            {
                // Console.Beep blocks for its duration, so it runs on a pool thread to keep the
                // caller free.
                try
                {
                    Console.Beep(800, 150);
                }
                catch { /* No console, silently ignore */ }
            });
        }

        private static void PlayChime()
        {
            Task.Run(() =>
            {
                try
                {
                    // Two-tone chime
                    Console.Beep(523, 100);
                    // 100 ms tone, 50 ms gap, 200 ms tone: about 350 ms in all.
                    Thread.Sleep(50);
                    Console.Beep(659, 200);
                }
                catch { }
            });
        }

        private static void PlayCustomFile(string path, float volume)
        {
            // Stops the current sound on the caller's thread before the new one is queued.
            Stop(); // Stop any existing sound
            Task.Run(() =>
            {
                try
                {
                    // NOTE: No "using" here — these objects must stay alive across the
                    // background thread so playback can safely be stopped (Vol OFF)
                    // while the sound is still playing.
                    var reader = new AudioFileReader(path);
                    var device = new WaveOutEvent();

                    lock (_lock)
                    {
                        // Monitor locks are reentrant, so calling Stop while holding _lock does
                        // not deadlock; this catches a sound registered after the Stop above.
                        Stop(); // a sound started just before this one
                        _activeReader = reader;
                        _activeDevice = device;
                    }

                    device.Init(reader);
                    device.Volume = volume;
                    device.Play();

                    // Wait until playback finishes OR is stopped externally (Stop() disposes
                    // the device, which makes Playing go false immediately).
                    while (device.PlaybackState == PlaybackState.Playing)
                    {
                        // Polls every 100 ms until playback ends or Stop ends it.
                        Thread.Sleep(100);
                    }

                    lock (_lock)
                    {
                        // Only clear the shared references if we still own them
                        // (a new sound may have started and replaced them).
                        if (_activeDevice == device)
                        {
                            _activeDevice = null;
                            _activeReader = null;
                        }
                    }

                    device.Dispose();
                    reader.Dispose();
                }
                catch
                {
                    /* Ignore playback errors */
                }
            });
        }
    }
}
