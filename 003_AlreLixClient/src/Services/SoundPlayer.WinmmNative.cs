/*
 * Declares a value record of channel action fields and the winmm PlaySound import with flags for
 * playing an in-memory WAV image.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace AlreLix.Client.Services
{
    public readonly record struct WinmmChannelAction(
        string Action,
        string Source,
        long OwnerToken,
        long Generation,
        long Timestamp);

    /// <summary>
    /// winmm half of SoundPlayer: PlaySound on an in-memory WAV image.
    /// </summary>
    public partial class SoundPlayer
    {
        /// <summary>
        /// SND_SYNC returns only after playback ends; SND_NODEFAULT plays no default sound on
        /// failure.
        /// </summary>
        private const uint SND_SYNC = 0x0000;
        private const uint SND_NODEFAULT = 0x0002;
        /// <summary>
        /// Makes pszSound be read as a WAV image, not a file name.
        /// </summary>
        private const uint SND_MEMORY = 0x0004;

        /// <summary>
        /// Keeps the Win32 error for Marshal.GetLastWin32Error when PlaySound returns false.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(byte[]? pszSound, IntPtr hmod, uint fdwSound);
    }
}
