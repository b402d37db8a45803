/*
 * Names the monitored checks; for serializers that read EnumMember, strings such as
 * measureNotOnRoute replace the member names.
 */
using System.Runtime.Serialization;
using ESRI.Solutions.LRSServer.Parameters;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// Monitored checks.
    /// </summary>
    internal enum QcCheckType
    {
        [EnumMember(Value = "gap")] Gap,
        [EnumMember(Value = "overlap")] Overlap,
        [EnumMember(Value = "measureNotOnRoute")] MeasureNotOnRoute
    }
}
