/*
 * Creates a child geodatabase version under a named parent version in the workspace of the LRS
 * chosen by lrsId, and replies with the new version's name. The name and parentVersion inputs are
 * required; description is optional and defaults to empty.
 */
using ESRI.Solutions.LRSServer.Utils;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;

namespace ESRI.Solutions.LRSServer.Handlers {
    internal class CreateVersionHandler : ILrsRestHandler {

        private const string _nameParameter = "name";
        private const string _parentVersionParameter = "parentVersion";
        private const string _descriptionParameter = "description";

        public object HandleRequest(LrsRestContext context) {
            var lrsInfo = ValidationUtil.GetLrsId(context.MapInfo, context.OperationInput, "lrsId");

            string versionName = ValidationUtil.GetString(context.OperationInput, _nameParameter);
            if (string.IsNullOrEmpty(versionName)) {
                throw new RestException(400, string.Format(Properties.Resources.InvalidParameter, _nameParameter));
            }

            // The parent is resolved in the LRS feature workspace, so the new version belongs to
            // that geodatabase.
            var parentVersion = ValidationUtil.GetVersion(lrsInfo.Lrs.FeatureWorkspace as IWorkspace,
                context.OperationInput,
                _parentVersionParameter,
                required: true);

            string description = ValidationUtil.GetString(context.OperationInput, _descriptionParameter) ?? "";

            // Every version created here gets protected access.
            esriVersionAccess access = esriVersionAccess.esriVersionAccessProtected;

            IVersion newVersion = parentVersion.CreateVersion(versionName);
            newVersion.Access = access;
            newVersion.Description = description;

            // Create the postback object
            var json = new JsonObject();
            // The name is read back from the created version rather than copied from the request.
            json.AddString("versionName", newVersion.VersionName);

            // And done
            return json;
        }
    }
}
