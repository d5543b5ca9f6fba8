/*
 * Pairs a success flag with a message describing the shortcut operation.
 */
using Sentinel.App.Localization;

namespace Sentinel.App;

internal sealed record ShortcutOperationResult(bool Succeeded, string Message);
