using System;
using System.IO;
using System.Threading;

namespace AlreLix.Client.Services
{
    /// <summary>
    /// Plays one PCM WAV file through winmm and reports the end of playback with PlayCompleted,
    /// which System.Media.SoundPlayer lacks. Play returns at once; the sound plays on a background
    /// thread. PlayCompleted is raised on that thread when the sound ends, is stopped, or is cut
    /// off by another PlaySound in this process.
    /// </summary>
    public partial class SoundPlayer : IDisposable
    {
        private readonly string _wavPath;
        private byte[]? _wavData;
        private int _isPlaying;

        public event EventHandler? PlayCompleted;

        public SoundPlayer(string wavPath)
        {
            _wavPath = wavPath;
        }

        /// <summary>Reads the file into memory, so playback does not touch the disk.</summary>
        public void Load()
        {
            _wavData = File.ReadAllBytes(_wavPath);
        }

        public void Play()
        {
            if (_wavData == null) Load();
            byte[] data = _wavData!;
            Interlocked.Exchange(ref _isPlaying, 1);
            var worker = new Thread(() =>
            {
                try
                {
                    PlaySound(data, IntPtr.Zero, SND_MEMORY | SND_SYNC | SND_NODEFAULT);
                }
                finally
                {
                    Interlocked.Exchange(ref _isPlaying, 0);
                    PlayCompleted?.Invoke(this, EventArgs.Empty);
                }
            }) { IsBackground = true, Name = "SoundPlayer.winmm" };
            worker.Start();
        }

        /// <summary>
        /// Stops the sound only while this player is the one playing, so a late Stop does not
        /// cut off another player's sound. It does not wait for the playback thread.
        /// </summary>
        public void Stop()
        {
            if (Volatile.Read(ref _isPlaying) == 1)
            {
                PlaySound(null, IntPtr.Zero, 0);
            }
        }

        public void Dispose()
        {
            Stop();
            _wavData = null;
        }
    }
}
