/*
 * STAND-IN for the three Windows session calls the AlreLix service makes at start
 * (kernel32 WTSGetActiveConsoleSessionId and CloseHandle, wtsapi32 WTSQueryUserToken).
 * Used only off Windows, where those DLLs do not exist and the first call would throw
 * DllNotFoundException and stop the host. It answers as a Windows machine with no user
 * signed in: no console session, no user token, and CloseHandle succeeds.
 * The service imports "kernel32.dll" and "wtsapi32.dll"; on Linux .NET also probes those names
 * with ".so" appended, so the same file is built twice (see README "Start"):
 *   gcc -shared -fPIC -o stubs/native/kernel32.dll.so stubs/native/wts_session_standin.c
 *   gcc -shared -fPIC -o stubs/native/wtsapi32.dll.so stubs/native/wts_session_standin.c
 * and found through LD_LIBRARY_PATH=stubs/native.
 */
#include <stdint.h>

/* DWORD WTSGetActiveConsoleSessionId(void): 0xFFFFFFFF = no session attached to the console. */
uint32_t WTSGetActiveConsoleSessionId(void)
{
    return 0xFFFFFFFFu;
}

/* BOOL WTSQueryUserToken(ULONG SessionId, PHANDLE phToken): no user signed in, no token. */
int32_t WTSQueryUserToken(uint32_t sessionId, void **phToken)
{
    (void)sessionId;
    if (phToken)
        *phToken = 0;
    return 0;
}

/* BOOL CloseHandle(HANDLE hObject): nothing to close; succeeds. */
int32_t CloseHandle(void *hObject)
{
    (void)hObject;
    return 1;
}
