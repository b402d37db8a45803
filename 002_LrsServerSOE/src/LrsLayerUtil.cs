using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Model;
using System;
using System.Net;
using ESRI.Solutions.LRSServer.Properties;
using NLog;


namespace ESRI.Solutions.LRSServer
{
	internal static class LrsLayerUtil
	{
		/// <summary>
		/// Key is "lrsId:networkId", e.g. LRS 3 with network 1 gives "3:1".
		/// </summary>
		public static string LrsNetworkKey(LrsInfo lrs, ESRI.Solutions.AdvancedLRS.Core.Network network)
		{
			return (lrs.Id + ":" + network.NetworkId);
		}

		/// <summary>
		/// Open the enterprise table using eventTable information from an EventLayerInfo
		/// instance. Throws an exception if opening the enterprise table fails.
		/// </summary>
		/// <param name="eventLayer">EventLayerInfo instance</param>
		/// <param name="workspace">Optional, either a LRS enterprise or feature GDB versioned geodatabase.</param>
		/// <returns></returns>
		public static ITable OpenEventTable(EventLayerInfo eventLayer, IFeatureWorkspace workspace = null)
		{
			var lrs = eventLayer.LrsInfo.Lrs;
			if (workspace == null)
				workspace = lrs.FeatureWorkspace;   // Use the public ("DBO") workspace for the enterprise GDB

			ITable table = eventLayer.EventTable.GetExternalTable(workspace, lrs.UserSchemaPrefix);
			if (table == null)
				throw new RestException((int)HttpStatusCode.InternalServerError, String.Format(Resources.UnsupportedEventLayerType, eventLayer.LayerId));

			return table;
		}


		public static IWorkspace GetVersionedWorkspace(IWorkspace workspace, String gdbVersion, String gdbVersionParamName = "gdbVersion")
		{
			// A workspace that is not an IFeatureWorkspace goes on as null, so with a version name
			// it fails as not versioned, and without one this returns null.
			return GetVersionedWorkspace(workspace as IFeatureWorkspace, gdbVersion, gdbVersionParamName) as IWorkspace;
		}

		public static IFeatureWorkspace GetVersionedWorkspace(IFeatureWorkspace workspace, String gdbVersion, String gdbVersionParamName = "gdbVersion")
		{
			// A null or empty version name returns the given workspace unchanged.
			if (!String.IsNullOrEmpty(gdbVersion))
			{
				// Open version
				var versionedWorkspace = workspace as IVersionedWorkspace;
				if (versionedWorkspace == null)
					throw new RestException((int)HttpStatusCode.BadRequest, String.Format(Resources.InvalidParameter, gdbVersionParamName), Resources.WorkspaceNotVersioned);

				IVersion version = null;
				try
				{
					version = versionedWorkspace.FindVersion(gdbVersion);
				}
				catch (Exception e)
				{
					// Ignore if failed to find version, will flag it the next check
					LrsRestContext.LogWarningMessage("Unable to find GDB version '" + gdbVersion + "' (case sensitive) in versioned workspace. " + e.ToString());
				}

				// FindVersion failures were only logged above, so a missing version and a version
				// that cannot act as a feature workspace both end here as a 400 VersionNotFound
				// rather than a 500.
				if (version == null || !(version is IFeatureWorkspace))
					throw new RestException((int)HttpStatusCode.BadRequest, String.Format(Resources.InvalidParameter, gdbVersionParamName), Resources.VersionNotFound);

				return version as IFeatureWorkspace;
			}
			// Else workspace will use default behavior
			return workspace;
		}

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public static void RefreshVersion(IVersion version)
		{
			if (version == null)
				return;

			try
			{
				// Refresh version to ensure we have the latest. This is need for both queries and edits - some workspaces will not
				//	necessarily see the latest changes from other "sessions" until this method is called. For example during Workspace Manager transport jobs.
				version.RefreshVersion();
			}
			catch (Exception ex)
			{
				// Failure is logged and not rethrown, so callers carry on with the version as last
				// read.
				_logger.ErrorException("Cannot refresh the state of version " + version.VersionName, ex);
			}
		}
	}
}
