/*
 * Sends a command by opening the named event built from Prefix plus the command and setting it.
 * Returns false when it cannot be opened or set.
 */
using System.Threading;
using Sentinel.Core;

namespace Sentinel.StreamDeck;

internal static class SentinelUiBridge
{
    private const string Prefix = SentinelProductNames.AppEventPrefix;

    public static bool Signal(string command)
    {
        try
        {
            using var handle = EventWaitHandle.OpenExisting(Prefix + command);
            return handle.Set();
        }
        catch
        {
            return false;
        }
    }
}
