/*
 * Adds logging helpers to ILog that prefix each message with the calling file name, line and
 * member, which are filled in by the compiler's caller-info attributes. Each public method builds
 * that prefix, appends its text and optional data serialized as indented JSON, and passes the
 * result to the matching log level. DebugInfo and the Start/Finish helpers write at Info level,
 * and DebugWarn and DebugError write at Warn and Error. A message looks like "(File: Orders.cs,
 * line: 42), Function :: Save :: Start:".
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class PluginLog
{
    private static readonly JsonSerializerSettings _jsonSerializerSettings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        Formatting = Formatting.Indented,
        Converters = new List<JsonConverter>(1) { new Newtonsoft.Json.Converters.StringEnumConverter() }
    };

    /// <summary>
    /// The caller-info parameters must be left unset by callers; passing them explicitly replaces
    /// the real caller details.
    /// </summary>
    public static void StartMethod(this ILog log,
        [CallerMemberName] string functionName = "",
        [CallerLineNumber] long lineNumber = 0,
        [CallerFilePath] string filename = "")
    {
        DebugInfo(log, "Start", null, functionName, lineNumber, filename);
    }

    public static void FinishMethod(this ILog log,
        [CallerMemberName] string functionName = "",
        [CallerLineNumber] long lineNumber = 0,
        [CallerFilePath] string filename = "")
    {
        DebugInfo(log, "Finish", null, functionName, lineNumber, filename);
    }

    public static void DebugInfo(this ILog log,
        string text = "",
        object data = null,
        [CallerMemberName] string functionName = "",
        [CallerLineNumber] long lineNumber = 0,
        [CallerFilePath] string filename = "")
    {
        LogMessage(
            BaseMessage(functionName, lineNumber, filename),
            text + ":" + Serialize(data),
            log.Info);
    }

    public static void DebugWarn(this ILog log,
        string text = "",
        object data = null,
        [CallerMemberName] string functionName = "",
        [CallerLineNumber] long lineNumber = 0,
        [CallerFilePath] string filename = "")
    {
        LogMessage(
            BaseMessage(functionName, lineNumber, filename),
            text + ":" + Serialize(data),
            log.Warn);
    }

    /// <summary>
    /// When the second argument is an Exception, C# picks this overload over the object one because
    /// it is the more specific match. The message then holds the exception message, the inner
    /// message, if any, and the stack trace.
    /// </summary>
    public static void DebugError(this ILog log,
        string text,
        Exception ex,
        [CallerMemberName] string functionName = "",
        [CallerLineNumber] long lineNumber = 0,
        [CallerFilePath] string filename = "")
    {
        LogMessage(
            BaseMessage(functionName, lineNumber, filename),
            text + ": ERROR: " + ex.Message + Environment.NewLine + ex.InnerException?.Message + Environment.NewLine + " StackTrace: " + ex?.StackTrace,
            log.Error);
    }

    /// <summary>
    /// Data given here is serialized as JSON rather than treated as an exception.
    /// </summary>
    public static void DebugError(this ILog log,
        string errorText = "",
        object data = null,
        [CallerMemberName] string functionName = "",
        [CallerLineNumber] long lineNumber = 0,
        [CallerFilePath] string filename = "")
    {
        LogMessage(
            BaseMessage(functionName, lineNumber, filename),
            errorText + ": ERROR: " + errorText + ":" + Serialize(data),
            log.Error);
    }

    /// <summary>
    /// Null data adds nothing, so the message ends with the trailing colon. Any other data is put
    /// on a new line as indented JSON, with enums written by name.
    /// </summary>
    private static string Serialize(object data)
    {
        if (data == null)
            return string.Empty;

        return "\n" + JsonConvert.SerializeObject(data, _jsonSerializerSettings);
    }

    /// <summary>
    /// A null log method drops the message instead of throwing.
    /// </summary>
    private static void LogMessage(string baseMessage, string content, Action<string> logMethod)
    {
        logMethod?.Invoke(baseMessage + " :: " + content);
    }

    /// <summary>
    /// Only the file name is kept, so the caller's build path does not appear in logs.
    /// </summary>
    private static string BaseMessage(string functionName, long lineNumber, string filename)
    {
        return $"(File: {Path.GetFileName(filename)}, line: {lineNumber}), Function :: {functionName}";
    }
}
