/*
 * Parses JSON text into nested dictionaries and arrays, and reads typed values from them.
 * ParseDict produces the tree, AsDict and AsArr step into nested values, and each typed reader
 * routes through Read, so every conversion failure ends in the caller's fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

/// <summary>
/// JSON over JavaScriptSerializer, which reads objects as Dictionary&lt;string, object&gt; and arrays
/// as object[]. The readers never throw: a null dict, an absent key or a value that does not
/// convert gives the fallback.
/// </summary>
internal static class JsonUtil
{
    /// <summary>
    /// A new serializer is built for each call, with the length limit raised so large bodies are
    /// not rejected.
    /// </summary>
    private static JavaScriptSerializer Serializer()
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    /// <summary>Returns null when the text is not a JSON object.</summary>
    public static Dictionary<string, object> ParseDict(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The cast gives null when the top level is an array or scalar; the catch covers malformed
        // text.
        try { return Serializer().DeserializeObject(text) as Dictionary<string, object>; }
        catch { return null; }
    }

    public static string Stringify(object value)
    {
        return Serializer().Serialize(value);
    }

    private static T Read<T>(Dictionary<string, object> d, string key, T fallback, Func<object, T> convert)
    {
        object v;
        // A key whose JSON value is null also yields the fallback.
        if (d == null || key == null || !d.TryGetValue(key, out v) || v == null) return fallback;
        // Failed conversions land here; for example Int on "abc" or on 3000000000 returns the
        // fallback.
        try { return convert(v); }
        catch { return fallback; }
    }

    public static string Str(Dictionary<string, object> d, string key, string fallback)
    {
        // Strings pass through unchanged, and numbers use invariant formatting, so 1.5 gives "1.5"
        // under any locale.
        return Read(d, key, fallback, v => v is string ? (string)v : Convert.ToString(v, CultureInfo.InvariantCulture));
    }

    public static long Long(Dictionary<string, object> d, string key, long fallback)
    {
        return Read(d, key, fallback, v => Convert.ToInt64(v, CultureInfo.InvariantCulture));
    }

    public static int Int(Dictionary<string, object> d, string key, int fallback)
    {
        return Read(d, key, fallback, v => Convert.ToInt32(v, CultureInfo.InvariantCulture));
    }

    public static double Double(Dictionary<string, object> d, string key, double fallback)
    {
        return Read(d, key, fallback, v => Convert.ToDouble(v, CultureInfo.InvariantCulture));
    }

    public static bool Bool(Dictionary<string, object> d, string key, bool fallback)
    {
        // Accepts "true" or "false" strings, and any nonzero number becomes true.
        return Read(d, key, fallback, v => Convert.ToBoolean(v, CultureInfo.InvariantCulture));
    }

    public static object[] AsArr(object value)
    {
        return value as object[];
    }

    public static Dictionary<string, object> AsDict(object value)
    {
        return value as Dictionary<string, object>;
    }
}
