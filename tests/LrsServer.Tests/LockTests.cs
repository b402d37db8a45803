/*
 * Tests for the lock handlers (acquire, release and query) that run against a fresh SampleService
 * in every test, which is disposed by `using`. Tests set up lock rows by writing SQL straight into
 * Lrs_Locks. Afterwards they read the table back as one sorted string through Locks and compare it
 * with the handler's JSON answer. Request and Lock build the JSON input by string concatenation,
 * and Routes turns a returned lock array into "route/layer" strings. Some tests create and edit
 * geodatabase versions through Workspace and EditCrash, so that the handlers find unposted edits
 * or a root changed after a version was made.
 */
using System;
using System.Linq;
using System.Text.Json;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Handlers;
using ESRI.Solutions.LRSServer.Properties;
using Xunit;

namespace LrsServer.Tests
{
  public class LockTests
  {
    // Without a user from the server environment, LockUtil.GetLockUsername falls back to this name.
    const string Me = ":AnonymousWebUser";

    /// <summary>
    /// Builds the full request body: the fixed lrsId, editVersion, and the lock items under the
    /// given parameter name (acquireLocks or releaseLocks). The `more` text goes in raw before the
    /// closing brace, so it must start with a comma, for example ",\"transfer\":true". Nothing is
    /// escaped, so arguments must not contain quotes.
    /// </summary>
    static string Request(string version, string parameter, string locks, string more = "")
    {
      return "{\"lrsId\":\"5b1f3c2a-7d4e-4f60-9a8b-1c2d3e4f5a6b\",\"editVersion\":\"" + version + "\",\"" + parameter + "\":[" + locks + "]" + more + "}";
    }

    /// <summary>
    /// One lock item. For example, Lock("R1", 3) gives {"routeId":"R1","layerId":3}.
    /// </summary>
    static string Lock(string routeId, int layerId) { return "{\"routeId\":\"" + routeId + "\",\"layerId\":" + layerId + "}"; }

    /// <summary>
    /// Writes a lock row directly with NetworkId 1 and a fixed time, bypassing the handlers. The
    /// tests pair layerId 3 with LRSE_SpeedLimit and layerId 2 with LRSE_Crash, as the acquire
    /// test's read-back shows.
    /// </summary>
    static void AddLock(SampleService sample, string routeId, string user, string version, string eventTable = "LRSE_SpeedLimit")
    {
      sample.Sql("INSERT INTO Lrs_Locks (NetworkId, RouteId, LockUser, LockVersion, LockDateTime, EventFeatureClass) VALUES (1, '" +
                 routeId + "', '" + user + "', '" + version + "', '2024-01-01 00:00:00', '" + eventTable + "')");
    }

    /// <summary>The lock table as "route/event table/user/version" items, ordered by route and user.</summary>
    static string Locks(SampleService sample)
    {
      // The inner query fixes the order before group_concat joins the items with spaces. On an
      // empty table group_concat yields NULL, which reaches Convert.ToString as DBNull, so an
      // empty table compares equal to "".
      return Convert.ToString(sample.Sql("SELECT group_concat(RouteId || '/' || EventFeatureClass || '/' || LockUser || '/' || LockVersion, ' ') " +
                                         "FROM (SELECT * FROM Lrs_Locks ORDER BY RouteId, LockUser)"));
    }

    /// <summary>
    /// Keeps the order the handler returned. Callers that expect several items sort first, as the
    /// first test does.
    /// </summary>
    static string[] Routes(JsonElement array) { return array.EnumerateArray().Select(l => l.GetProperty("routeId").GetString() + "/" + l.GetProperty("layerId").GetInt32()).ToArray(); }

    /// <summary>
    /// The first LRS's feature workspace is cast so tests can create versions and find DEFAULT.
    /// </summary>
    static IVersionedWorkspace Workspace(SampleService sample) { return (IVersionedWorkspace)sample.MapInfo.LrsInfos[0].Lrs.FeatureWorkspace; }

    /// <summary>
    /// Changes the EventId of the LRSE_Crash row with object ID 1 inside an edit session, and saves
    /// on stop. The version then holds an edit of its own: one not yet posted in the release test,
    /// or one made on the root after a child was created in the reconcile test.
    /// </summary>
    static void EditCrash(IVersion version)
    {
      var edit = (IWorkspaceEdit)version;
      edit.StartEditing(false);
      ITable crashes = ((IFeatureWorkspace)version).OpenTable("LRSE_Crash");
      IRow row = crashes.Search(new QueryFilterClass { WhereClause = crashes.OIDFieldName + " = 1" }, false).NextRow();
      row.set_Value(crashes.FindField("EventId"), "CR-1 edited");
      row.Store();
      edit.StopEditing(true);
    }

    [Fact]
    public void AcquireLocksRoutesOfEventLayersForTheUserInTheVersion()
    {
      using var sample = new SampleService();
      // Two locks on two layers, requested in DEFAULT with no locks held yet.
      var result = sample.Post<AcquireLocksHandler>(Request("DEFAULT", "acquireLocks", Lock("R1", 3) + "," + Lock("R2", 2)), "locks");

      Assert.Equal("esriSuccess", result.GetProperty("acquireStatus").GetString());
      Assert.Equal(new[] { "R1/3", "R2/2" }, Routes(result.GetProperty("acquiredLocks")).OrderBy(r => r));
      Assert.Empty(result.GetProperty("unavailableLocks").EnumerateArray());
      // Each row records the event table of the requested layer (R1 on layer 3 gives
      // LRSE_SpeedLimit, R2 on layer 2 gives LRSE_Crash), plus the default user and the request's
      // version.
      Assert.Equal("R1/LRSE_SpeedLimit/:AnonymousWebUser/DEFAULT R2/LRSE_Crash/:AnonymousWebUser/DEFAULT", Locks(sample));
    }

    [Fact]
    public void QueryLocksAnswersTheLocksMatchingWhere()
    {
      using var sample = new SampleService();
      AddLock(sample, "R1", "bob", "ed1");
      AddLock(sample, "R2", Me, "DEFAULT", "LRSE_Crash");

      // The where text is a raw SQL condition on the lock table's columns. Here it keeps bob's row
      // and drops the one held by Me.
      var result = sample.Post<QueryLocksHandler>("{\"lrsId\":\"5b1f3c2a-7d4e-4f60-9a8b-1c2d3e4f5a6b\",\"where\":\"LockUser = 'bob'\"}", "locks");

      var found = Assert.Single(result.GetProperty("locks").EnumerateArray());
      Assert.Equal("R1", found.GetProperty("routeId").GetString());
      // The answer gives a layerId although the row stores only the event table. LRSE_SpeedLimit
      // comes back as 3, and NetworkId 1 comes back as the network's id and name.
      Assert.Equal(3, found.GetProperty("layerId").GetInt32());
      Assert.Equal(1, found.GetProperty("lrsNetworkId").GetInt32());
      Assert.Equal("EngineeringNetwork", found.GetProperty("lrsNetworkName").GetString());
      Assert.Equal("bob", found.GetProperty("user").GetString());
      Assert.Equal("ed1", found.GetProperty("versionName").GetString());
    }

    [Fact]
    public void QueryLocksWithABadWhereAnswersItsError()
    {
      using var sample = new SampleService();
      // The where clause names a column the lock table lacks. This gives a 400 whose message names
      // the where parameter.
      var error = sample.Post<QueryLocksHandler>("{\"lrsId\":\"5b1f3c2a-7d4e-4f60-9a8b-1c2d3e4f5a6b\",\"where\":\"NoSuchField = 1\"}", "locks").GetProperty("error");
      Assert.Equal(400, error.GetProperty("code").GetInt32());
      Assert.Equal(string.Format(Resources.InvalidParameter, "where"), error.GetProperty("message").GetString());
    }

    [Fact]
    public void ReleaseLocksReleasesOnlyTheUsersLocksInTheVersion()
    {
      using var sample = new SampleService();
      AddLock(sample, "R1", Me, "DEFAULT");
      AddLock(sample, "R2", "bob", "DEFAULT");

      // Both routes are asked for. Only R1 is held by Me in DEFAULT, so only R1 is released. bob's
      // R2 stays, and the status reports that not all locks were released.
      var result = sample.Post<ReleaseLocksHandler>(Request("DEFAULT", "releaseLocks", Lock("R1", 3) + "," + Lock("R2", 3)), "locks");

      Assert.Equal("esriCouldNotReleaseAllLocks", result.GetProperty("releaseStatus").GetString());
      Assert.Equal(new[] { "R1/3" }, Routes(result.GetProperty("releasedLocks")));
      Assert.Equal("R2/LRSE_SpeedLimit/bob/DEFAULT", Locks(sample));
    }

    [Fact]
    public void ReleaseLocksWaitsUntilTheEditsOfTheVersionArePosted()
    {
      using var sample = new SampleService();
      // Creates ed1 under DEFAULT. The lock and the edit below are both made in ed1.
      IVersion ed1 = Workspace(sample).DefaultVersion.CreateVersion("ed1");
      AddLock(sample, "R1", Me, "ed1", "LRSE_Crash");
      EditCrash(ed1);
      string release = Request("ed1", "releaseLocks", Lock("R1", 2));

      // The version has edits that are not posted, so release is refused with esriPostRequired and
      // the lock row stays.
      var result = sample.Post<ReleaseLocksHandler>(release, "locks");
      Assert.Equal("esriPostRequired", result.GetProperty("releaseStatus").GetString());
      Assert.Empty(result.GetProperty("releasedLocks").EnumerateArray());
      Assert.Equal("R1/LRSE_Crash/:AnonymousWebUser/ed1", Locks(sample));

      ((IVersionEdit4)ed1).Reconcile4("DEFAULT", false, true, false, false);
      ((IVersionEdit4)ed1).Post("DEFAULT");
      // After reconcile and post to DEFAULT, the same request releases R1 and empties the lock
      // table.
      result = sample.Post<ReleaseLocksHandler>(release, "locks");
      Assert.Equal("esriSuccess", result.GetProperty("releaseStatus").GetString());
      Assert.Equal(new[] { "R1/2" }, Routes(result.GetProperty("releasedLocks")));
      Assert.Equal("", Locks(sample));
    }

    [Theory]
    [InlineData("bob", "DEFAULT")]
    [InlineData(Me, "ed1")]
    public void RouteLockedByAnotherUserOrVersionIsUnavailable(string user, string version)
    {
      using var sample = new SampleService();
      AddLock(sample, "R1", user, version);

      var result = sample.Post<AcquireLocksHandler>(Request("DEFAULT", "acquireLocks", Lock("R1", 3)), "locks");

      Assert.Equal("esriCouldNotAcquireAllLocks", result.GetProperty("acquireStatus").GetString());
      Assert.Empty(result.GetProperty("acquiredLocks").EnumerateArray());
      var unavailable = Assert.Single(result.GetProperty("unavailableLocks").EnumerateArray());
      Assert.Equal("R1", unavailable.GetProperty("routeId").GetString());
      Assert.Equal(3, unavailable.GetProperty("layerId").GetInt32());
      // The unavailable item reports who holds the lock and in which version, not who asked for
      // it.
      Assert.Equal(user, unavailable.GetProperty("user").GetString());
      Assert.Equal(version, unavailable.GetProperty("versionName").GetString());
      Assert.Equal("R1/LRSE_SpeedLimit/" + user + "/" + version, Locks(sample));
    }

    [Theory]
    [InlineData(true, new string[0], "R1/LRSE_SpeedLimit/bob/DEFAULT")]
    [InlineData(false, new[] { "R2/3" }, "R1/LRSE_SpeedLimit/bob/DEFAULT R2/LRSE_SpeedLimit/:AnonymousWebUser/DEFAULT")]
    public void AllOrNoneAcquiresNothingWhenOneLockIsTaken(bool allOrNone, string[] acquired, string table)
    {
      using var sample = new SampleService();
      AddLock(sample, "R1", "bob", "DEFAULT");

      var result = sample.Post<AcquireLocksHandler>(Request("DEFAULT", "acquireLocks", Lock("R1", 3) + "," + Lock("R2", 3),
                                                            ",\"allOrNone\":" + (allOrNone ? "true" : "false")), "locks");

      Assert.Equal("esriCouldNotAcquireAllLocks", result.GetProperty("acquireStatus").GetString());
      Assert.Equal(acquired, Routes(result.GetProperty("acquiredLocks")));
      Assert.Equal(table, Locks(sample));
    }

    [Fact]
    public void TransferTakesOverAnotherUsersLocksInTheVersion()
    {
      using var sample = new SampleService();
      AddLock(sample, "R1", "bob", "DEFAULT");

      // transfer with allOrNone false. bob's R1 lock in DEFAULT passes to Me. R2, which nobody
      // holds, is listed under unavailableLocksForTransfer and is not acquired, so a transfer
      // request only takes over existing locks.
      var result = sample.Post<AcquireLocksHandler>(Request("DEFAULT", "acquireLocks", Lock("R1", 3) + "," + Lock("R2", 3), ",\"transfer\":true,\"allOrNone\":false"), "locks");

      Assert.Equal("esriCouldNotAcquireAllLocks", result.GetProperty("acquireStatus").GetString());
      Assert.Equal(new[] { "R1/3" }, Routes(result.GetProperty("acquiredLocks")));
      Assert.Equal(new[] { "R2/3" }, Routes(result.GetProperty("unavailableLocksForTransfer")));
      Assert.Equal("R1/LRSE_SpeedLimit/:AnonymousWebUser/DEFAULT", Locks(sample));
    }

    [Fact]
    public void TransferRefusedWhenTheLrsForbidsIt()
    {
      using var sample = new SampleService();
      AddLock(sample, "R1", "bob", "DEFAULT");
      // Turns lock transfer off by a text replace in the LRS metadata JSON. This depends on the
      // exact spacing of that text in the sample data.
      sample.Sql("UPDATE Lrs_Metadata SET Description = replace(Description, '\"allowLockTransfer\": true', '\"allowLockTransfer\": false')");

      var error = sample.Post<AcquireLocksHandler>(Request("DEFAULT", "acquireLocks", Lock("R1", 3), ",\"transfer\":true"), "locks").GetProperty("error");

      // The request fails as a whole with a 400, and bob's lock is not touched.
      Assert.Equal(400, error.GetProperty("code").GetInt32());
      Assert.Equal(Resources.LockTransferDisabled, error.GetProperty("message").GetString());
      Assert.Equal("R1/LRSE_SpeedLimit/bob/DEFAULT", Locks(sample));
    }

    [Theory]
    [InlineData("DEFAULT", "esriSuccess")]
    [InlineData("ed1", "esriReconcileRequired")]
    public void AcquireAsksForAReconcileWhenTheLockRootChangedSinceTheVersion(string version, string status)
    {
      using var sample = new SampleService();
      // DEFAULT is edited after ed1 is created, so the root has changed since ed1 branched from
      // it. Acquiring in DEFAULT itself succeeds, while acquiring in ed1 asks for a reconcile
      // first.
      IVersion root = Workspace(sample).DefaultVersion;
      root.CreateVersion("ed1");
      EditCrash(root);

      var result = sample.Post<AcquireLocksHandler>(Request(version, "acquireLocks", Lock("R1", 3)), "locks");

      Assert.Equal(status, result.GetProperty("acquireStatus").GetString());
    }

    [Fact]
    public void LockRequestsAnswerTheirErrorWhenConflictPreventionIsOff()
    {
      using var sample = new SampleService();
      // Turns conflict prevention off by the same kind of text replace in the metadata.
      sample.Sql("UPDATE Lrs_Metadata SET Description = replace(Description, '\"conflictPreventionEnabled\": true', '\"conflictPreventionEnabled\": false')");

      // All three requests run while the array is built, before the loop checks their answers.
      foreach (var answer in new[] {
        sample.Post<AcquireLocksHandler>(Request("DEFAULT", "acquireLocks", Lock("R1", 3)), "locks"),
        sample.Post<ReleaseLocksHandler>(Request("DEFAULT", "releaseLocks", Lock("R1", 3)), "locks"),
        sample.Post<QueryLocksHandler>("{\"lrsId\":\"5b1f3c2a-7d4e-4f60-9a8b-1c2d3e4f5a6b\"}", "locks") })
      {
        var error = answer.GetProperty("error");
        Assert.Equal(400, error.GetProperty("code").GetInt32());
        Assert.Equal(Resources.ConflictPreventionDisabled, error.GetProperty("message").GetString());
      }
      // The table is still empty, so the refused acquire wrote nothing.
      Assert.Equal("", Locks(sample));
    }
  }
}
