// Stand-in for ArcGIS (ArcGIS Server SOESupport): an ordered JSON object, parsed and written with System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ESRI.ArcGIS.SOESupport
{
  /// <summary>
  /// An ordered JSON object. Parsed values are null, string, bool, long (integral numbers), double, object[] (arrays)
  /// and JsonObject; dates are written as epoch milliseconds (UTC).
  /// </summary>
  public partial class JsonObject
  {
    readonly List<string> _names = new List<string>();
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public JsonObject() { }

    public JsonObject(string json)
    {
      using (JsonDocument doc = JsonDocument.Parse(json))
        Fill(this, doc.RootElement);
    }

    static void Fill(JsonObject target, JsonElement element)
    {
      foreach (JsonProperty property in element.EnumerateObject())
        target.Set(property.Name, FromElement(property.Value));
    }

    static object FromElement(JsonElement element)
    {
      switch (element.ValueKind)
      {
        case JsonValueKind.Object:
          var obj = new JsonObject();
          Fill(obj, element);
          return obj;
        case JsonValueKind.Array:
          var items = new List<object>();
          foreach (JsonElement item in element.EnumerateArray()) items.Add(FromElement(item));
          return items.ToArray();
        case JsonValueKind.String: return element.GetString();
        case JsonValueKind.Number:
          long l;
          if (element.TryGetInt64(out l)) return l;
          return element.GetDouble();
        case JsonValueKind.True: return true;
        case JsonValueKind.False: return false;
        default: return null;
      }
    }

    public int Count { get { return _names.Count; } }

    void Set(string name, object value)
    {
      _values.Add(name, value);
      _names.Add(name);
    }

    public void AddString(string name, string value) { Set(name, value); }
    public void AddLong(string name, long value) { Set(name, value); }
    public void AddDouble(string name, double value) { Set(name, value); }
    public void AddBoolean(string name, bool value) { Set(name, value); }
    public void AddDate(string name, DateTime value) { Set(name, value); }
    public void AddArray(string name, object[] value) { Set(name, value); }
    public void AddJsonObject(string name, JsonObject value) { Set(name, value); }
    public void AddObject(string name, object value) { Set(name, value is DBNull ? null : value); }

    public bool Exists(string name) { return _values.ContainsKey(name); }

    /// <summary>True when the member is missing or its value is null.</summary>
    public bool IsNull(string name)
    {
      object value;
      return !_values.TryGetValue(name, out value) || value == null;
    }

    public bool Delete(string name)
    {
      _names.Remove(name);
      return _values.Remove(name);
    }

    public bool TryGetObject(string name, out object value)
    {
      return _values.TryGetValue(name, out value);
    }

    /// <summary>The member converted: false when it is missing or convert gives null; true with null when its value is null.</summary>
    bool TryGet<T>(string name, Func<object, T> convert, out T value)
    {
      value = default;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      value = convert(raw);
      return value != null;
    }

    public bool TryGetString(string name, out string value) { return TryGet(name, raw => raw as string, out value); }
    public bool TryGetAsLong(string name, out long? value) { return TryGet(name, raw => IsInteger(raw) ? Convert.ToInt64(raw, CultureInfo.InvariantCulture) : (long?)null, out value); }
    public bool TryGetAsBoolean(string name, out bool? value) { return TryGet(name, raw => raw as bool?, out value); }
    public bool TryGetArray(string name, out object[] value) { return TryGet(name, raw => raw as object[], out value); }
    public bool TryGetJsonObject(string name, out JsonObject value) { return TryGet(name, raw => raw as JsonObject, out value); }

    public bool TryGetAsDouble(string name, out double? value)
    {
      return TryGet(name, raw =>
      {
        if (raw is string text) return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : (double?)null;
        return IsInteger(raw) || raw is double || raw is float ? Convert.ToDouble(raw, CultureInfo.InvariantCulture) : (double?)null;
      }, out value);
    }

    /// <summary>A date given as epoch milliseconds (UTC), or a date that was added as such.</summary>
    public bool TryGetAsDate(string name, out DateTime? value)
    {
      return TryGet(name, raw => raw is DateTime date ? date
        : IsInteger(raw) ? DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(raw, CultureInfo.InvariantCulture)).UtcDateTime : (DateTime?)null, out value);
    }

    static bool IsInteger(object value)
    {
      return value is long || value is int || value is short;
    }

    /// <summary>The epoch milliseconds of a date; a date of unspecified kind is taken as UTC.</summary>
    internal static long ToEpochMilliseconds(DateTime date)
    {
      if (date.Kind == DateTimeKind.Local) date = date.ToUniversalTime();
      return (long)(DateTime.SpecifyKind(date, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalMilliseconds;
    }

    public string ToJson()
    {
      using (var stream = new MemoryStream())
      {
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
          Write(writer, this);
        return Encoding.UTF8.GetString(stream.ToArray());
      }
    }

    public override string ToString() { return ToJson(); }

    static void Write(Utf8JsonWriter writer, object value)
    {
      if (value == null || value is DBNull) { writer.WriteNullValue(); return; }
      var obj = value as JsonObject;
      if (obj != null)
      {
        writer.WriteStartObject();
        foreach (string name in obj._names)
        {
          writer.WritePropertyName(name);
          Write(writer, obj._values[name]);
        }
        writer.WriteEndObject();
        return;
      }
      if (value is string) { writer.WriteStringValue((string)value); return; }
      if (value is bool) { writer.WriteBooleanValue((bool)value); return; }
      if (value is DateTime) { writer.WriteNumberValue(ToEpochMilliseconds((DateTime)value)); return; }
      if (IsInteger(value)) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
      if (value is double || value is float)
      {
        double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (double.IsNaN(d) || double.IsInfinity(d)) writer.WriteNullValue();
        else writer.WriteNumberValue(d);
        return;
      }
      var enumerable = value as IEnumerable;
      if (enumerable != null)
      {
        writer.WriteStartArray();
        foreach (object item in enumerable) Write(writer, item);
        writer.WriteEndArray();
        return;
      }
      writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
    }
  }
}
