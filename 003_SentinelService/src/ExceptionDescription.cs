/*
 * Turns an exception into one line naming the innermost exception's type, message and HRESULT, and
 * adds the native error code when that innermost exception is a Win32Exception.
 */
using System.ComponentModel;
using System.Globalization;

namespace Sentinel.Service;

internal static class ExceptionDescription
{
    public static string Create(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        Exception root = exception.GetBaseException();
        // X8 prints the signed value's bits, so an HResult of -2147467259 appears as 80004005.
        string hresult = root.HResult.ToString("X8", CultureInfo.InvariantCulture);

        return root is Win32Exception win32
            ? $"{root.GetType().Name}: {root.Message} " +
              $"(Win32={win32.NativeErrorCode}, HRESULT=0x{hresult})"
            : $"{root.GetType().Name}: {root.Message} " +
              $"(HRESULT=0x{hresult})";
    }
}
