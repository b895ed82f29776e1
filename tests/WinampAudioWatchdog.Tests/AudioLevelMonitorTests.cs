using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace WinampAudioWatchdog.Tests
{
    public class AudioLevelMonitorTests
    {
        internal static readonly string DeviceFile = Path.Combine(Path.GetTempPath(), "audio-output.raw");

        internal static byte[] Floats(params float[] samples)
        {
            var bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        // Plays a buffer on the stand-in device and waits until the monitor has taken it.
        private static void Play(AudioLevelMonitor audio, byte[] buffer)
        {
            double before = audio.LastDb;
            File.WriteAllBytes(DeviceFile + ".test", buffer);
            // Writing under another name and then moving means the capture loop, which takes
            // whatever bytes stand in the file, sees the buffer whole or not at all.
            File.Move(DeviceFile + ".test", DeviceFile, overwrite: true);
            var clock = Stopwatch.StartNew();
            while (audio.LastDb == before && clock.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(20);
        }

        [Fact]
        public void OnlyBuffersAtOrAboveTheThresholdMoveLastAudioSeen()
        {
            Logger.Init(Path.GetTempFileName());
            // Removes a leftover buffer so the first capture is the one this test plays.
            File.Delete(DeviceFile);
            using var audio = new AudioLevelMonitor();
            audio.Start(-45);
            var launched = audio.LastAudioSeenUtc;
            Thread.Sleep(50);

            // The largest magnitude, 0.5, gives 20·log10(0.5) ≈ -6.02 dB, inside the asserted
            // range and above the -45 threshold.
            Play(audio, Floats(0.1f, -0.5f, 0.25f, 0f));
            Assert.InRange(audio.LastDb, -6.1, -5.9);
            var seen = audio.LastAudioSeenUtc;
            Assert.True(seen > launched);

            // A peak of 0.003 gives about -50.5 dB, below -45, so the timestamp must stay where
            // the first buffer left it.
            Play(audio, Floats(0.003f, -0.002f));
            Assert.InRange(audio.LastDb, -51, -50);
            Assert.Equal(seen, audio.LastAudioSeenUtc);
        }

        [Fact]
        public void Pcm16FullScaleReads0DbAndDigitalSilenceTheFloor()
        {
            var peakDb = typeof(AudioLevelMonitor).GetMethod("CalculatePeakDb", BindingFlags.NonPublic | BindingFlags.Static)!;
            double PeakDb(byte[] buffer, WaveFormat format) => (double)peakDb.Invoke(null, new object[] { buffer, buffer.Length, format })!;

            // -32768 is 16-bit full scale, so it reads 0 dB; all-zero floats have no finite log
            // and read the -120 floor.
            Assert.Equal(0, PeakDb(BitConverter.GetBytes((short)-32768), new WaveFormat(48000, 16, 2)), 6);
            Assert.Equal(-120, PeakDb(Floats(0f, 0f), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
        }
    }
}
