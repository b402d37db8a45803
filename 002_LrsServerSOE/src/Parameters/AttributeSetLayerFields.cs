using System.Collections.Generic;

namespace ESRI.Solutions.LRSServer.Parameters
{
    /// <summary>
    /// An item of the attributeSet parameter: an event layer and the fields to output from it.
    /// </summary>
    internal class AttributeSetLayerFields
    {
        /// <summary>
        /// Stays -1 when an attributeSet item fails to parse; see the fallback in
        /// ParseAttributeSet.
        /// </summary>
        public int LayerId = -1;
        public List<string> Fields = new List<string>();
    }
}
