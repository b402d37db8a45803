/*
 * Deletes the geodatabase version given by the name input from the workspace of the LRS chosen by
 * lrsId. If the delete throws, the error is logged and common causes become 400 replies, checked
 * in order: default version, not owned, has child versions, has locks. For one specific error code
 * it instead tries a DBMS-specific SQL delete, rethrowing the original exception if that fails.
 */
using System;
using ESRI.Solutions.LRSServer.Utils;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;

namespace ESRI.Solutions.LRSServer.Handlers {
    internal class DeleteVersionHandler : ILrsRestHandler {

        private const string _nameParameter = "name";

        private LrsRestContext _context;

        public object HandleRequest(LrsRestContext context) {
            _context = context; 

            var lrsInfo = ValidationUtil.GetLrsId(context.MapInfo, context.OperationInput, "lrsId");

            IVersion version = ValidationUtil.GetVersion(lrsInfo.Lrs.FeatureWorkspace as IWorkspace,
                context.OperationInput,
                _nameParameter,
                required: true);

            try {
                version.Delete();
            }
            catch (Exception e) {
                context.LogError(GetType().Name, "Unable to delete GDB version. " + e.ToString());
                // Give some kind of error for the common things that will go wrong
                if (!version.HasParent()) {
                    throw new RestException(400, Properties.Resources.CannotDeleteDefaultVersion);
                }
                if (!version.VersionInfo.IsOwner()) {
                    throw new RestException(400, Properties.Resources.CannotDeleteUnownedVersion);
                }
                if (HasChildren(version)) {
                    throw new RestException(400, Properties.Resources.CannotDeleteVersionWithChildren);
                }
                if (IsLocked(version)) {
                    throw new RestException(400, Properties.Resources.CannotDeleteLockedVersion);
                }
                // Only this exact HResult triggers the SQL fallback; any other code, or a fallback
                // that returns false, rethrows the original exception with its stack trace.
                if (e.HResult != unchecked((int)0x8004110C) || !DeleteVersionUsingSql(version)) {
                    throw;
                }
            }

            return JsonBuilder.BuildSuccessObject();
        }

        /// <summary>
        /// Resets the children enumerator and reads the first entry; any entry at all means the
        /// version has children.
        /// </summary>
        private bool HasChildren(IVersion version) {
            IEnumVersionInfo children = version.VersionInfo.Children;
            children.Reset();
            return (children.Next() != null);
        }

        private bool IsLocked(IVersion version) {
            IEnumLockInfo locks = version.VersionLocks;
            locks.Reset();
            return (locks.Next() != null);
        }

        /// <summary>
        /// Splits at the first dot only, so "OWNER.edit.one" gives ["OWNER", "edit.one"]; a name
        /// with no dot gives an empty owner, e.g. "edit" gives ["", "edit"].
        /// </summary>
        private String[] SplitVersionName(string versionName) {
            string[] parts = versionName.Split(new char[] { '.' }, 2);
            if (parts == null || parts.Length != 2) {
                return new string[] { "", versionName };
            }
            return parts;
        }

        /// <summary>
        /// Uses the owner part of the default version name, e.g. "sde.DEFAULT" gives "sde"; an
        /// unqualified default name falls back to "sde".
        /// </summary>
        private String GetSdeSchemaOwner(IVersion version) {
            IVersionedWorkspace versionedWs = (IVersionedWorkspace)version;
            string schemaOwner = SplitVersionName(versionedWs.DefaultVersion.VersionName)[0];
            if (!String.IsNullOrEmpty(schemaOwner)) {
                return schemaOwner;
            }
            // Every SDE installation starts out with a standard 'sde' login.
            return "sde";
        }

        /// <summary>
        /// Returns true only when the SQL statement runs without throwing; false without database
        /// connection info, for a DBMS other than SQL Server, Oracle or PostgreSQL, or when the
        /// statement fails.
        /// </summary>
        private bool DeleteVersionUsingSql(IVersion version) {
            IWorkspace workspace = version as IWorkspace;
            IDatabaseConnectionInfo2 dbprops = workspace as IDatabaseConnectionInfo2;
            if (dbprops == null) {
                return false; // non-SDE workspace
            }

            var dbms = dbprops.ConnectionDBMS;
            if (dbms != esriConnectionDBMS.esriDBMS_SQLServer && dbms != esriConnectionDBMS.esriDBMS_Oracle && dbms != esriConnectionDBMS.esriDBMS_PostgreSQL) {
                return false;
            }

            String schemaOwner = GetSdeSchemaOwner(version);
            String[] versionNameParts = SplitVersionName(version.VersionName);
            // Names are escaped for single quotes before quoting so they can sit as literals in
            // the statement text.
            string quotedIdent = versionNameParts[0].EscapeSingleQuotes().Enquote(true), quotedVer = versionNameParts[1].EscapeSingleQuotes().Enquote(true),
                quotedFullName = version.VersionName.EscapeSingleQuotes().Enquote(true);
            string query;
            // All we need is a user name and a version name
            switch (dbms) {
                // SQL Server's procedure takes owner and short name as two arguments; Oracle and
                // PostgreSQL take the full qualified name.
                case esriConnectionDBMS.esriDBMS_SQLServer:
                    query = string.Format("EXEC {0}.SDE_versions_def_delete {1},{2}", schemaOwner, quotedIdent, quotedVer);
                    break;
                case esriConnectionDBMS.esriDBMS_Oracle:
                    query = string.Format("BEGIN {0}.version_user_ddl.delete_version({1}); END;", schemaOwner, quotedFullName);
                    break;
                case esriConnectionDBMS.esriDBMS_PostgreSQL:
                    query = string.Format("SELECT {0}.sde_delete_version({1})", schemaOwner, quotedFullName);
                    break;
                default:
                    return false;
            }
            // Failures are logged and reported as false so the caller rethrows the original delete
            // error.
            try {
                _context.LogWarning(GetType().Name, "Deleting GDB version using SQL: " + query);
                workspace.ExecuteSQL(query);
                return true;
            }
            catch (Exception e) {
                _context.LogError(GetType().Name, "Unable to delete GDB version using SQL. " + e.ToString());
                return false;
            }
        }
    }
}
