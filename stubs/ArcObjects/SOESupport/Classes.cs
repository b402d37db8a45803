// Stand-in for ArcGIS (ArcGIS Server SOESupport): the extension attribute, the JSON format name and the server logger (to standard error).
using System;

namespace ESRI.ArcGIS.SOESupport
{
  /// <summary>Describes a server object extension to the host.</summary>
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

  public static partial class JsonHandler
  {
    public const string JsonFormat = "json";
  }

  /// <summary>Writes the extension's log messages.</summary>
  public partial class ServerLogger
  {
    public enum msgType { error, warning, debug }

    /// <summary>Writes one line to standard error: time, type, code, method and message.</summary>
    public void LogMessage(msgType type, string methodName, int code, string message)
    {
      Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}: {4}", DateTime.Now, type, code, methodName, message);
    }
  }
}
