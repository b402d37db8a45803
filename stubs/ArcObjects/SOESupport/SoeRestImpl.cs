// Stand-in for ArcGIS (ArcGIS Server SOESupport): the REST resource tree of a server object extension and its dispatcher.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.SOESupport
{
  public delegate byte[] ResourceHandler(NameValueCollection boundVariables, string outputFormat, string requestProperties, out string responseProperties);

  public delegate byte[] OperationHandler(NameValueCollection boundVariables, JsonObject operationInput, string outputFormat, string requestProperties, out string responseProperties);

  /// <summary>A REST resource: a name, whether it is a collection ("name/{id}"), its handler, child resources and operations.</summary>
  public partial class RestResource
  {
    public List<RestResource> resources = new List<RestResource>();
    public List<RestOperation> operations = new List<RestOperation>();

    public RestResource(string name, bool isCollection, ResourceHandler handler)
    {
      Name = name;
      IsCollection = isCollection;
      Handler = handler;
    }

    public string Name { get; private set; }
    public bool IsCollection { get; private set; }
    public ResourceHandler Handler { get; private set; }

    internal JsonObject ToSchema()
    {
      var schema = new JsonObject();
      schema.AddString("name", Name);
      schema.AddBoolean("isCollection", IsCollection);
      if (operations.Count > 0)
        schema.AddArray("operations", operations.Select(o => (object)o.ToSchema()).ToArray());
      if (resources.Count > 0)
        schema.AddArray("resources", resources.Select(r => (object)r.ToSchema()).ToArray());
      return schema;
    }
  }

  /// <summary>A REST operation: a name, its parameters, its output formats and its handler.</summary>
  public partial class RestOperation
  {
    public RestOperation(string name, string[] parameters, string[] supportedFormats, OperationHandler handler, bool postOnly = false)
    {
      Name = name;
      Parameters = parameters;
      SupportedFormats = supportedFormats;
      Handler = handler;
      PostOnly = postOnly;
    }

    public string Name { get; private set; }
    public string[] Parameters { get; private set; }
    public string[] SupportedFormats { get; private set; }
    public OperationHandler Handler { get; private set; }
    public bool PostOnly { get; private set; }

    internal JsonObject ToSchema()
    {
      var schema = new JsonObject();
      schema.AddString("name", Name);
      schema.AddArray("parameters", Parameters.Cast<object>().ToArray());
      schema.AddArray("supportedOutputFormats", SupportedFormats.Cast<object>().ToArray());
      schema.AddBoolean("postOnly", PostOnly);
      return schema;
    }
  }

  /// <summary>
  /// Dispatches REST requests over a tree of <see cref="RestResource"/>s: the resource name is "" (the root),
  /// "name", "name/{id}" (a collection, whose id is bound as "nameID"), and so on down the tree; the operation,
  /// if any, is one of the resolved resource's operations.
  /// </summary>
  public partial class SoeRestImpl : IRESTRequestHandler
  {
    readonly string _soeName;
    readonly RestResource _root;

    public SoeRestImpl(string soeName, RestResource resource)
    {
      _soeName = soeName;
      _root = resource;
    }

    public string GetSchema()
    {
      return _root.ToSchema().ToJson();
    }

    /// <summary>
    /// This stub never reads the capabilities argument, so an operation runs whatever capabilities
    /// the caller holds; the SOESupport dispatcher refuses an operation whose required capability
    /// is not in that list.
    /// </summary>
    public byte[] HandleRESTRequest(string capabilities, string resourceName, string operationName, string operationInput,
      string outputFormat, string requestProperties, out string responseProperties)
    {
      responseProperties = null;
      var boundVariables = new NameValueCollection();
      RestResource resource = _root;

      string[] segments = resourceName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < segments.Length; i++)
      {
        RestResource child = resource.resources.FirstOrDefault(r => string.Equals(r.Name, segments[i], StringComparison.OrdinalIgnoreCase));
        if (child == null)
          return Error("Resource '" + resourceName + "' not found in " + _soeName + ".");
        resource = child;
        if (resource.IsCollection && i + 1 < segments.Length)
          boundVariables[resource.Name + "ID"] = segments[++i];
      }

      if (string.IsNullOrEmpty(operationName))
        return resource.Handler(boundVariables, outputFormat, requestProperties, out responseProperties);

      RestOperation operation = resource.operations.FirstOrDefault(o => string.Equals(o.Name, operationName, StringComparison.OrdinalIgnoreCase));
      if (operation == null)
        return Error("Operation '" + operationName + "' not found on resource '" + resourceName + "' of " + _soeName + ".");
      return operation.Handler(boundVariables, new JsonObject(operationInput), outputFormat, requestProperties, out responseProperties);
    }

    static byte[] Error(string message)
    {
      var error = new JsonObject();
      error.AddLong("code", 400);
      error.AddString("message", message);
      error.AddArray("details", new object[0]);
      var response = new JsonObject();
      response.AddJsonObject("error", error);
      return Encoding.UTF8.GetBytes(response.ToJson());
    }
  }
}
