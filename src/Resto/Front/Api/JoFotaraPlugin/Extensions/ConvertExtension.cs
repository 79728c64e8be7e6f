/*
 * Converts objects to and from UTF-8 JSON bytes and to an indented UTF-8 XML string, using
 * Newtonsoft.Json and XmlSerializer. Failures in FromJsonBinary and ToXml are logged and end in a
 * null result rather than an exception.
 */
using System;
using System.Data.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class ConvertExtension
{
    /// <summary>
    /// Returns null when data is null. It also returns null when deserialization throws, because
    /// TryDeserialize rethrows and the error is caught and logged here.
    /// </summary>
    internal static T FromJsonBinary<T>(this Binary data) where T : class
    {
        var result = default(T);
        try
        {
            if (data != null)
                result = Encoding.UTF8.GetString(data.ToArray()).TryDeserialize<T>();
        }
        catch (Exception e)
        {
            PluginContext.Log.Error("FromJsonBinary :: " + e.Message, e);
        }

        return result;
    }

    /// <summary>
    /// Unlike the other methods here, this does not catch serializer errors.
    /// </summary>
    internal static byte[] ToJsonBinary(this object obj) => Encoding.UTF8.GetBytes(ToJson(obj));

    /// <summary>
    /// Ignoring reference loops stops cyclic object graphs from throwing during serialization.
    /// </summary>
    private static readonly JsonSerializerSettings jsonSerializerSettings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
    };

    public static string ToJson<T>(this T cls) where T : class =>
        JsonConvert.SerializeObject(cls, jsonSerializerSettings);

    public static string ToXml<TClass>(this TClass cls) where TClass : class
    {
        string result = null;
        try
        {
            using var stream = new MemoryStream();
            var xSettings = new XmlWriterSettings
            {
                CloseOutput = false,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = false,
                Indent = true,
                NamespaceHandling = NamespaceHandling.OmitDuplicates
            };
            // The writer must be disposed before the stream is rewound, so that buffered XML is
            // flushed into it. CloseOutput false keeps the stream open for that read.
            using (var xWriter = XmlWriter.Create(stream, xSettings))
            {
                var xSerializer = new XmlSerializer(typeof(TClass));
                xSerializer.Serialize(xWriter, cls);
            }

            stream.Position = 0;
            using var sr = new StreamReader(stream);
            result = sr.ReadToEnd();
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error(ex.Message, ex);
        }

        return result;
    }
}
