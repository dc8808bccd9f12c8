// Stand-in microphone (not NAudio's winmm capture): streams the WAV file named by the environment
// variable MICROPHONE_WAV (16 kHz 16-bit mono) at real-time pace, then silence once it ends.
using System;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveInEvent : IDisposable
    {
        private volatile bool stopRequested;

        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
        public int BufferMilliseconds { get; set; } = 100;
        public int NumberOfBuffers { get; set; } = 2;

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        /// <summary>Throws, as a missing device does, when no microphone file is set.</summary>
        public void StartRecording()
        {
            string path = Environment.GetEnvironmentVariable("MICROPHONE_WAV");
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("No microphone (MICROPHONE_WAV is not set).");
            var reader = new WaveFileReader(path);
            stopRequested = false;
            new Thread(() => Capture(reader)) { IsBackground = true, Name = "microphone" }.Start();
        }

        private void Capture(WaveFileReader reader)
        {
            Exception error = null;
            try
            {
                using (reader)
                {
                    int size = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
                    while (!stopRequested)
                    {
                        Thread.Sleep(BufferMilliseconds);
                        var buffer = new byte[size];
                        int read = 0, count;
                        while (read < size && (count = reader.Read(buffer, read, size - read)) > 0) read += count;
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, size));
                    }
                }
            }
            catch (Exception ex) { error = ex; }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        /// <summary>Returns at once; the capture thread raises RecordingStopped.</summary>
        public void StopRecording() { stopRequested = true; }

        public void Dispose() { stopRequested = true; }
    }
}
