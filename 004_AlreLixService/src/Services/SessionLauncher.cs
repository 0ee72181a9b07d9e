/*
 * Starts a client executable inside a given Windows terminal session from a service and reports
 * whether it started, its process id, the session and the token passed on its command line.
 * LaunchProcessInUserSession gets the session user's token, tries to make a primary duplicate of
 * it, builds that user's environment block and calls CreateProcessAsUser on the interactive
 * desktop. If the launch fails with the duplicate, it retries with the original token. The public
 * helpers BuildCommandLineArgs, GetStartupWindowFlags and GetCreationFlags turn the launch intent
 * and the environment result into the command line, window visibility and creation flags it uses,
 * and one finally block releases whatever tokens and environment block were obtained.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace AlreLix.Service.Services
{
    public static class SessionLauncher
    {
        // WTS Session Query and token processing constants
        private const int TokenSessionId = 7; // TokenSessionId

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DuplicateTokenEx(
            IntPtr hExistingToken,
            uint dwDesiredAccess,
            IntPtr lpTokenAttributes,
            int impersonationLevel,
            int tokenType,
            out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string? lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string? lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, ref uint TokenInformation, uint TokenInformationLength);

        /// <summary>
        /// Arguments for DuplicateTokenEx: request every access the caller can be granted, and
        /// produce a primary token, the kind CreateProcessAsUser needs, rather than an
        /// impersonation token.
        /// </summary>
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// Filled by CreateProcessAsUser with the new process and thread handles and ids; whoever
        /// receives it owns both handles and must close them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// cb must hold the marshalled size of this struct, and lpDesktop, dwFlags and wShowWindow
        /// are the only other members set here, so the rest stay zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string? lpReserved;
            public string? lpDesktop;
            public string? lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Builds explicit command line arguments based on launch intent.
        /// BackgroundRecovery -> "--background-recovery"
        /// UserInteractive -> "--user-interactive --show"
        /// FirstRun -> "--first-run --show"
        /// Always prepends "--ipc-token {LaunchToken}" for secure IPC security handshake.
        /// </summary>
        public static string BuildCommandLineArgs(string launchToken, AlreLix.Shared.Enums.ClientLaunchIntent intent)
        {
            // Any intent not listed falls back to the silent background mode, so a new enum value
            // launches hidden until it gets its own arm.
            string modeArg = intent switch
            {
                AlreLix.Shared.Enums.ClientLaunchIntent.BackgroundRecovery => "--background-recovery",
                AlreLix.Shared.Enums.ClientLaunchIntent.UserInteractive => "--user-interactive --show",
                AlreLix.Shared.Enums.ClientLaunchIntent.FirstRun => "--first-run --show",
                _ => "--background-recovery"
            };
            // Example: token "abc" with FirstRun yields "--ipc-token abc --first-run --show".
            return $"--ipc-token {launchToken} {modeArg}";
        }

        public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        public const int STARTF_USESHOWWINDOW = 0x00000001;
        public const short SW_SHOWNORMAL = 1;

        /// <summary>
        /// Only when an environment block was built does the launch pass
        /// CREATE_UNICODE_ENVIRONMENT, matching the Unicode block CreateEnvironmentBlock produces;
        /// with no block the flags are 0.
        /// </summary>
        public static uint GetCreationFlags(bool hasEnvBlock)
        {
            return hasEnvBlock ? CREATE_UNICODE_ENVIRONMENT : 0u;
        }

        /// <summary>
        /// Intent-based startup window flags:
        /// - BackgroundRecovery: dwFlags = 0, ShowWindow = 0 - Silent recovery.
        /// - UserInteractive & FirstRun: dwFlags = STARTF_USESHOWWINDOW (1), ShowWindow = SW_SHOWNORMAL (1) - Explicit active UI display.
        /// </summary>
        public static (int dwFlags, short wShowWindow) GetStartupWindowFlags(AlreLix.Shared.Enums.ClientLaunchIntent intent)
        {
            // Every other intent, including BackgroundRecovery and unknown values, gets (0, 0), so
            // no show-window flag is set and wShowWindow is ignored by the launch.
            if (intent == AlreLix.Shared.Enums.ClientLaunchIntent.UserInteractive ||
                intent == AlreLix.Shared.Enums.ClientLaunchIntent.FirstRun)
            {
                return (STARTF_USESHOWWINDOW, SW_SHOWNORMAL);
            }
            return (0, 0);
        }

        /// <summary>
        /// On success it returns true, the PID, the requested session and the token used; every
        /// failure returns false, PID 0, the requested session and an empty token instead of
        /// throwing, because exceptions inside are caught and logged.
        /// </summary>
        public static (bool Success, int ProcessId, uint SessionId, string LaunchToken) LaunchProcessInUserSession(
            string exePath, 
            uint targetSessionId, 
            string? launchToken, 
            AlreLix.Shared.Enums.ClientLaunchIntent intent,
            ILogger? logger = null)
        {
            // A missing token is replaced by a fresh GUID written as 32 hex digits without dashes,
            // so the client always gets a non-empty --ipc-token value and the caller learns it
            // from the returned tuple.
            if (string.IsNullOrEmpty(launchToken))
            {
                launchToken = Guid.NewGuid().ToString("N");
            }
            // Checked before any handle is acquired, so this early return has nothing to release.
            if (!File.Exists(exePath))
            {
                logger?.LogError("[SessionLauncher] Target executable does not exist: {ExePath}", exePath);
                return (false, 0, targetSessionId, string.Empty);
            }

            // Start at zero so the finally block can tell which resources were actually obtained
            // and free only those.
            IntPtr userToken = IntPtr.Zero;
            IntPtr dupToken = IntPtr.Zero;
            IntPtr envBlock = IntPtr.Zero;

            try
            {
                // On failure userToken stays zero, so the finally block closes nothing.
                if (!WTSQueryUserToken(targetSessionId, out userToken))
                {
                    int err = Marshal.GetLastWin32Error();
                    logger?.LogWarning("[SessionLauncher] WTSQueryUserToken failed for target session {SessionId}. Win32Error: {Error}", targetSessionId, err);
                    // Fallback only when the failure is error 1314 and this process already runs
                    // in the target session: it then starts the client directly under the current
                    // account with the same arguments, hiding the window only for
                    // BackgroundRecovery.
                    if (err == 1314 && Process.GetCurrentProcess().SessionId == (int)targetSessionId)
                    {
                        logger?.LogInformation("[SessionLauncher] Running in developer/smoke mode in target Session {SessionId}. Launching via Process.Start.", targetSessionId);
                        try
                        {
                            var psi = new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = exePath,
                                Arguments = BuildCommandLineArgs(launchToken!, intent),
                                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                                UseShellExecute = false,
                                CreateNoWindow = intent == AlreLix.Shared.Enums.ClientLaunchIntent.BackgroundRecovery
                            };
                            var proc = System.Diagnostics.Process.Start(psi);
                            // A null process or an exception falls through to the plain failure
                            // return below.
                            if (proc != null)
                            {
                                return (true, proc.Id, targetSessionId, launchToken!);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "[SessionLauncher] Developer mode Process.Start failed.");
                        }
                    }
                    return (false, 0, targetSessionId, string.Empty);
                }

                // Set the target SessionId on the token
                uint effectiveSessionId = targetSessionId;
                SetTokenInformation(userToken, TokenSessionId, ref effectiveSessionId, 4);
                // tokenToUse starts as the original token and is switched to the duplicate only if
                // duplication succeeds.
                IntPtr tokenToUse = userToken;

                // The duplicate gets the same session id written into it; if duplication fails,
                // dupToken stays zero and the original token is used for everything that follows.
                if (DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out dupToken))
                {
                    SetTokenInformation(dupToken, TokenSessionId, ref effectiveSessionId, 4);
                    tokenToUse = dupToken;
                }

                // Builds the target user's own variables, with bInherit false so none come from
                // this service; on failure envBlock is reset to zero, which also drops
                // CREATE_UNICODE_ENVIRONMENT below.
                bool envSuccess = CreateEnvironmentBlock(out envBlock, tokenToUse, false);
                if (!envSuccess)
                {
                    int err = Marshal.GetLastWin32Error();
                    logger?.LogWarning("[SessionLauncher] CreateEnvironmentBlock failed, Win32Error: {Error}. Falling back to IntPtr.Zero.", err);
                    envBlock = IntPtr.Zero;
                }

                // cb must be set to the marshalled size before the call; winsta0\default names the
                // interactive window station and desktop, so the client's windows can appear to
                // the user.
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(si);
                si.lpDesktop = @"winsta0\default";

                var (dwFlags, wShowWindow) = GetStartupWindowFlags(intent);
                si.dwFlags = dwFlags;
                si.wShowWindow = wShowWindow;

                // The working directory is the executable's folder. The path is quoted so a path
                // with spaces stays one argument, and lpApplicationName is null so the program is
                // taken from this command line. Example: C:\App\c.exe becomes "C:\App\c.exe"
                // --ipc-token abc --background-recovery.
                string? workDir = Path.GetDirectoryName(exePath);
                string commandLineArgs = BuildCommandLineArgs(launchToken!, intent);
                string cmdLine = $"\"{exePath}\" {commandLineArgs}";

                uint creationFlags = GetCreationFlags(envBlock != IntPtr.Zero);

                bool success = CreateProcessAsUser(
                    tokenToUse,
                    null,
                    cmdLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    creationFlags,
                    envBlock,
                    workDir,
                    ref si,
                    out PROCESS_INFORMATION pi);

                // Retries only when the duplicate was actually used, passing the same command
                // line, flags, environment and startup info with the original token.
                if (!success && tokenToUse != userToken)
                {
                    // Retry with the original token
                    logger?.LogWarning("[SessionLauncher] CreateProcessAsUser failed with duplicate token. Retrying with original userToken...");
                    success = CreateProcessAsUser(
                        userToken,
                        null,
                        cmdLine,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        false,
                        creationFlags,
                        envBlock,
                        workDir,
                        ref si,
                        out pi);
                }

                if (success)
                {
                    var pid = pi.dwProcessId;
                    logger?.LogInformation("[SessionLauncher] Successfully launched client PID={Pid} in Session {SessionId} (Intent={Intent}).", pid, targetSessionId, intent);
                    // Quick check if process exited immediately
                    uint waitRes = WaitForSingleObject(pi.hProcess, 300);
                    // The 300 ms wait returns 0 when the process handle is already signalled,
                    // meaning the process has ended, so its exit code is logged. Success is still
                    // reported because the launch itself worked.
                    if (waitRes == 0)
                    {
                        // Process exited within 300ms!
                        GetExitCodeProcess(pi.hProcess, out uint exitCode);
                        logger?.LogWarning("[SessionLauncher] Process PID={Pid} exited immediately with ExitCode={ExitCode} (0x{ExitCode:X8})", pid, exitCode, exitCode);
                    }
                    // Both handles from PROCESS_INFORMATION belong to this method and are closed
                    // here; closing them does not stop the client.
                    CloseHandle(pi.hProcess);
                    CloseHandle(pi.hThread);
                    return (true, pid, targetSessionId, launchToken!);
                }
                else
                {
                    // Read right after the last CreateProcessAsUser attempt, so the error belongs
                    // to that call.
                    int err = Marshal.GetLastWin32Error();
                    logger?.LogWarning("[SessionLauncher] CreateProcessAsUser failed for Session {SessionId}, Win32Error: {Error}.", targetSessionId, err);
                    return (false, 0, targetSessionId, string.Empty);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "[SessionLauncher] Exception in LaunchProcessInUserSession for Session {SessionId}.", targetSessionId);
                return (false, 0, targetSessionId, string.Empty);
            }
            finally
            {
                // Released in reverse order of acquisition, each guarded by its zero check because
                // any earlier step may have failed before that resource was obtained.
                if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
                if (dupToken != IntPtr.Zero) CloseHandle(dupToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }

        [Obsolete("Use LaunchProcessInUserSession with explicit targetSessionId instead.")]
        public static (bool Success, int ProcessId, uint SessionId, string LaunchToken) LaunchProcessInActiveUserSession(string exePath, string? launchToken = null, ILogger? logger = null, string? extraArgs = null)
        {
            return (false, 0, 0, string.Empty);
        }
    }
}
