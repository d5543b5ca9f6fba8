using Sentinel.Core;

namespace Sentinel.StreamDeck;

internal static class SentinelSessionState
{
    /// <summary>
    /// True while another thread or process holds the app's single-instance mutex. The mutex is
    /// only opened, never created, so the check cannot make a starting app think it is a second copy.
    /// </summary>
    public static bool IsRunning()
    {
        if (!Mutex.TryOpenExisting(SentinelProductNames.AppMutexName, out var mutex))
        {
            return false;
        }

        using (mutex)
        {
            try
            {
                if (!mutex.WaitOne(0))
                {
                    return true;
                }
            }
            catch (AbandonedMutexException)
            {
                // The owner ended without releasing it; this thread now holds it.
            }

            mutex.ReleaseMutex();
            return false;
        }
    }
}
