/*
 * Sends error reports to the global Serilog logger, tagged "[EM]", and maps the six severities
 * onto three log levels.
 */
using Serilog;
using Serilog.Events;

namespace LAIR.Helpers;

public enum ErrorSeverity
{
    Low,
    Normal,
    Medium,
    Warning,
    High,
    Error
}

public static class ErrorManager
{
    /// <summary>
    /// Normal maps to the Warning level, not Information.
    /// </summary>
    public static void Report(string message) => Report(message, ErrorSeverity.Normal);

    /// <summary>
    /// The ":l" format writes the message as a plain literal, without the quotes Serilog puts
    /// around string values.
    /// </summary>
    public static void Report(string message, ErrorSeverity severity) => Log.Write(GetLevel(severity), "[EM] {Message:l}", message);

    public static void Report(Exception exception, string message, ErrorSeverity severity)
    {
        Log.Write(GetLevel(severity), exception, "[EM] {Message:l}", message);
    }

    /// <summary>
    /// Low goes to Information; Normal, Medium and Warning go to Warning; High, Error and any
    /// undefined value go to Error.
    /// </summary>
    private static LogEventLevel GetLevel(ErrorSeverity severity) => severity switch
    {
        ErrorSeverity.Low => LogEventLevel.Information,
        ErrorSeverity.Normal or ErrorSeverity.Medium or ErrorSeverity.Warning => LogEventLevel.Warning,
        _ => LogEventLevel.Error
    };
}
