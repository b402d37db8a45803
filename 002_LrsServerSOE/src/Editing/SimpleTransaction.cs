/*
 * Wraps a workspace transaction for use in a using block: the constructor starts it, Commit saves
 * it, and Dispose aborts it when it is still open. Both paths clear the reference, so a Dispose
 * after Commit does nothing. A workspace that does not support transactions is refused with an
 * HTTP 500 RestException.
 */
using System;
using System.Net;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;

namespace ESRI.Solutions.LRSServer.Editing
{
  internal class SimpleTransaction : IDisposable
  {
    private ITransactions Transactions;

    public SimpleTransaction(IDataset dataset) : this(dataset.IfNotNull(ds => ds.Workspace))
    {}

    public SimpleTransaction(IWorkspace workspace)
    {
      Transactions = workspace as ITransactions;

      if (Transactions == null)
      {
        throw new RestException((int)HttpStatusCode.InternalServerError, Resources.WorkspaceDoesNotSupportTransactions);
      }

      StartTransaction();
    }

    public void Dispose()
    {
      EndTransaction(false);
    }

    public void Commit()
    {
      EndTransaction(true);
    }

    private void StartTransaction()
    {
      // When the workspace is already in a transaction, no new one is started, yet Commit or
      // Dispose will still end that existing transaction.
      if (Transactions != null && !Transactions.InTransaction)
      {
        Transactions.StartTransaction();
      }
    }

    private void EndTransaction(bool saveEdits)
    {
      if (Transactions != null && Transactions.InTransaction)
      {
        if (saveEdits)
        {
          try
          {
            Transactions.CommitTransaction();
          }
          catch (Exception ex)
          {
            // A failed commit is logged and aborted before the exception is rethrown, so no
            // transaction stays open.
            LrsRestContext.LogErrorMessage(GetType().Name, "Unable to commit the database transaction. " + ex);
            Transactions.AbortTransaction();
            throw;
          }
        }
        else
        {
          Transactions.AbortTransaction();
        }
      }

      Transactions = null;
    }
  }
}
