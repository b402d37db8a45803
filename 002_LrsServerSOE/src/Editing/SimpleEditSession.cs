/*
 * Opens an edit context on a geodatabase workspace as soon as it is constructed. A workspace
 * exposing IWorkspaceEdit2 gets an edit session plus an edit operation; otherwise one exposing
 * ITransactions gets a transaction, and anything else is rejected. SaveAndStop commits and Dispose
 * discards. Because stopping clears both fields, a using block that calls SaveAndStop before its
 * end leaves the later Dispose with nothing to do.
 */
using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.LRSServer.Properties;

namespace ESRI.Solutions.LRSServer.Editing
{
    /// <summary>
    /// Edit session that simplifies editing.
    /// Important that either StopEditing or SaveAndStop be called.
    /// </summary>
    internal class SimpleEditSession : IDisposable
    {
        protected IWorkspaceEdit2 Workspace;

        protected ITransactions Transactions;

        /// <summary>
        /// StartEditing session.
        /// </summary>
        /// <param name="dataset">Enterprise or File Geodatabase dataset</param>
        public SimpleEditSession(IDataset dataset)
            : this(dataset.IfNotNull(ds => ds.Workspace))
        {
        }

        /// <summary>
        /// StartEditing session.
        /// </summary>
        /// <param name="workspace">Enterprise or File Geodatabase workspace</param>
        public SimpleEditSession(IWorkspace workspace)
        {
            // The editable workspace interface wins, and Transactions is only tried when it is
            // absent, so at most one of the two fields is set.
            Workspace = workspace as IWorkspaceEdit2;
            if (Workspace == null)
            {
                Transactions = workspace as ITransactions;
            }

            // A null workspace also ends here, since an as-cast of null gives null.
            if (Workspace == null && Transactions == null)
            {
                throw new RestException(500, Resources.WorkspaceDoesNotSupportEditSessions);
            }

            StartEditing();
        }

        /// <summary>
        /// StopEditing session.
        /// </summary>
        public void Dispose()
        {
            StopEditing(false);
        }

        /// <summary>
        /// StopEditing and save edits.
        /// </summary>
        public void SaveAndStop()
        {
            StopEditing(true);
        }

        #region internal

        /// <summary>
        /// Start an edit session.
        /// </summary>
        private void StartEditing()
        {
            // An already running session or operation is joined instead of restarted, yet
            // StopEditing will still close it.
            if (Workspace != null)
            {
                if (!Workspace.IsBeingEdited())
                {
                    // The session is opened with undo/redo off.
                    bool withUndoRedo = false;
                    Workspace.StartEditing(withUndoRedo);
                }

                if (!Workspace.IsInEditOperation)
                {
                    Workspace.StartEditOperation();
                }

                return;
            }

            if (Transactions != null)
            {
                // An open transaction is reused rather than nested.
                if (!Transactions.InTransaction)
                {
                    Transactions.StartTransaction();
                }
            }
        }

        /// <summary>
        /// With saveEdits the operation is stopped and the session saved; without it the operation
        /// is aborted and the session closed unsaved.
        /// </summary>
        private void StopEditing(bool saveEdits)
        {
            if (Workspace != null && Workspace.IsBeingEdited())
            {
                if (Workspace.IsInEditOperation)
                {
                    if (saveEdits) // Stop the edit operation
                    {
                        try
                        {
                            Workspace.StopEditOperation();
                        }
                        catch (Exception ex)
                        {
                            // On failure the operation and then the session are aborted, their own
                            // errors only logged, and the original exception is rethrown.
                            LrsRestContext.LogErrorMessage(GetType().Name, "Unable to stop the edit operation. " + ex);
                            try
                            {
                                Workspace.AbortEditOperation();
                            }
                            catch (Exception ex2)
                            {
                                LrsRestContext.LogErrorMessage(GetType().Name, "Unable to abort the edit operation. " + ex2);
                            }

                            AbortEditSession();
                            throw;
                        }
                    }
                    else
                    {
                        Workspace.AbortEditOperation();
                    }
                }

                // Virtual, so a subclass can change how the session itself is ended.
                StopEditSession(saveEdits);
            }
            else if (Transactions != null && Transactions.InTransaction)
            {
                if (saveEdits)
                {
                    try
                    {
                        Transactions.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        // A failed commit is rolled back before the original exception is
                        // rethrown.
                        LrsRestContext.LogErrorMessage(GetType().Name, "Unable to commit the edit transaction. " + ex);
                        Transactions.AbortTransaction();
                        throw;
                    }
                }
                else
                {
                    Transactions.AbortTransaction();
                }
            }

            // Reached only if nothing was rethrown; clearing the fields makes any later stop a
            // no-op, e.g. Dispose after SaveAndStop skips both branches.
            Workspace = null;
            Transactions = null;
        }

        /// <summary>
        /// Stop the edit session.
        /// </summary>
        /// <param name="saveEdits">Save edits</param>
        protected virtual void StopEditSession(bool saveEdits)
        {
            try
            {
                Workspace.StopEditing(saveEdits);
            }
            catch (Exception ex)
            {
                LrsRestContext.LogErrorMessage(GetType().Name, "Unable to stop the edit session. " + ex);
                AbortEditSession();
                throw;
            }
        }

        /// <summary>
        /// Abort the current edit session.
        /// </summary>
        protected void AbortEditSession()
        {
            try
            {
                // Errors are only logged here, so the exception the caller is already handling is
                // the one that propagates.
                if (Workspace.IsBeingEdited())
                {
                    Workspace.StopEditing(false);
                }
            }
            catch (Exception ex)
            {
                LrsRestContext.LogErrorMessage(GetType().Name, "Unable to abort the edit session. " + ex);
            }
        }

        #endregion
    }
}
