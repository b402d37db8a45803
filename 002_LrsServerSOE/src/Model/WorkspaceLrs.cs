using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core;

namespace ESRI.Solutions.LRSServer.Model
{
    /// <summary>
    /// Used within cache to store mapping.
    /// </summary>
    internal class WorkspaceLrs
    {
        /// <summary>
        /// Both references are kept as passed; the list is not copied, so later changes to it show
        /// through here.
        /// </summary>
        public WorkspaceLrs(IWorkspace workspace, IList<AdvancedLRS.Core.Lrs> lrsList)
        {
            Workspace = workspace;
            LrsList = lrsList;
        }

        /// <summary>Which workspace has LRS</summary>
        public readonly IWorkspace Workspace;

        /// <summary>Which LRS are in workspace (could be empty?)</summary>
        public readonly IList<AdvancedLRS.Core.Lrs> LrsList;
    }
}
