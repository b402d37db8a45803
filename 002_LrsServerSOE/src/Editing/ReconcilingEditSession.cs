/*
 * Stops the edit session and, when the version has been redefined meanwhile, reconciles and tries
 * to save again. It backs off exponentially between attempts and finally aborts the session if
 * nothing was saved.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.AdvancedLRS.Core;

namespace ESRI.Solutions.LRSServer.Editing
{
  /// <summary>
  /// Edit session that will reconcile and post edits whether or not the edit session version has been redefined, 
  /// also handles conflicts among the edits.
  /// </summary>
  internal class ReconcilingEditSession : SimpleEditSession
  {
    /// <summary>
    /// Up to 30 retries, with waits starting at 50 ms and doubling up to a 3000 ms cap: 50, 100,
    /// 200, 400, 800, 1600, then 3000 each, about 75 seconds in all.
    /// </summary>
    private const int _retries = 30;
    private const int _initialWaitTime = 50;
    private const int _maxWaitTime = 3000;

    public ReconcilingEditSession(IDataset dataset) : base(dataset)
    {}

    public ReconcilingEditSession(IWorkspace workspace) : base(workspace)
    {}

    protected override void StopEditSession(bool saveEdits)
    {
      bool savedEdits = false;
      try
      {
        Workspace.StopEditing(saveEdits);
        savedEdits = true;
      }
      catch (COMException ex)
      {
        // Only the error code the log message names as FDO_E_VERSION_REDEFINED is retried; any
        // other COM error is rethrown at once.
        if (ex.ErrorCode == -2147217147)
        {
          int waitTime = _initialWaitTime;
          string versionName = (Workspace as IVersion).VersionName;
          LrsRestContext.LogWarningMessage(GetType().Name,
            "Detected FDO_E_VERSION_REDEFINED upon stopping the edit session for version '" + versionName + "'.");

          for (int i = 1; i <= _retries; i++)
          {
            Thread.Sleep(waitTime);
            waitTime = Math.Min(_maxWaitTime, waitTime * 2);

            // Each retry reconciles first, so the next StopEditing saves against the version's new
            // state.
            Reconcile(versionName);

            try
            {
              Workspace.StopEditing(saveEdits);
              // Set before return so the finally block does not abort a session that was saved.
              savedEdits = true;
              return;
            }
            catch (COMException innerEx)
            {
              if (innerEx.ErrorCode == -2147217147)
              {
                LrsRestContext.LogWarningMessage(GetType().Name,
                  "Detected FDO_E_VERSION_REDEFINED again on retry " + i + " upon stopping the edit session for version '" + versionName + "'.");
              }
              else
              {
                throw;
              }
            }
          }

          LrsRestContext.LogErrorMessage(GetType().Name, "Unable to save the edit session even after retries.");
          throw new RestException((int)HttpStatusCode.InternalServerError, string.Format(Resources.CannotSaveConcurrentVersionEdits, versionName));
        }
        throw;
      }
      finally
      {
        if (!savedEdits)
        {
          // Reached on any failure path, including running out of retries and a reconcile that
          // throws, so a failed save never leaves the edit session open.
          AbortEditSession();
        }
      }
    }

    /// <summary>
    /// Reconciles without aborting on conflicts, bypassing locks, with no conflict UI and without
    /// favouring the target. Any exception or detected conflict becomes an HTTP 500 RestException,
    /// which ends the retry loop.
    /// </summary>
    private void Reconcile(string versionName)
    {
      bool hasConflicts;

      try
      {
        const bool abortIfConflicts = false;
        const bool bypassLocking = true;
        const bool invokeConflictUI = false;
        const bool favorTarget = false;

        hasConflicts = (Workspace as IVersionEdit4).Reconcile4(versionName, abortIfConflicts, bypassLocking, invokeConflictUI, favorTarget);
      }
      catch (Exception ex)
      {
        LrsRestContext.LogErrorMessage(GetType().Name, "Unable to reconcile the edit session with the redefined edit version '" + versionName + "'. " + ex);
        throw new RestException((int)HttpStatusCode.InternalServerError, string.Format(Resources.CannotSaveReconciledEdits, versionName), ex.Message);
      }

      if (hasConflicts)
      {
        LrsRestContext.LogWarningMessage(GetType().Name, "Conflicts detected between the edit session and the redefined edit version '" + versionName + "'.");
        throw new RestException((int)HttpStatusCode.InternalServerError, string.Format(Resources.CannotSaveConflictingEdits, versionName));
      }
    }
  }
}
