// Stand-in for ArcGIS (ArcGIS Server SOESupport): JSON objects, geometry conversion, the REST resource tree and the server logger that the LRS server extension uses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.SOESupport
{
  /// <summary>Describes a server object extension to the host.</summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  public sealed partial class ServerObjectExtensionAttribute : Attribute
  {
    public ServerObjectExtensionAttribute(string serverObjectType) { ServerObjectType = serverObjectType; }
    public string ServerObjectType { get; private set; }
    public string AllCapabilities { get; set; }
    public string DefaultCapabilities { get; set; }
    public string Description { get; set; }
    public string DisplayName { get; set; }
    public string Properties { get; set; }
    public bool SupportsREST { get; set; }
    public bool SupportsSOAP { get; set; }
  }

  /// <summary>An ordered JSON object.</summary>
  public partial class JsonObject
  {
    public JsonObject() { throw new NotImplementedException(); }
    public JsonObject(string json) { throw new NotImplementedException(); }

    public int Count { get { throw new NotImplementedException(); } }

    public void AddString(string name, string value) { throw new NotImplementedException(); }
    public void AddLong(string name, long value) { throw new NotImplementedException(); }
    public void AddDouble(string name, double value) { throw new NotImplementedException(); }
    public void AddBoolean(string name, bool value) { throw new NotImplementedException(); }
    public void AddDate(string name, DateTime value) { throw new NotImplementedException(); }
    public void AddArray(string name, object[] value) { throw new NotImplementedException(); }
    public void AddJsonObject(string name, JsonObject value) { throw new NotImplementedException(); }
    public void AddObject(string name, object value) { throw new NotImplementedException(); }

    public bool Exists(string name) { throw new NotImplementedException(); }
    public bool IsNull(string name) { throw new NotImplementedException(); }
    public bool Delete(string name) { throw new NotImplementedException(); }

    public bool TryGetString(string name, out string value) { throw new NotImplementedException(); }
    public bool TryGetAsLong(string name, out long? value) { throw new NotImplementedException(); }
    public bool TryGetAsDouble(string name, out double? value) { throw new NotImplementedException(); }
    public bool TryGetAsBoolean(string name, out bool? value) { throw new NotImplementedException(); }
    public bool TryGetAsDate(string name, out DateTime? value) { throw new NotImplementedException(); }
    public bool TryGetArray(string name, out object[] value) { throw new NotImplementedException(); }
    public bool TryGetJsonObject(string name, out JsonObject value) { throw new NotImplementedException(); }
    public bool TryGetObject(string name, out object value) { throw new NotImplementedException(); }

    public string ToJson() { throw new NotImplementedException(); }
  }

  /// <summary>Converts between ESRI JSON and the stand-in's geometry and spatial reference objects.</summary>
  public static partial class Conversion
  {
    public static JsonObject ToJsonObject(IGeometry geometry, bool includeSpatialReference) { throw new NotImplementedException(); }
    public static IGeometry ToGeometry(JsonObject jsonObject, esriGeometryType geometryType) { throw new NotImplementedException(); }
    public static ISpatialReference ToSpatialReference(string json) { throw new NotImplementedException(); }
  }

  public static partial class JsonHandler
  {
    public const string JsonFormat = "json";
  }

  public delegate byte[] ResourceHandler(NameValueCollection boundVariables, string outputFormat, string requestProperties, out string responseProperties);

  public delegate byte[] OperationHandler(NameValueCollection boundVariables, JsonObject operationInput, string outputFormat, string requestProperties, out string responseProperties);

  /// <summary>A REST resource: a name, whether it is a collection ("name/{id}"), its handler, child resources and operations.</summary>
  public partial class RestResource
  {
    public List<RestResource> resources = new List<RestResource>();
    public List<RestOperation> operations = new List<RestOperation>();

    public RestResource(string name, bool isCollection, ResourceHandler handler) { throw new NotImplementedException(); }
  }

  /// <summary>A REST operation: a name, its parameters, its output formats and its handler.</summary>
  public partial class RestOperation
  {
    public RestOperation(string name, string[] parameters, string[] supportedFormats, OperationHandler handler, bool postOnly = false) { throw new NotImplementedException(); }
  }

  /// <summary>Dispatches REST requests over a tree of <see cref="RestResource"/>s.</summary>
  public partial class SoeRestImpl : IRESTRequestHandler
  {
    public SoeRestImpl(string soeName, RestResource resource) { throw new NotImplementedException(); }

    public string GetSchema() { throw new NotImplementedException(); }

    public byte[] HandleRESTRequest(string capabilities, string resourceName, string operationName, string operationInput,
      string outputFormat, string requestProperties, out string responseProperties) { throw new NotImplementedException(); }
  }

  /// <summary>Writes the extension's log messages.</summary>
  public partial class ServerLogger
  {
    public enum msgType { error, warning, infoSimple, infoStandard, infoDetailed, debug }

    public ServerLogger() { }

    public void LogMessage(msgType type, string methodName, int code, string message) { throw new NotImplementedException(); }
  }
}
