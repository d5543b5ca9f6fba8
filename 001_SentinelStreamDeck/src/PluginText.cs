/*
 * Forwards key lookups and formatted messages to one shared SentinelAuxLocalization instance held
 * by the class.
 */
using Sentinel.Core.Localization;

namespace Sentinel.StreamDeck;

internal static class PluginText
{
    private static readonly SentinelAuxLocalization Localization = new();

    public static string Get(string key)
    {
        return Localization.Get(key);
    }

    public static string Format(string key, params object[] arguments)
    {
        return Localization.Format(key, arguments);
    }
}
