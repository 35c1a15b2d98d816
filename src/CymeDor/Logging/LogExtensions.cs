/*
 * Wraps log4net's ILog so that every debug, info, warn and error message is prefixed with the
 * calling method's name and line number. The compiler fills these in through the caller-info
 * parameters at each call site, and a caller may pass them explicitly to override them. All
 * overloads build the prefix through Context.
 */
using System.Runtime.CompilerServices;
using log4net;

namespace CymeDor.Logging;

/// <summary>
/// log4net calls that prefix the message with the calling method and line.
/// </summary>
public static class LogExtensions
{
    public static void DebugWithContext(this ILog log, string message, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
    {
        // Only this level checks whether it is enabled before formatting, so no string is built
        // when debug logging is off; the other levels always build the prefixed string.
        if (log.IsDebugEnabled) log.Debug(Context(message, methodName, lineNumber));
    }

    public static void InfoWithContext(this ILog log, string message, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
    {
        log.Info(Context(message, methodName, lineNumber));
    }

    public static void WarnWithContext(this ILog log, string message, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
    {
        log.Warn(Context(message, methodName, lineNumber));
    }

    public static void WarnWithContext(this ILog log, string message, Exception exception, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
    {
        log.Warn(Context(message, methodName, lineNumber), exception);
    }

    public static void ErrorWithContext(this ILog log, string message, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
    {
        log.Error(Context(message, methodName, lineNumber));
    }

    public static void ErrorWithContext(this ILog log, string message, Exception exception, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
    {
        log.Error(Context(message, methodName, lineNumber), exception);
    }

    private static string Context(string message, string methodName, int lineNumber) => $"[{methodName}:{lineNumber}] {message}";
}
