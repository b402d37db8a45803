/*
 * Kinds of edit in a request, under the contract name requestType, serialized as the EnumMember
 * strings add, update and delete.
 */
using System.Runtime.Serialization;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Editing;

namespace ESRI.Solutions.LRSServer.Parameters
{
    /// <summary>
    /// Edit event result operation.
    /// </summary>
    [DataContract(Name = "requestType")]
    internal enum esriLRSEditType
    {
        [EnumMember(Value = "add")] Add,
        [EnumMember(Value = "update")] Update,
        [EnumMember(Value = "delete")] Delete
    }
}
