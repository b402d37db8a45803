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
      if (string.IsNullOrWhiteSpace(json)) return;
      using (JsonDocument doc = JsonDocument.Parse(json))
      {
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
          throw new ArgumentException("The JSON text is not an object.");
        Fill(this, doc.RootElement);
      }
    }

    static void Fill(JsonObject target, JsonElement element)
    {
      foreach (JsonProperty property in element.EnumerateObject())
      {
        if (target._values.ContainsKey(property.Name)) target.Delete(property.Name);
        target.Set(property.Name, FromElement(property.Value));
      }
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
      if (name == null) throw new ArgumentNullException("name");
      if (_values.ContainsKey(name)) throw new ArgumentException("The JSON object already has a member named '" + name + "'.");
      _names.Add(name);
      _values[name] = value;
    }

    public void AddString(string name, string value) { Set(name, value); }
    public void AddLong(string name, long value) { Set(name, value); }
    public void AddDouble(string name, double value) { Set(name, value); }
    public void AddBoolean(string name, bool value) { Set(name, value); }
    public void AddDate(string name, DateTime value) { Set(name, value); }
    public void AddArray(string name, object[] value) { Set(name, value); }
    public void AddJsonObject(string name, JsonObject value) { Set(name, value); }
    public void AddObject(string name, object value) { Set(name, value is DBNull ? null : value); }

    public bool Exists(string name) { return name != null && _values.ContainsKey(name); }

    /// <summary>True when the member is missing or its value is null.</summary>
    public bool IsNull(string name)
    {
      object value;
      return name == null || !_values.TryGetValue(name, out value) || value == null;
    }

    public bool Delete(string name)
    {
      if (!Exists(name)) return false;
      _values.Remove(name);
      _names.Remove(name);
      return true;
    }

    public bool TryGetObject(string name, out object value)
    {
      value = null;
      return name != null && _values.TryGetValue(name, out value);
    }

    public bool TryGetString(string name, out string value)
    {
      value = null;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      value = raw as string;
      return value != null;
    }

    public bool TryGetAsLong(string name, out long? value)
    {
      value = null;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      if (raw is string)
      {
        long parsed;
        if (!long.TryParse((string)raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
      }
      if (raw is double || raw is float || raw is decimal)
      {
        double d = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d) || d < long.MinValue || d > long.MaxValue) return false;
        value = (long)d;
        return true;
      }
      if (IsInteger(raw))
      {
        value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
        return true;
      }
      return false;
    }

    public bool TryGetAsDouble(string name, out double? value)
    {
      value = null;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      if (raw is string)
      {
        double parsed;
        if (!double.TryParse((string)raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
      }
      if (IsInteger(raw) || raw is double || raw is float || raw is decimal)
      {
        value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        return true;
      }
      return false;
    }

    public bool TryGetAsBoolean(string name, out bool? value)
    {
      value = null;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      if (raw is bool) { value = (bool)raw; return true; }
      if (raw is string)
      {
        bool parsed;
        if (!bool.TryParse((string)raw, out parsed)) return false;
        value = parsed;
        return true;
      }
      return false;
    }

    /// <summary>A date given as epoch milliseconds (UTC), or a date that was added as such.</summary>
    public bool TryGetAsDate(string name, out DateTime? value)
    {
      value = null;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      if (raw is DateTime) { value = (DateTime)raw; return true; }
      long? ms;
      if (raw is string || !TryGetAsLong(name, out ms) || !ms.HasValue)
        return false;
      try { value = DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).UtcDateTime; }
      catch (ArgumentOutOfRangeException) { return false; }
      return true;
    }

    public bool TryGetArray(string name, out object[] value)
    {
      value = null;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      value = raw as object[];
      if (value == null && raw is IEnumerable && !(raw is string) && !(raw is JsonObject))
      {
        var items = new List<object>();
        foreach (object item in (IEnumerable)raw) items.Add(item);
        value = items.ToArray();
      }
      return value != null;
    }

    public bool TryGetJsonObject(string name, out JsonObject value)
    {
      value = null;
      object raw;
      if (!TryGetObject(name, out raw)) return false;
      if (raw == null) return true;
      value = raw as JsonObject;
      return value != null;
    }

    static bool IsInteger(object value)
    {
      return value is long || value is int || value is short || value is byte || value is sbyte
        || value is ulong || value is uint || value is ushort;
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
      if (value is ulong) { writer.WriteNumberValue((ulong)value); return; }
      if (IsInteger(value)) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
      if (value is decimal) { writer.WriteNumberValue((decimal)value); return; }
      if (value is double || value is float)
      {
        double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (double.IsNaN(d) || double.IsInfinity(d)) writer.WriteNullValue();
        else writer.WriteNumberValue(d);
        return;
      }
      if (value is Enum) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
      var dictionary = value as IDictionary;
      if (dictionary != null)
      {
        writer.WriteStartObject();
        foreach (DictionaryEntry entry in dictionary)
        {
          writer.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
          Write(writer, entry.Value);
        }
        writer.WriteEndObject();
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
