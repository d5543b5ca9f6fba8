/*
 * Holds the tray's swappable text sources in static fields shared across the process: a
 * localization table for keyed strings and an optional translator for text coming from core code.
 * The fields are volatile, so a swap made on one thread is visible to readers on other threads.
 */
using Sentinel.Core.Localization;
using System;

namespace Sentinel.Tray;

internal static class SentinelTrayText
{
    private static volatile SentinelAuxLocalization _localization = new();
    private static volatile Func<string, string>? _coreTextTranslator;

    internal static void UseLocalization(SentinelAuxLocalization? localization)
    {
        // Null resets the table to a fresh default instance, so Get and Format never dereference
        // null.
        _localization = localization ?? new SentinelAuxLocalization();
    }

    public static void UseCoreTextTranslator(Func<string, string>? translator)
    {
        _coreTextTranslator = translator;
    }

    public static string Get(string key)
    {
        return _localization.Get(key);
    }

    public static string Format(string key, params object?[] arguments)
    {
        return _localization.Format(key, arguments);
    }

    public static string Core(string text)
    {
        // Null becomes an empty string and empty text is returned as is, without calling the
        // translator.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        try
        {
            // A missing translator, a null result or a throwing translator all fall back to the
            // untranslated text.
            return _coreTextTranslator?.Invoke(text) ?? text;
        }
        catch (Exception)
        {
            return text;
        }
    }
}
