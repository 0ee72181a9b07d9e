using System;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace AlreLix.Client.Services
{
    /// <summary>
    /// Immutable value; two actions are equal only when all five fields match.
    /// </summary>
    public readonly record struct WinmmChannelAction(
        string Action,
        string Source,
        long OwnerToken,
        long Generation,
        long Timestamp);
}
