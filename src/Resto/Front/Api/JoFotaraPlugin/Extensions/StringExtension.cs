/*
 * Adds string helpers for JSON deserialization and Base64 encoding.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class StringExtension
{
    /// <summary>
    /// Despite its name, this logs the error and then rethrows it, so callers must catch any
    /// exception themselves.
    /// </summary>
    internal static TResponse TryDeserialize<TResponse>(this string jsonString) where TResponse : class
    {
        try
        {
            return JsonConvert.DeserializeObject<TResponse>(jsonString);
        }
        catch (Exception e)
        {
            PluginContext.Log.DebugError("TryDeserialize :: " + e.Message, e);
            throw;
        }
    }

    /// <summary>
    /// Null or empty input gives an empty string rather than throwing.
    /// </summary>
    public static string Base64Encode(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var bytes = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(bytes);
    }
}
