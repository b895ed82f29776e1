// Stand-in for the loopback capture of Windows' audio output device, which can't run here.
// The output device is one file, audio-output.raw in the temp folder: about every 100 ms, whatever
// bytes stand in it are taken and handed on as the captured buffer. It computes no level.
using System;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : IDisposable
    {
        private static readonly string DeviceFile = Path.Combine(Path.GetTempPath(), "audio-output.raw");
        private Thread? _thread;
        private volatile bool _recording;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _recording = true;
            _thread = new Thread(CaptureLoop) { IsBackground = true };
            _thread.Start();
        }

        public void StopRecording()
        {
            if (!_recording) return;
            _recording = false;
            _thread?.Join();
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => StopRecording();

        private void CaptureLoop()
        {
            while (_recording)
            {
                Thread.Sleep(100);
                byte[] buffer;
                try
                {
                    buffer = File.ReadAllBytes(DeviceFile);
                    File.Delete(DeviceFile);
                }
                catch (IOException)
                {
                    // Nothing playing: a loopback delivers nothing.
                    continue;
                }
                if (buffer.Length > 0)
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }
    }
}
