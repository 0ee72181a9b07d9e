/*
 * Plays notification audio: an optional shake alert, then a spoken message. The message is
 * synthesized over a WebSocket engine into a temporary WAV and played through SoundPlayer, or
 * spoken by a local SpeechSynthesizer when synthesis, the payload or playback fails. All state is
 * static and is shared by thread-pool workers, async continuations and the WPF dispatcher, guarded
 * by four locks; where locks nest, _soundOutputLock is taken first. Staleness is tracked by
 * counters: the playback gate's message generation, a shake generation, and an output owner token
 * that every SoundPlayer claimant bumps so that late completions of an older player leave a newer
 * player's state alone. PlayMessageAsync waits for a pending shake before speaking, and Stop
 * cancels all of these and releases temp files and the synthesizer belonging to the generation it
 * targets.
 */
using System;
using System.IO;
using System.Media;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlreLix.Client.Services
{
    public static class AudioTtsService
    {
        /// <summary>
        /// MediaPlayer for message audio, read and written without a lock; PlayMessageAsync only
        /// stops and closes it, and Stop swaps it out and closes it on the dispatcher thread.
        /// </summary>
        private static MediaPlayer? _mediaPlayer;
        /// <summary>
        /// MediaPlayer for the MP3 shake fallback, created and replaced on the dispatcher thread;
        /// its own MediaEnded and MediaFailed handlers clear it only while it is still the same
        /// instance.
        /// </summary>
        private static MediaPlayer? _shakePlayer;
        /// <summary>
        /// SoundPlayer playing the shake WAV; non-null only while that playback holds the output,
        /// and IsShakeActiveForTest reads it.
        /// </summary>
        private static SoundPlayer? _shakeSoundPlayer;
        /// <summary>
        /// Completion source of the latest shake request: true when the alert played fully, false
        /// when only a substitute sound or nothing played, canceled when superseded or stopped;
        /// EnsureShakeSoundFinishedAsync waits on it.
        /// </summary>
        private static TaskCompletionSource<bool>? _shakePlaybackTcs;
        /// <summary>
        /// Estimated shake length and its Stopwatch start timestamp are written by both shake
        /// paths, and the timestamp is reset to zero whenever a shake is superseded, stopped or
        /// falls back.
        /// </summary>
        private static int _shakeSoundDurationMs = 1880;
        private static long _shakeSoundPlayTimestamp;

        /// <summary>
        /// Incremented by every PlayShakeSound and every Stop; each shake worker captures its own
        /// value and abandons its work once the shared value has moved on.
        /// </summary>
        private static long _currentShakeGeneration;
        /// <summary>
        /// Cancels the pending shake worker's delays; it is cancelled and disposed whenever a new
        /// shake starts or Stop runs.
        /// </summary>
        private static CancellationTokenSource? _currentShakeCts;
        /// <summary>
        /// Lease generation of the last SAPI fallback, -1 before the first; a second fallback
        /// request for the same generation is dropped.
        /// </summary>
        private static long _sapiExecutedGeneration = -1;
        private static readonly object _shakeLock = new();

        /// <summary>
        /// Guards output ownership: owner token, active and voice SoundPlayers, voice generation
        /// and the voice cancellation source.
        /// </summary>
        private static readonly object _soundOutputLock = new();
        /// <summary>
        /// Each claim or release of the output takes the next counter value, so an old token never
        /// matches again. Example: a voice claims token 4; a shake then terminates it (active token
        /// becomes 5) and claims 6; the voice's PlayCompleted compares 4 with 6 and leaves the
        /// shake's fields untouched.
        /// </summary>
        private static long _outputOwnerTokenCounter = 0;
        private static long _activeOutputOwnerToken = 0;
        /// <summary>
        /// Whichever SoundPlayer currently holds the output, shake or voice;
        /// TerminateActiveOutputUnderLock stops it but leaves disposal to its owner.
        /// </summary>
        private static SoundPlayer? _activeOutputPlayer;
        private static SoundPlayer? _activeVoicePlayer;
        /// <summary>
        /// -1 means no voice is playing.
        /// </summary>
        private static long _activeVoiceGeneration = -1;
        /// <summary>
        /// Cancelling this ends PlayMessageAsync's wait for the voice early, after which its
        /// finally stops and disposes the player.
        /// </summary>
        private static CancellationTokenSource? _activeVoiceCts;

        /// <summary>
        /// Temp MP3/WAV paths with the generation that owns them; a generation of zero or less
        /// means unowned, and only an untargeted Stop claims such files.
        /// </summary>
        private static string? _activeTempFile;
        private static string? _activeTempWavFile;
        private static long _activeTempFileGeneration = -1;
        private static readonly object _fileLock = new();

        private static readonly object _synthLock = new();
        /// <summary>
        /// Synthesizer of the running SAPI fallback and its lease generation, kept so Stop can
        /// cancel and dispose the speech of the generation it targets.
        /// </summary>
        private static SpeechSynthesizer? _activeSynth;
        private static long _activeSynthGeneration = -1;
        /// <summary>
        /// Issues a lease with a generation and token per PlayMessageAsync call; IsCurrent and
        /// CancelCurrent are used throughout to detect and end stale work.
        /// </summary>
        private static readonly LatestWinsOperationGate _messagePlaybackGate = new();

        internal static LatestWinsOperationGate MessagePlaybackGate => _messagePlaybackGate;
        /// <summary>
        /// Reports the WAV path when no MP3 path is recorded.
        /// </summary>
        internal static string? ActiveTempFile { get { lock (_fileLock) return _activeTempFile ?? _activeTempWavFile; } }
        internal static string? ActiveTempWavFile { get { lock (_fileLock) return _activeTempWavFile; } }
        internal static long ActiveTempFileGeneration { get { lock (_fileLock) return _activeTempFileGeneration; } }
        internal static Action? BeforeFileCleanupOutsideLockHookForTest { get; set; }
        internal static SoundPlayer? CurrentVoicePlayer { get { lock (_soundOutputLock) { return _activeVoicePlayer; } } }
        internal static long ActiveVoiceGeneration { get { lock (_soundOutputLock) { return _activeVoiceGeneration; } } }
        internal static MediaPlayer? CurrentMediaPlayer => _mediaPlayer;

        /// <summary>
        /// The file is recorded with generation -1, so Stop treats it as unowned and deletes it
        /// only on an untargeted call.
        /// </summary>
        internal static void SetActiveTempFileForTest(string? file)
        {
            lock (_fileLock)
            {
                _activeTempFile = file;
                _activeTempFileGeneration = -1;
            }
        }

        internal static void SetMediaPlayerForTest(MediaPlayer? player)
        {
            _mediaPlayer = player;
        }

        internal static void CleanupExactPlayerForTest(MediaPlayer player, string tempFile, long generation)
        {
            CleanupExactPlayer(player, tempFile, generation);
        }

        /// <summary>
        /// When set, the synthesis seam replaces the WebSocket synthesis call in PlayMessageAsync,
        /// and the delay seam is awaited at the start of each shake worker with that shake's token.
        /// </summary>
        internal static Func<string, string, string, CancellationToken, Task<bool>>? SynthesisSeamForTest { get; set; }
        internal static Func<string, string, CancellationToken, Task<Mp3PcmWavDecodeResult>>? DecodeSeamForTest { get; set; }
        internal static Func<CancellationToken, Task>? ShakeDelaySeamForTest { get; set; }
        /// <summary>
        /// Makes the shake worker throw before any file is checked, so its outer catch completes
        /// the shake with false.
        /// </summary>
        internal static bool SimulateShakeSoundFailureForTest { get; set; } = false;
        internal static bool WasMediaPlayerInvokedForNeuralVoiceForTest { get; set; } = false;
        /// <summary>
        /// True while a shake WAV holds the output or the latest shake completion source is still
        /// pending.
        /// </summary>
        internal static bool IsShakeActiveForTest
        {
            get
            {
                lock (_shakeLock)
                {
                    return _shakeSoundPlayer != null || (_shakePlaybackTcs != null && !_shakePlaybackTcs.Task.IsCompleted);
                }
            }
        }
        internal static Action<string>? OnShakeSoundRequestedForTest { get; set; }
        internal static Action<string>? OnTextPlaybackStartedForTest { get; set; }
        internal static Action<string, string>? OnTextPlaybackStartedDetailedForTest { get; set; }
        internal static Action<string>? OnSapiFallbackTriggeredForTest { get; set; }
        internal static Func<long, CancellationToken, Task>? BeforeVoicePlayLockHookForTest { get; set; }
        internal static Action<long, string>? OnVoicePlayCommittedForTest { get; set; }
        internal static Action<WinmmChannelAction>? OnWinmmChannelActionForTest { get; set; }

        /// <summary>
        /// Sends a PLAY or STOP record with a Stopwatch timestamp to the test observer; any
        /// exception thrown by the observer is swallowed and playback continues.
        /// </summary>
        private static void RecordWinmmAction(string action, string source, long ownerToken, long generation)
        {
            try
            {
                OnWinmmChannelActionForTest?.Invoke(new WinmmChannelAction(action, source, ownerToken, generation, System.Diagnostics.Stopwatch.GetTimestamp()));
            }
            catch { }
        }

        /// <summary>
        /// Invalidates the current output owner token and halts any active SoundPlayer.
        /// MUST be called under _soundOutputLock.
        /// </summary>
        private static void TerminateActiveOutputUnderLock(string reason, long generation = -1)
        {
            // The previous owner's PlayCompleted handler and finally blocks compare against the
            // active token, so replacing it here makes them find a mismatch and skip clearing the
            // fields. The voice fields are reset before Stop is issued, all under the caller's
            // lock.
            long oldToken = _activeOutputOwnerToken;
            _activeOutputOwnerToken = ++_outputOwnerTokenCounter;
            var oldSoundPlayer = _activeOutputPlayer;
            _activeOutputPlayer = null;
            _activeVoicePlayer = null;
            _activeVoiceGeneration = -1;

            // Only Stop is called; the player is disposed by whichever path created it, in its own
            // finally.
            if (oldSoundPlayer != null)
            {
                try
                {
                    RecordWinmmAction("STOP", reason, oldToken, generation);
                    oldSoundPlayer.Stop();
                }
                catch { }
            }
        }

        /// <summary>
        /// Cancellation of the gate, the shake, the voice wait and the output happens for any call
        /// that passes the generation guard; only temp-file deletion and synthesizer disposal are
        /// filtered by generation. A value of -1 targets the gate's current generation.
        /// </summary>
        public static void Stop(long targetGeneration = -1)
        {
            try
            {
                string? toDelete = null;
                string? toDeleteWav = null;
                SpeechSynthesizer? synthToDispose = null;

                lock (_soundOutputLock)
                {
                    // A targeted stop for an older generation is ignored. Example: Stop(5) after
                    // generation 6 has begun returns at once, so a late stop for an earlier
                    // message does not cut off the newer one; Stop(6) or Stop(-1) proceed.
                    if (targetGeneration > 0 && _messagePlaybackGate.CurrentGeneration > targetGeneration)
                    {
                        Log($"[AudioTts] Stop called for older generation {targetGeneration}, but current is {_messagePlaybackGate.CurrentGeneration}. Ignoring.");
                        return;
                    }

                    // Upper bound for an untargeted stop: temp files and synthesizers owned by
                    // this or any earlier positive generation are claimed.
                    long intendedGen = targetGeneration > 0 ? targetGeneration : _messagePlaybackGate.CurrentGeneration;

                    // Cancels the current lease token, which PlayMessageAsync and the SAPI worker
                    // check after each await and on each poll.
                    _messagePlaybackGate.CancelCurrent();
                    // Nested inside _soundOutputLock, the same order PlayShakeSound uses. The
                    // generation bump fails every running shake worker's check, and cancelling the
                    // completion source releases anyone in EnsureShakeSoundFinishedAsync.
                    lock (_shakeLock)
                    {
                        _currentShakeGeneration++;
                        try { _currentShakeCts?.Cancel(); _currentShakeCts?.Dispose(); } catch { }
                        _currentShakeCts = null;

                        _shakePlaybackTcs?.TrySetCanceled();
                        _shakePlaybackTcs = null;
                        _shakeSoundPlayer = null;
                        Interlocked.Exchange(ref _shakeSoundPlayTimestamp, 0);
                    }
                    // Ends the voice wait's delay so PlayMessageAsync reaches its finally; the
                    // source is not disposed here because that finally disposes it.
                    try { _activeVoiceCts?.Cancel(); } catch { }
                    _activeVoiceCts = null;
                    TerminateActiveOutputUnderLock("GlobalStop", intendedGen);

                    // Paths are claimed under the lock and deleted later outside all locks.
                    // Example: files owned by generation 4 are claimed by Stop(-1) while the
                    // current generation is 6, and by Stop(4), but not by Stop(5).
                    lock (_fileLock)
                    {
                        if (_activeTempFileGeneration > 0 && (targetGeneration == -1 ? _activeTempFileGeneration <= intendedGen : _activeTempFileGeneration == targetGeneration))
                        {
                            toDelete = _activeTempFile;
                            _activeTempFile = null;
                            toDeleteWav = _activeTempWavFile;
                            _activeTempWavFile = null;
                            _activeTempFileGeneration = -1;
                        }
                        else if (_activeTempFileGeneration <= 0 && targetGeneration == -1)
                        {
                            toDelete = _activeTempFile;
                            _activeTempFile = null;
                            toDeleteWav = _activeTempWavFile;
                            _activeTempWavFile = null;
                        }
                    }

                    // Same ownership rules as the temp files, applied to the SAPI synthesizer.
                    lock (_synthLock)
                    {
                        if (_activeSynthGeneration > 0 && (targetGeneration == -1 ? _activeSynthGeneration <= intendedGen : _activeSynthGeneration == targetGeneration))
                        {
                            synthToDispose = _activeSynth;
                            _activeSynth = null;
                            _activeSynthGeneration = -1;
                        }
                        else if (_activeSynthGeneration <= 0 && targetGeneration == -1 && _activeSynth != null)
                        {
                            synthToDispose = _activeSynth;
                            _activeSynth = null;
                        }
                    }
                }

                // Runs after every lock has been released, before any cleanup I/O.
                try { BeforeFileCleanupOutsideLockHookForTest?.Invoke(); } catch { }

                // MediaPlayer is a WPF dispatcher object, so it is closed on the dispatcher
                // thread: inline when already there, otherwise through a blocking Invoke. With no
                // Application, this cleanup is skipped. No lock is held here, so the blocking
                // Invoke does not wait while this service's locks are held.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                Action uiCleanup = () =>
                {
                    try
                    {
                        var p1 = _mediaPlayer;
                        _mediaPlayer = null;
                        p1?.Stop();
                        p1?.Close();

                        var p2 = _shakePlayer;
                        _shakePlayer = null;
                        p2?.Stop();
                        p2?.Close();
                    }
                    catch { }
                };

                if (dispatcher != null)
                {
                    if (dispatcher.CheckAccess())
                    {
                        uiCleanup();
                    }
                    else
                    {
                        try { dispatcher.Invoke(uiCleanup); } catch { }
                    }
                }

                // Deletion with retries happens only after the claim, so no other path still
                // refers to these paths through the shared fields.
                TryDeleteFile(toDelete);
                TryDeleteFile(toDeleteWav);

                if (synthToDispose != null)
                {
                    // Pending speech is cancelled before disposal; the SAPI worker's finally then
                    // finds _activeSynth no longer pointing at its synthesizer and skips its own
                    // dispose.
                    try { synthToDispose.SpeakAsyncCancelAll(); synthToDispose.Dispose(); } catch { }
                }

                Log("Audio playback forcefully stopped.");
            }
            catch { }
        }

        /// <summary>
        /// Returns immediately: the caller's thread only swaps shake state, and playback runs on
        /// the thread pool. Under both locks a new generation, token source and completion source
        /// replace the old ones, and any current output, including a playing voice, is terminated.
        /// The worker then tries the WAV through SoundPlayer, then the MP3 through MediaPlayer on
        /// the dispatcher, and finally the system exclamation sound.
        /// </summary>
        public static void PlayShakeSound()
        {
            try
            {
                // Both alert files are looked up in the assets folder under the application base
                // directory.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string wavPath = Path.Combine(baseDir, "assets", "shake_alert.wav");
                string mp3Path = Path.Combine(baseDir, "assets", "shake_alert.mp3");

                long generation;
                CancellationTokenSource cts;
                TaskCompletionSource<bool> tcs;

                lock (_soundOutputLock)
                {
                    lock (_shakeLock)
                    {
                        generation = ++_currentShakeGeneration;
                        try { _currentShakeCts?.Cancel(); _currentShakeCts?.Dispose(); } catch { }
                        _currentShakeCts = new CancellationTokenSource();
                        cts = _currentShakeCts;

                        TerminateActiveOutputUnderLock($"ShakeSupersede:gen{generation}", generation);
                        _shakeSoundPlayer = null;

                        _shakePlaybackTcs?.TrySetCanceled();
                        // With RunContinuationsAsynchronously, waiters' continuations do not run
                        // inline on the thread that completes the source; several completions here
                        // happen while _shakeLock is held.
                        _shakePlaybackTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        tcs = _shakePlaybackTcs;
                        // A zero timestamp marks a shake that has not started sounding.
                        Interlocked.Exchange(ref _shakeSoundPlayTimestamp, 0);
                    }
                }

                // Run on thread pool to avoid blocking main thread if file doesn't exist or hangs
                ThreadPool.QueueUserWorkItem(async _ =>
                {
                    try
                    {
                        if (ShakeDelaySeamForTest != null)
                        {
                            await ShakeDelaySeamForTest(cts.Token).ConfigureAwait(false);
                        }

                        // Stop or a newer shake may have run during the delay seam; the request
                        // then ends canceled without touching any file.
                        if (cts.IsCancellationRequested)
                        {
                            tcs.TrySetCanceled();
                            return;
                        }

                        if (SimulateShakeSoundFailureForTest)
                            throw new InvalidOperationException("Simulated shake alert failure for test.");

                        // The WAV route takes precedence; if loading or playing it throws, control
                        // falls through to the MP3 route below.
                        if (File.Exists(wavPath))
                        {
                            SoundPlayer? loadedSoundPlayer = null;
                            long ownerToken = 0;
                            try
                            {
                                FileInfo fi = new FileInfo(wavPath);
                                // Duration is estimated from file size: the 44 header bytes are
                                // subtracted, the rest is scaled, 100 ms is added, and the result
                                // is at least 500 ms. Example: 96,044 bytes gives 96,000 × 1000 /
                                // 48,000 = 2000, plus 100 = 2100 ms; a 1,000-byte file gives about
                                // 120 and is raised to 500.
                                int durationMs = (int)Math.Max(500, Math.Ceiling((fi.Length - 44) * 1000.0 / 48000.0 + 100.0));
                                Log($"[SoundPlayer] Loading shake alert WAV ({wavPath}, size={fi.Length} bytes, estimatedDuration={durationMs}ms)...");

                                // Loading happens outside the locks, so file reading does not hold
                                // up Stop or other claimants.
                                loadedSoundPlayer = new SoundPlayer(wavPath);
                                loadedSoundPlayer.Load();

                                lock (_soundOutputLock)
                                {
                                    lock (_shakeLock)
                                    {
                                        // A newer shake or a Stop may have run during the load;
                                        // the loaded player is then discarded and the request ends
                                        // canceled, and the finally finds no token to release.
                                        if (_currentShakeGeneration != generation || cts.IsCancellationRequested || _shakePlaybackTcs != tcs)
                                        {
                                            try { loadedSoundPlayer.Dispose(); } catch { }
                                            loadedSoundPlayer = null;
                                            tcs.TrySetCanceled();
                                            return;
                                        }

                                        // A voice that claimed the output after this shake was
                                        // requested is terminated here, and the shake takes a
                                        // fresh token so that voice's handlers cannot clear its
                                        // state.
                                        TerminateActiveOutputUnderLock($"ShakeStart:gen{generation}", generation);
                                        ownerToken = ++_outputOwnerTokenCounter;
                                        _activeOutputOwnerToken = ownerToken;
                                        _activeOutputPlayer = loadedSoundPlayer;
                                        _shakeSoundPlayer = loadedSoundPlayer;
                                        _shakeSoundDurationMs = durationMs;
                                        Interlocked.Exchange(ref _shakeSoundPlayTimestamp, System.Diagnostics.Stopwatch.GetTimestamp());
                                        RecordWinmmAction("PLAY", "ShakeAlert", ownerToken, generation);
                                        loadedSoundPlayer.Play();
                                    }
                                }
                                Log($"[SoundPlayer] Shake alert audio ('请注意！') 播放请求已发出 (PCM WAV: {fi.Length} bytes, duration={durationMs}ms).");
                                OnShakeSoundRequestedForTest?.Invoke(wavPath);
                                // Completion is judged by the estimated duration rather than a
                                // playback event; Stop or a newer shake cancels the token, which
                                // surfaces as OperationCanceledException below.
                                await Task.Delay(durationMs, cts.Token).ConfigureAwait(false);

                                // Reports success only if no newer shake or Stop arrived during
                                // the wait.
                                lock (_shakeLock)
                                {
                                    if (_currentShakeGeneration == generation && !cts.IsCancellationRequested)
                                        tcs.TrySetResult(true);
                                    else
                                        tcs.TrySetCanceled();
                                }
                                return;
                            }
                            catch (OperationCanceledException)
                            {
                                tcs.TrySetCanceled();
                                return;
                            }
                            catch (Exception ex)
                            {
                                Log($"[SoundPlayer] Failed to load/play WAV via SoundPlayer: [{ex.GetType().Name}] {ex.Message}. Falling back to MediaPlayer...");
                                lock (_soundOutputLock)
                                {
                                    lock (_shakeLock)
                                    {
                                        if (_currentShakeGeneration != generation || cts.IsCancellationRequested || _shakePlaybackTcs != tcs)
                                        {
                                            tcs.TrySetCanceled();
                                            return;
                                        }
                                        Interlocked.Exchange(ref _shakeSoundPlayTimestamp, 0);
                                    }
                                }
                            }
                            finally
                            {
                                // Releases the output only if this player still owns it, taking a
                                // new token so stale checks keep failing; the player is disposed
                                // on every exit, including success after the wait.
                                lock (_soundOutputLock)
                                {
                                    if (ownerToken > 0 && _activeOutputOwnerToken == ownerToken && _activeOutputPlayer == loadedSoundPlayer)
                                    {
                                        _activeOutputPlayer = null;
                                        _shakeSoundPlayer = null;
                                        _activeOutputOwnerToken = ++_outputOwnerTokenCounter;
                                    }
                                }
                                try { loadedSoundPlayer?.Dispose(); } catch { }
                            }
                        }

                        if (cts.IsCancellationRequested)
                        {
                            tcs.TrySetCanceled();
                            return;
                        }

                        // With no MP3 either, the system exclamation plays and the request
                        // completes with false, unless it has been superseded.
                        if (!File.Exists(mp3Path))
                        {
                            Log("[Audio] Neither shake_alert.wav nor shake_alert.mp3 found in assets directory. Playing system exclamation.");
                            lock (_shakeLock)
                            {
                                if (_currentShakeGeneration != generation || cts.IsCancellationRequested)
                                {
                                    tcs.TrySetCanceled();
                                    return;
                                }
                            }
                            SystemSounds.Exclamation.Play();
                            tcs.TrySetResult(false);
                            return;
                        }

                        // The MP3 route needs the WPF dispatcher; without one the request
                        // completes with false and nothing is played.
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        if (dispatcher == null)
                        {
                            tcs.TrySetResult(false);
                            return;
                        }

                        // Awaiting covers only the dispatcher-side setup; the completion source is
                        // finished later by MediaEnded, MediaFailed or the setup catch.
                        await dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                lock (_shakeLock)
                                {
                                    if (_currentShakeGeneration != generation || cts.IsCancellationRequested)
                                    {
                                        tcs.TrySetCanceled();
                                        return;
                                    }
                                }

                                // Any earlier shake MediaPlayer is stopped and closed before being
                                // replaced, on the same dispatcher thread as Stop's cleanup.
                                try
                                {
                                    _shakePlayer?.Stop();
                                    _shakePlayer?.Close();
                                }
                                catch { }

                                MediaPlayer shakePlayer = new MediaPlayer();
                                _shakePlayer = shakePlayer;
                                lock (_shakeLock)
                                {
                                    // The MP3 route records its own fixed duration and start time
                                    // instead of a size-based estimate.
                                    _shakeSoundDurationMs = 1950;
                                    Interlocked.Exchange(ref _shakeSoundPlayTimestamp, System.Diagnostics.Stopwatch.GetTimestamp());
                                }

                                shakePlayer.Open(new Uri(mp3Path));
                                shakePlayer.Volume = 1.0;

                                shakePlayer.MediaOpened += (s, e) =>
                                {
                                    Log($"[MediaPlayer] Shake alert audio opened successfully (Duration={shakePlayer.NaturalDuration}, HasAudio={shakePlayer.HasAudio}).");
                                };

                                // On failure the player is closed and cleared if still current;
                                // unless superseded, the exclamation sound substitutes and the
                                // result is false.
                                shakePlayer.MediaFailed += (s, e) =>
                                {
                                    Log($"[MediaPlayer] Shake alert audio playback failed: {e.ErrorException?.Message} (HResult={e.ErrorException?.HResult:X8})");
                                    try { shakePlayer.Close(); if (_shakePlayer == shakePlayer) _shakePlayer = null; } catch { }
                                    lock (_shakeLock)
                                    {
                                        if (_currentShakeGeneration != generation || cts.IsCancellationRequested)
                                        {
                                            tcs.TrySetCanceled();
                                            return;
                                        }
                                    }
                                    SystemSounds.Exclamation.Play();
                                    tcs.TrySetResult(false);
                                };

                                // Natural end reports success only while this shake is still
                                // current.
                                shakePlayer.MediaEnded += (s, e) =>
                                {
                                    Log("[MediaPlayer] Shake alert audio playback completed.");
                                    try { shakePlayer.Close(); if (_shakePlayer == shakePlayer) _shakePlayer = null; } catch { }
                                    lock (_shakeLock)
                                    {
                                        if (_currentShakeGeneration == generation && !cts.IsCancellationRequested)
                                            tcs.TrySetResult(true);
                                        else
                                            tcs.TrySetCanceled();
                                    }
                                };

                                shakePlayer.Play();
                                Log("[MediaPlayer] Shake alert audio 播放请求已发出 (MediaPlayer.Play).");
                                OnShakeSoundRequestedForTest?.Invoke(mp3Path);
                            }
                            catch (Exception ex)
                            {
                                Log("[MediaPlayer] Shake sound playback setup error: " + ex.Message);
                                lock (_shakeLock)
                                {
                                    if (_currentShakeGeneration != generation || cts.IsCancellationRequested)
                                    {
                                        tcs.TrySetCanceled();
                                        return;
                                    }
                                }
                                SystemSounds.Exclamation.Play();
                                tcs.TrySetResult(false);
                            }
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        tcs.TrySetCanceled();
                    }
                    catch (Exception ex)
                    {
                        Log("[Audio] PlayShakeSound background worker exception: " + ex.Message);
                        tcs.TrySetResult(false);
                    }
                });
            }
            catch (Exception ex)
            {
                Log("[Audio] PlayShakeSound unexpected error: " + ex.Message);
            }
        }

        /// <summary>
        /// Bounded wait for the latest shake request. A null source, as after Stop or before any
        /// shake, returns at once.
        /// </summary>
        private static async Task EnsureShakeSoundFinishedAsync(CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool>? tcs;
            lock (_shakeLock)
            {
                tcs = _shakePlaybackTcs;
            }
            if (tcs == null)
                return;

            // Cancelling the caller's token cancels the shared shake completion source itself, not
            // only this wait.
            using var registration = cancellationToken.Register(() => tcs!.TrySetCanceled());

            try
            {
                Log("[Audio] Waiting for shake alert ('请注意！') to complete before reading text...");
                // The wait is capped at five seconds; completion, cancellation, timeout and faults
                // all return normally, so callers decide what to do by re-checking their own
                // lease.
                await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                Log("[Audio] Shake alert wait completed. Starting text speech.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
                Log("[Audio] Shake alert wait timed out (5s safety limit). Proceeding to text speech.");
            }
            catch (Exception ex)
            {
                Log($"[Audio] Shake alert wait ended: {ex.Message}. Proceeding to text speech.");
            }
        }

        private static void Log(string msg)
        {
            ClientFileLogger.Log("AudioTtsService", msg);
        }

        /// <summary>
        /// Closes the given player, clears _mediaPlayer only if it is that same instance, then
        /// releases and deletes the temp file.
        /// </summary>
        private static void CleanupExactPlayer(MediaPlayer player, string tempFile, long generation)
        {
            try
            {
                player.Close();
                if (_mediaPlayer == player) _mediaPlayer = null;
            }
            catch { }

            CleanupTempFileIfOwned(tempFile);
        }

        /// <summary>
        /// Clears whichever tracked path matches, ignoring case, and resets the owning generation
        /// once neither path is tracked; the file is deleted whether or not it matched.
        /// </summary>
        private static void CleanupTempFileIfOwned(string? tempFile)
        {
            if (string.IsNullOrEmpty(tempFile)) return;
            lock (_fileLock)
            {
                if (string.Equals(_activeTempFile, tempFile, StringComparison.OrdinalIgnoreCase)) _activeTempFile = null;
                if (string.Equals(_activeTempWavFile, tempFile, StringComparison.OrdinalIgnoreCase)) _activeTempWavFile = null;
                if (_activeTempFile == null && _activeTempWavFile == null) _activeTempFileGeneration = -1;
            }
            TryDeleteFile(tempFile);
        }

        /// <summary>
        /// Pair version of the above; both given paths are deleted even when neither was tracked.
        /// The Monitor lock is re-entrant, so calling this while already holding _fileLock works on
        /// the same thread.
        /// </summary>
        private static void CleanupTempFiles(string? mp3Path, string? wavPath)
        {
            lock (_fileLock)
            {
                if (!string.IsNullOrEmpty(mp3Path) && string.Equals(_activeTempFile, mp3Path, StringComparison.OrdinalIgnoreCase))
                    _activeTempFile = null;
                if (!string.IsNullOrEmpty(wavPath) && string.Equals(_activeTempWavFile, wavPath, StringComparison.OrdinalIgnoreCase))
                    _activeTempWavFile = null;
                if (_activeTempFile == null && _activeTempWavFile == null)
                    _activeTempFileGeneration = -1;
            }
            TryDeleteFile(mp3Path);
            TryDeleteFile(wavPath);
        }

        /// <summary>
        /// At most three attempts. An IOException on the first or second attempt sleeps 50 ms and
        /// retries; a third IOException or any other exception is logged and ends the loop. A
        /// missing file or empty path does nothing. Example: a file locked for 80 ms fails twice
        /// and is deleted on the third try.
        /// </summary>
        private static void TryDeleteFile(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        Log("Deleted temporary TTS file: " + path);
                    }
                }
                catch (IOException) when (i < 2)
                {
                    Thread.Sleep(50);
                    continue;
                }
                catch (Exception ex)
                {
                    Log($"Failed to delete temporary TTS file '{path}' (attempt {i + 1}): {ex.Message}");
                }
                break;
            }
        }
        /// <summary>
        /// Acquires a lease, hands its generation to onLeaseStarted so the caller can later call
        /// Stop with it, waits out any shake, then synthesizes and plays. Every failure path ends
        /// in ExecuteSapiFallback, and the lease is re-checked after every await so stale work
        /// stops.
        /// </summary>
        public static async Task PlayMessageAsync(
            string message,
            string voice = "zh-CN-XiaoxiaoNeural",
            Action<long>? onLeaseStarted = null)
        {
            using var lease = _messagePlaybackGate.Acquire();
            onLeaseStarted?.Invoke(lease.Generation);

            try
            {
                // A newer message or a Stop may take over during the shake wait, so the lease is
                // checked again before any synthesis.
                await EnsureShakeSoundFinishedAsync(lease.Token);
                if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation)) return;

                // Both paths stay empty until built; the cleanup helpers ignore empty paths.
                string tempFile = "";
                string tempWavFile = "";
                
                try
                {
                    // The temp folder comes from settings; a relative value is resolved against
                    // the application base directory and created if missing.
                    string cachedTempFolder = Config.Settings.Load().TempFolder;
                    string resolvedTempFolder = Path.IsPathRooted(cachedTempFolder) 
                        ? cachedTempFolder 
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cachedTempFolder);
                    
                    if (!Directory.Exists(resolvedTempFolder))
                        Directory.CreateDirectory(resolvedTempFolder);

                    // A GUID in "N" format makes each call's file name unique; only the .wav path
                    // is passed to synthesis, and the .mp3 path serves as the second candidate for
                    // playback.
                    tempFile = Path.Combine(resolvedTempFolder, "notify_" + Guid.NewGuid().ToString("N") + ".mp3");
                    tempWavFile = Path.ChangeExtension(tempFile, ".wav");
                    
                    try 
                    {
                        // Probe decision. If the capabilities file exists and the subprocess is
                        // available, a true dynamicCapabilityDetected skips the probe. If the
                        // subprocess is unavailable, the probe is skipped. Otherwise it runs.
                        var capabilitiesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "tts_capabilities.json");
                        bool needsProbe = true;
                        
                        if (File.Exists(capabilitiesPath) && WindowsEdgeTtsService.CheckWsSubprocessAvailability())
                        {
                            try
                            {
                                string capJson = File.ReadAllText(capabilitiesPath);
                                using var jsonDoc = System.Text.Json.JsonDocument.Parse(capJson);
                                var root = jsonDoc.RootElement;
                                // GetBoolean throws on a non-boolean value, which the catch turns
                                // into a probe.
                                if (root.TryGetProperty("dynamicCapabilityDetected", out var dynCapEl) && dynCapEl.GetBoolean() == true)
                                {
                                    Log("[AudioEngine] Client boot capability info exists and dynamicCapabilityDetected=true, skipping synthesis.");
                                    needsProbe = false;
                                }
                                else
                                {
                                    Log("[AudioEngine] Client boot capability info is pending, triggering secondary probe.");
                                    needsProbe = true;
                                }
                            }
                            catch (Exception parseEx)
                            {
                                Log($"[AudioEngine] Failed to read or parse client boot capability info in AudioTtsService: {parseEx.Message}. Triggering probe.");
                                needsProbe = true;
                            }
                        }
                        else if (!WindowsEdgeTtsService.CheckWsSubprocessAvailability())
                        {
                            string reason = WindowsEdgeTtsService._lastWorkerFilePath == null
                                ? "Worker file missing or not packaged"
                                : (System.IO.File.Exists(WindowsEdgeTtsService._lastWorkerFilePath)
                                    ? "Current process host is a .NET service host (dotnet.exe / cmd.exe /c dotnet / wt.exe -- autodetect-none / nopfVortex.exe / conhost.exe)"
                                    : "Worker file missing or not packaged");
                            Log($"[AudioEngine] Skipping secondary probe — subprocess mode unavailable at startup ({reason}).");
                            needsProbe = false;
                        }

                        if (needsProbe)
                        {
                            Log("[AudioEngine] No boot capability info or probe pending. Initiating dynamic capability test and writing results to local logs...");
                            // A failed probe is only logged; synthesis is still attempted
                            // afterwards.
                            await WindowsEdgeTtsService.TryConnectToWsEngineAsync();
                        }
                    }
                    catch (Exception capEx)
                    {
                        Log("[AudioEngine] Dynamic capability lazy-gated probe failed: " + capEx.Message);
                    }

                    // While the interactive flag is set, synthesis is skipped: the fallback
                    // reporter is notified and SAPI speaks. The flag is then cleared, so the next
                    // message tries synthesis again.
                    if (WindowsEdgeTtsService._isInteractiveSpeechActive)
                    {
                        Log($"[AudioEngine] Skipping Edge/Enhanced online streaming TTS because local SAPI interactive dialog recitation is active (gen={lease.Generation}). Falling back to local SAPI SpeechSynthesizer directly.");
                        LocalVoiceFallbackReporter.OnLocalAudioEngineFallbackDetected?.Invoke();
                        ExecuteSapiFallback(message, lease, voice);
                        WindowsEdgeTtsService._isInteractiveSpeechActive = false;
                        return;
                    }

                    bool success = SynthesisSeamForTest != null
                        ? await SynthesisSeamForTest(message, tempWavFile, voice, lease.Token)
                        : await WindowsEdgeTtsService.SynthesizeWebSocketBinaryAsync(message, tempWavFile, voice, lease.Token);

                    // A slow synthesis may be overtaken by a newer message or a Stop; the stale
                    // result is then not played.
                    if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation)) return;

                    // Temp files recorded for a different generation are deleted here, and the
                    // shared record is cleared; this call's own paths stay only in local
                    // variables.
                    lock (_fileLock)
                    {
                        if (_activeTempFileGeneration != lease.Generation)
                            CleanupTempFiles(_activeTempFile, _activeTempWavFile);
                        _activeTempFile = null;
                        _activeTempWavFile = null;
                    }
                    
                    if (!success)
                    {
                        Log($"[AudioEngine] Active voice engine: LOCAL_SAPI (Requested neural voice '{voice}' or edge-tts lib failed/not installed, using local Windows SAPI fallback; gen={lease.Generation}).");
                        ExecuteSapiFallback(message, lease, voice);
                        return;
                    }

                    // A WAV under 1000 bytes counts as empty, and the MP3 path is tried instead;
                    // if that is also missing or under 1000 bytes, SAPI speaks. A missing WAV
                    // skips this block and is caught by the next check.
                    string wavSource = tempWavFile.Replace("MARKER_SPLASH", "");
                    if (File.Exists(wavSource) && new FileInfo(wavSource).Length < 1000)
                    {
                        wavSource = tempFile.Replace("MARKER_SPLASH", "");
                        if (!File.Exists(wavSource) || new FileInfo(wavSource).Length < 1000)
                        {
                            Log($"[AudioEngine] MP3 payload is empty, triggering LOCAL_SAPI fallback (gen={lease.Generation}).");
                            ExecuteSapiFallback(message, lease, voice);
                            return;
                        }
                    }

                    if (!File.Exists(wavSource))
                    {
                        Log($"[AudioEngine] WAV file not found, triggering LOCAL_SAPI fallback (gen={lease.Generation}).");
                        ExecuteSapiFallback(message, lease, voice);
                        return;
                    }

                    // Fallback duration of 150 ms per character plus 2500 ms. Example: 20
                    // characters give 5500 ms. It is replaced by the header calculation when the
                    // file has at least 44 bytes and a non-zero sample rate.
                    int durationMs = message.Length * 150 + 2500;
                    Log($"[AudioEngine] Loading and playing synthesized audio (gen={lease.Generation}): {wavSource}");
                    OnTextPlaybackStartedForTest?.Invoke("ws");
                    OnTextPlaybackStartedDetailedForTest?.Invoke("ws", message);
                    try
                    {
                        _mediaPlayer?.Stop();
                        _mediaPlayer?.Close();
                        FileInfo decodedWav = new FileInfo(wavSource);
                        long wavSampleRate = 0, wavFrameCount = 0;
                        int wavBits = 0, wavChannels = 0;
                        // Reads the canonical WAV header: channels at offset 22, sample rate right
                        // after at 24, bits per sample at 34; all bytes past the 44-byte header
                        // count as audio data.
                        if (decodedWav.Length >= 44)
                        {
                            using var hs = new FileStream(wavSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            using var hr = new BinaryReader(hs);
                            hs.Seek(22, SeekOrigin.Begin);
                            wavChannels = hr.ReadUInt16();
                            wavSampleRate = hr.ReadUInt32();
                            hs.Seek(34, SeekOrigin.Begin);
                            wavBits = hr.ReadUInt16();
                            long dataBytes = Math.Max(0, decodedWav.Length - 44);
                            // Frames are data bytes divided by the bytes per frame, and zero when
                            // channels or bits are zero.
                            wavFrameCount = wavChannels > 0 && wavBits > 0
                                ? dataBytes / (wavChannels * (wavBits / 8))
                                : 0;
                            // Example: 24,000 Hz, mono, 16-bit, 96,044 bytes gives 96,000 / 2 =
                            // 48,000 frames, 2000 ms + 750 = 2750 ms. The result is at least 1000
                            // ms.
                            durationMs = wavSampleRate > 0
                                ? (int)Math.Max(1000, Math.Ceiling(wavFrameCount * 1000.0 / wavSampleRate + 750))
                                : durationMs;
                        }
                        Log($"[AudioEngine] Decoded WAV ready: path={Path.GetFileName(wavSource)}, bytes={decodedWav.Length}, sampleRate={wavSampleRate}Hz, bitsPerSample={wavBits}, channels={wavChannels}, frameCount={wavFrameCount}, expectedDuration={durationMs}ms");

                        long playGeneration = lease.Generation;
                        if (BeforeVoicePlayLockHookForTest != null)
                            await BeforeVoicePlayLockHookForTest(playGeneration, lease.Token);
                        // The test hook may await, so the lease is re-checked before taking the
                        // output lock.
                        if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(playGeneration))
                        {
                            Log($"[AudioEngine] Generation {playGeneration} is stale before WinMM playback. Skipping playback.");
                            return;
                        }
                        CancellationTokenSource singleUseVoiceCts = null!;
                        SoundPlayer localVoicePlayer = null!;
                        long ownerToken = 0;
                        var voiceStopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        bool playbackStarted = false;
                        try
                        {
                            // The recheck, termination of the current output (a shake or an older
                            // voice), registration of the cancellation source, load, token claim,
                            // handler subscription and Play all happen under one lock hold, so
                            // Stop cannot slip between them.
                            lock (_soundOutputLock)
                            {
                                if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(playGeneration))
                                {
                                    Log($"[AudioEngine] Generation {playGeneration} became stale/cancelled while acquiring _soundOutputLock. Aborting WinMM playback.");
                                    return;
                                }
                                TerminateActiveOutputUnderLock($"VoiceInterrupt:stale-gen{_activeVoiceGeneration}->gen{playGeneration}", playGeneration);

                                singleUseVoiceCts = new CancellationTokenSource();
                                _activeVoiceCts = singleUseVoiceCts;
                                _activeVoiceGeneration = playGeneration;
                                localVoicePlayer = new SoundPlayer(wavSource);
                                localVoicePlayer.Load();
                                ownerToken = ++_outputOwnerTokenCounter;
                                _activeOutputOwnerToken = ownerToken;
                                _activeOutputPlayer = localVoicePlayer;
                                _activeVoicePlayer = localVoicePlayer;
                                // The handler clears the shared fields only while this player
                                // still owns the output, but it always signals voiceStopped so the
                                // wait below ends.
                                localVoicePlayer.PlayCompleted += (_, __) =>
                                {
                                    lock (_soundOutputLock)
                                    {
                                        if (_activeOutputOwnerToken == ownerToken && ReferenceEquals(_activeOutputPlayer, localVoicePlayer))
                                        {
                                            _activeOutputPlayer = null;
                                            _activeVoicePlayer = null;
                                            _activeVoiceGeneration = -1;
                                        }
                                    }
                                    voiceStopped.TrySetResult(true);
                                };
                                RecordWinmmAction("PLAY", "Voice", ownerToken, playGeneration);
                                localVoicePlayer.Play();
                                playbackStarted = true;
                            }
                        }
                        finally
                        {
                            // If the claim did not finish, because of a stale return or because
                            // Load or Play threw, any partial registration is undone and both
                            // objects are disposed. An exception still propagates, and the outer
                            // catch turns it into a SAPI fallback.
                            if (!playbackStarted)
                            {
                                lock (_soundOutputLock)
                                {
                                    if (_activeOutputOwnerToken == ownerToken && ReferenceEquals(_activeOutputPlayer, localVoicePlayer))
                                    {
                                        _activeOutputPlayer = null;
                                        _activeVoicePlayer = null;
                                        _activeVoiceGeneration = -1;
                                        if (ReferenceEquals(_activeVoiceCts, singleUseVoiceCts)) _activeVoiceCts = null;
                                    }
                                }
                                singleUseVoiceCts?.Dispose();
                                localVoicePlayer?.Dispose();
                            }
                        }

                        OnVoicePlayCommittedForTest?.Invoke(ownerToken, wavSource);

                        try
                        {
                            // Waits for the completion event or a safety timer of the expected
                            // duration plus 5000 ms. Stop cancels this source through
                            // _activeVoiceCts, which ends the timer; WhenAny completes in every
                            // case.
                            await Task.WhenAny(voiceStopped.Task, Task.Delay(durationMs + 5000, singleUseVoiceCts.Token)).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        finally
                        {
                            // Ownership is released only if still held, taking a new token; the
                            // player is then stopped and disposed whatever happened.
                            lock (_soundOutputLock)
                            {
                                if (_activeOutputOwnerToken == ownerToken)
                                {
                                    _activeOutputOwnerToken = ++_outputOwnerTokenCounter;
                                    if (ReferenceEquals(_activeVoiceCts, singleUseVoiceCts)) _activeVoiceCts = null;
                                }
                            }
                            try { localVoicePlayer.Stop(); } catch { }
                            localVoicePlayer.Dispose();
                            singleUseVoiceCts.Dispose();
                        }
                        Log($"PlayMessageAsync completed (WebSocket Binary TTS, gen={lease.Generation}).");
                    }
                    finally
                    {
                        try
                        {
                            // Removes both temp paths and a fixed MainWindow_Synthesis_Temp.mp3 in
                            // the base directory; errors are ignored.
                            CleanupTempFiles(tempFile, tempWavFile);
                            var mainMp3 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainWindow_Synthesis_Temp.mp3");
                            if (File.Exists(mainMp3)) File.Delete(mainMp3);
                        }
                        catch { }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Log($"PlayMessageAsync 发生未预期致命错误，绕过 Edge TTS 执行 SAPI 兜底播报: {ex.Message}");
                    ExecuteSapiFallback(message, lease, voice);
                }
            }
            catch (Exception ex)
            {
                Log($"PlayMessageAsync 发生未预期致命错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns at once after the staleness and duplicate checks; speaking happens on a
        /// thread-pool worker.
        /// </summary>
        private static void ExecuteSapiFallback(
            string message,
            OperationLease lease,
            string voice)
        {
            if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation))
            {
                Log($"[SAPI] Generation {lease.Generation} is no longer current or cancelled. Skipping fallback.");
                return;
            }

            // Exchange returns the previous value. Example: the first call for generation 7 gets
            // back 6 and proceeds; a second call for 7 gets 7 and is skipped.
            if (Interlocked.Exchange(ref _sapiExecutedGeneration, lease.Generation) == lease.Generation)
            {
                Log($"[SAPI] Fallback already executed for generation {lease.Generation}. Skipping duplicate fallback invocation.");
                return;
            }

            OnSapiFallbackTriggeredForTest?.Invoke(voice);

            // The async lambda runs with no awaiting caller, so the outer catch keeps any escaping
            // exception inside the worker.
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    SpeechSynthesizer? synth = null;
                    try
                    {
                        if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation))
                            return;

                        // A shake may have been requested since the fallback was queued, so the
                        // worker waits for it again and then re-checks the lease.
                        await EnsureShakeSoundFinishedAsync(lease.Token).ConfigureAwait(false);

                        if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation))
                            return;

                        Log($"[AudioEngine] Active voice engine: LOCAL_SAPI (Requested neural voice '{voice}' unavailable, using local Windows SAPI fallback; gen={lease.Generation}).");

                        // Under the lock, any earlier synthesizer has its speech cancelled and is
                        // disposed, and the new one is recorded with this generation so Stop can
                        // find it.
                        lock (_synthLock)
                        {
                            if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation))
                                return;

                            try
                            {
                                _activeSynth?.SpeakAsyncCancelAll();
                                _activeSynth?.Dispose();
                            }
                            catch { }

                            synth = new SpeechSynthesizer();
                            _activeSynth = synth;
                            _activeSynthGeneration = lease.Generation;
                        }

                        // With no installed voices the worker returns, and the finally disposes
                        // the synthesizer.
                        var installedVoices = synth.GetInstalledVoices();
                        if (installedVoices == null || installedVoices.Count == 0)
                        {
                            Log($"[SAPI] No installed voices found on this system (gen={lease.Generation}). SAPI cannot speak.");
                            return;
                        }

                        System.Speech.Synthesis.InstalledVoice? chosenVoice = null;
                        // Picks the first enabled voice whose culture's two-letter language name
                        // is "zh"; if none matches or selection fails, the default voice stays.
                        foreach (var iv in installedVoices)
                        {
                            if (!iv.Enabled) continue;
                            if (iv.VoiceInfo.Culture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase))
                            {
                                chosenVoice = iv;
                                break;
                            }
                        }

                        if (chosenVoice != null)
                        {
                            try
                            {
                                synth.SelectVoice(chosenVoice.VoiceInfo.Name);
                                Log($"[SAPI] Selected local SAPI voice: '{chosenVoice.VoiceInfo.Name}' (Culture={chosenVoice.VoiceInfo.Culture.Name}) for gen={lease.Generation}. Note: This is a Windows SAPI electronic voice.");
                            }
                            catch (Exception ex)
                            {
                                Log($"[SAPI] Failed to select voice '{chosenVoice.VoiceInfo.Name}': {ex.Message}. Falling back to default.");
                            }
                        }
                        else
                        {
                            Log($"[SAPI] No Chinese (zh) SAPI voice found. System default voice will be used for gen={lease.Generation}. Note: This is a Windows SAPI electronic voice.");
                        }

                        synth.SetOutputToDefaultAudioDevice();
                        synth.Rate = 0;
                        synth.Volume = 100;

                        // Cancelling the lease cancels speech at once; the poll loop also checks
                        // IsCurrent, which covers a newer generation whose start does not cancel
                        // this token.
                        using var cancelReg = lease.Token.Register(() => 
                        {
                            try { synth?.SpeakAsyncCancelAll(); } catch { }
                        });

                        if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation))
                            return;

                        Log($"[SAPI] Local SAPI SpeechSynthesizer playback started (gen={lease.Generation})...");
                        OnTextPlaybackStartedForTest?.Invoke("sapi");
                        OnTextPlaybackStartedDetailedForTest?.Invoke("sapi", message);
                        // SpeakAsync returns a Prompt; the loop polls it every 30 ms, so this pool
                        // thread stays busy until speech ends or the lease goes stale.
                        var prompt = synth.SpeakAsync(message);
                        while (!prompt.IsCompleted)
                        {
                            if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation))
                                break;
                            Thread.Sleep(30);
                        }

                        if (lease.Token.IsCancellationRequested || !_messagePlaybackGate.IsCurrent(lease.Generation))
                        {
                            try { synth?.SpeakAsyncCancelAll(); } catch { }
                            Log($"[SAPI] Local SAPI SpeechSynthesizer cancelled (gen={lease.Generation}).");
                        }
                        else
                        {
                            Log($"[SAPI] Local SAPI SpeechSynthesizer playback finished (gen={lease.Generation}).");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"SpeechSynthesizer fallback failed (gen={lease.Generation}): {ex.Message}");
                    }
                    finally
                    {
                        // Disposes only if this synthesizer is still the active one; if Stop or a
                        // newer fallback has taken it, that path has already cancelled and
                        // disposed it.
                        lock (_synthLock)
                        {
                            if (synth != null && ReferenceEquals(_activeSynth, synth))
                            {
                                _activeSynth = null;
                                _activeSynthGeneration = -1;
                                try { synth.Dispose(); } catch { }
                            }
                        }
                    }
                }
                catch { }
            });
        }
    }
}
