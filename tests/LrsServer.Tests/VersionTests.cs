/*
 * Tests for the version handlers (create, delete and reconcile) and for the lock results that
 * reconcile returns, run on a fresh SampleService in each test. Helpers build JSON by
 * concatenation and add the Lrs fragment last. Edit first makes sure a lock row exists in the
 * version, then updates a speed limit through applyEdits. Tests read DEFAULT's values with SQL
 * straight from LRSE_SpeedLimit. They read a named version's values through the geodatabase with
 * SpeedLimit. Versions lists the version names that the root resource reports.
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
  public class VersionTests
  {
    /// <summary>
    /// A member without braces, appended as the last member of each request.
    /// </summary>
    const string Lrs = "\"lrsId\":\"5b1f3c2a-7d4e-4f60-9a8b-1c2d3e4f5a6b\"";

    static void Create(SampleService sample, string name, string parent = "DEFAULT")
    {
      // The response is ignored, so a failed create only shows up in later assertions.
      sample.Post<CreateVersionHandler>("{\"name\":\"" + name + "\",\"parentVersion\":\"" + parent + "\"," + Lrs + "}");
    }

    static JsonElement Reconcile(SampleService sample, string edit, string more = "", string target = "DEFAULT")
    {
      // The `more` text is spliced in after editVersion and must start with a comma. target
      // defaults to DEFAULT.
      return sample.Post<ReconcileVersionHandler>("{\"targetVersion\":\"" + target + "\",\"editVersion\":\"" + edit + "\"" + more + "," + Lrs + "}");
    }

    /// <summary>Sets a speed limit through applyEdits in a version (null: the service's DEFAULT), holding the lock on R1 or R3 there.</summary>
    static void Edit(SampleService sample, string version, string eventId, int speed)
    {
      // SL-6 is treated as lying on R3 and every other event on R1, so each edit holds a lock for
      // its route.
      string route = eventId == "SL-6" ? "R3" : "R1";
      // The insert runs only when no lock for this route and version exists, so repeated edits in
      // one version add no second row.
      sample.Sql("INSERT INTO Lrs_Locks (NetworkId, RouteId, LockUser, LockVersion, LockDateTime, EventFeatureClass) SELECT 1, '" + route +
        "', ':AnonymousWebUser', '" + (version ?? "DEFAULT") + "', '2024-01-01 00:00:00', 'LRSE_SpeedLimit' WHERE NOT EXISTS " +
        "(SELECT 1 FROM Lrs_Locks WHERE RouteId = '" + route + "' AND LockVersion = '" + (version ?? "DEFAULT") + "')");
      // With a null version, gdbVersion is left out, so applyEdits works on the service's own
      // version.
      string gdbVersion = version == null ? "" : "\"gdbVersion\":\"" + version + "\",";
      var result = sample.Post<ApplyEditsHandler>("{" + gdbVersion + "\"edits\":[{\"id\":3,\"updates\":[{\"eventId\":\"" + eventId +
        "\",\"attributes\":{\"SpeedLimit\":" + speed + "}}]}]}");
      // The whole answer is the failure message, so a failed edit shows the server's error.
      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
    }

    /// <summary>The speed limit of an event as the version reads it.</summary>
    static int SpeedLimit(SampleService sample, string version, string eventId)
    {
      // Opens LRSE_SpeedLimit as the named version sees it, and reads the first row with the given
      // EventId.
      var workspace = (IFeatureWorkspace)((IVersionedWorkspace)sample.MapInfo.LrsInfos[0].Lrs.FeatureWorkspace).FindVersion(version);
      ITable table = workspace.OpenTable("LRSE_SpeedLimit");
      IRow row = table.Search(new QueryFilterClass { WhereClause = "EventId = '" + eventId + "'" }, false).NextRow();
      return Convert.ToInt32(row.get_Value(table.FindField("SpeedLimit")));
    }

    static string[] Versions(SampleService sample)
    {
      var versions = sample.Get<RootResourceHandler>().GetProperty("lrs")[0].GetProperty("versions");
      // Sorted by name, so assertions do not depend on the order the handler returns.
      return versions.EnumerateArray().Select(v => v.GetProperty("name").GetString()).OrderBy(v => v).ToArray();
    }

    [Fact]
    public void CreateVersionAddsAProtectedChildToTheLrsVersions()
    {
      using var sample = new SampleService();
      var result = sample.Post<CreateVersionHandler>("{\"name\":\"edit1\",\"parentVersion\":\"DEFAULT\",\"description\":\"my edits\"," + Lrs + "}");
      Assert.Equal("edit1", result.GetProperty("versionName").GetString());
      // Index 1 assumes DEFAULT comes first. The raw-text comparison also fixes the member order
      // of the version item.
      var version = sample.Get<RootResourceHandler>().GetProperty("lrs")[0].GetProperty("versions")[1];
      Assert.Equal("{\"name\":\"edit1\",\"description\":\"my edits\",\"access\":\"esriVersionAccessProtected\",\"parentVersion\":\"DEFAULT\"}",
        version.GetRawText());
    }

    [Fact]
    public void DeleteVersionRemovesItFromTheLrsVersions()
    {
      using var sample = new SampleService();
      Create(sample, "edit1");
      var result = sample.Post<DeleteVersionHandler>("{\"name\":\"edit1\"," + Lrs + "}");
      Assert.True(result.GetProperty("success").GetBoolean());
      Assert.Equal(new[] { "DEFAULT" }, Versions(sample));
    }

    [Theory]
    [InlineData("DEFAULT", "CannotDeleteDefaultVersion")]
    [InlineData("owned", "CannotDeleteUnownedVersion")]
    [InlineData("parent", "CannotDeleteVersionWithChildren")]
    [InlineData("locked", "CannotDeleteLockedVersion")]
    public void DeleteVersionAnswersWhyItCannot(string name, string message)
    {
      using var sample = new SampleService();
      Create(sample, "owned");
      // Each version is set up to trigger one refusal: owned gets another owner by direct SQL,
      // parent gets a child, and locked is held open in an edit session.
      sample.Sql("UPDATE GDB_Versions SET Owner = 'someone else' WHERE Name = 'owned'");
      Create(sample, "parent");
      Create(sample, "child", "parent");
      Create(sample, "locked");
      var locked = (IWorkspaceEdit)((IVersionedWorkspace)sample.MapInfo.LrsInfos[0].Lrs.FeatureWorkspace).FindVersion("locked");
      locked.StartEditing(false);

      var error = sample.Post<DeleteVersionHandler>("{\"name\":\"" + name + "\"," + Lrs + "}").GetProperty("error");
      // The session is closed without saving only after the delete has been tried.
      locked.StopEditing(false);
      Assert.Equal(400, error.GetProperty("code").GetInt32());
      // The expected message is looked up by its resource key. All five versions must still exist
      // afterwards.
      Assert.Equal(Resources.ResourceManager.GetString(message), error.GetProperty("message").GetString());
      Assert.Equal(new[] { "child", "DEFAULT", "locked", "owned", "parent" }, Versions(sample));
    }

    [Fact]
    public void ReconcileWithPostLeavesTheEditsInTheTargetAndReleasesTheLocks()
    {
      using var sample = new SampleService();
      Create(sample, "edit1");
      Edit(sample, "edit1", "SL-2", 60);
      Edit(sample, null, "SL-6", 90);   // the target changes another row meanwhile
      // Before the reconcile, DEFAULT still has 65 for SL-2, because edit1's 60 is not there yet.
      Assert.Equal(65L, sample.Sql("SELECT SpeedLimit FROM LRSE_SpeedLimit WHERE EventId = 'SL-2'"));

      var result = Reconcile(sample, "edit1", ",\"withPost\":true");
      Assert.False(result.GetProperty("hasConflicts").GetBoolean());
      var locks = result.GetProperty("lockResults");
      Assert.Equal("esriSuccess", locks.GetProperty("releaseStatus").GetString());
      Assert.Equal("[{\"routeId\":\"R1\",\"layerId\":3}]", locks.GetProperty("releasedLocks").GetRawText());
      // After the post, DEFAULT holds edit1's 60 and its own 90. edit1 now also reads 90 for SL-6,
      // which it took from the target.
      Assert.Equal(60L, sample.Sql("SELECT SpeedLimit FROM LRSE_SpeedLimit WHERE EventId = 'SL-2'"));
      Assert.Equal(90L, sample.Sql("SELECT SpeedLimit FROM LRSE_SpeedLimit WHERE EventId = 'SL-6'"));
      Assert.Equal(90, SpeedLimit(sample, "edit1", "SL-6"));
      // Only edit1's R1 lock was released. DEFAULT's own R3 lock stays.
      Assert.Equal("R3|DEFAULT", sample.Sql("SELECT group_concat(RouteId || '|' || LockVersion) FROM Lrs_Locks"));
    }

    [Fact]
    public void CheckOnlyTellsWhetherTheTargetChangedSinceTheLastReconcile()
    {
      using var sample = new SampleService();
      Create(sample, "edit1");
      Assert.False(Reconcile(sample, "edit1", ",\"checkOnly\":true").GetProperty("needsReconcile").GetBoolean());
      Edit(sample, null, "SL-6", 90);
      Assert.True(Reconcile(sample, "edit1", ",\"checkOnly\":true").GetProperty("needsReconcile").GetBoolean());
      // checkOnly only reports. edit1 still reads 70 for SL-6, the target's value before the edit.
      Assert.Equal(70, SpeedLimit(sample, "edit1", "SL-6"));

      // A real reconcile brings in 90 and clears needsReconcile.
      Assert.False(Reconcile(sample, "edit1").GetProperty("hasConflicts").GetBoolean());
      Assert.False(Reconcile(sample, "edit1", ",\"checkOnly\":true").GetProperty("needsReconcile").GetBoolean());
      Assert.Equal(90, SpeedLimit(sample, "edit1", "SL-6"));
    }

    [Fact]
    public void ConflictingEditsAreReportedAndNotPosted()
    {
      using var sample = new SampleService();
      Create(sample, "edit1");
      Edit(sample, "edit1", "SL-2", 60);
      Edit(sample, null, "SL-2", 61);

      // Both versions changed SL-2, so the reconcile reports a conflict and posts nothing. DEFAULT
      // keeps 61, edit1 keeps 60, and a reconcile is still needed.
      Assert.True(Reconcile(sample, "edit1", ",\"withPost\":true").GetProperty("hasConflicts").GetBoolean());
      Assert.Equal(61L, sample.Sql("SELECT SpeedLimit FROM LRSE_SpeedLimit WHERE EventId = 'SL-2'"));
      Assert.Equal(60, SpeedLimit(sample, "edit1", "SL-2"));
      Assert.True(Reconcile(sample, "edit1", ",\"checkOnly\":true").GetProperty("needsReconcile").GetBoolean());
    }

    [Theory]
    [InlineData("DEFAULT", "esriSuccess", "R1|edit1|LRSE_SpeedLimit")]
    [InlineData("parent", "esriWrongReconcileVersion", null)]
    public void ReconcileAcquiresLocksOnlyAgainstTheLockRootAndReleasesOnlyWithPost(string target, string acquireStatus, string locks)
    {
      using var sample = new SampleService();
      Create(sample, "parent");
      // edit1 is created under the target. Locks are only acquired when the reconcile target is
      // DEFAULT. Against parent the answer is esriWrongReconcileVersion and no row is written.
      Create(sample, "edit1", target);
      var result = Reconcile(sample, "edit1", ",\"locks\":{\"acquireLocks\":[{\"routeId\":\"R1\",\"layerId\":3}],\"releaseLocks\":[{\"routeId\":\"R2\",\"layerId\":3}]}", target)
        .GetProperty("lockResults");
      Assert.Equal(acquireStatus, result.GetProperty("acquireStatus").GetString());
      // withPost is not set, so the release of R2 answers esriPostRequired in both cases.
      Assert.Equal("esriPostRequired", result.GetProperty("releaseStatus").GetString());
      // With no rows, the scalar is DBNull, and `as string` turns it into the expected null.
      Assert.Equal(locks, sample.Sql("SELECT group_concat(RouteId || '|' || LockVersion || '|' || EventFeatureClass) FROM Lrs_Locks") as string);
    }

    [Fact]
    public void AMissingVersionAnswersVersionNotFound()
    {
      using var sample = new SampleService();
      // An unknown editVersion answers InvalidParameter naming editVersion, with VersionNotFound
      // as the first detail.
      var error = Reconcile(sample, "nope").GetProperty("error");
      Assert.Equal(400, error.GetProperty("code").GetInt32());
      Assert.Equal(string.Format(Resources.InvalidParameter, "editVersion"), error.GetProperty("message").GetString());
      Assert.Equal(Resources.VersionNotFound, error.GetProperty("details")[0].GetString());
    }
  }
}
