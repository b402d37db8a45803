/*
 * Tests for the edit handler against a fresh sample database: each test inserts edit locks
 * straight into Lrs_Locks, posts an edits body built by Edits, and reads the event tables back
 * with SQL. The Crashes and SpeedLimits queries flatten a whole table into one string, so one
 * assertion checks every row, and Row narrows either query to a single event id. Tests that expect
 * a refusal capture the table text before posting and compare it afterwards, which shows nothing
 * was written. Locks have to be in place before posting, because edits on routes the caller has
 * not locked are refused.
 */
using System.IO;
using System.Text.Json;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Handlers;
using ESRI.Solutions.LRSServer.Properties;
using Microsoft.Data.Sqlite;
using Xunit;
using CoreResources = ESRI.Solutions.AdvancedLRS.Core.Properties.Resources;

namespace LrsServer.Tests
{
  public class EditTests
  {
    // Dates as the service takes them: epoch milliseconds.
    const long Y2000 = 946684800000, Y2012 = 1325376000000, Y2015 = 1420070400000, Y2020 = 1577836800000, Y2024 = 1704067200000;

    // Without a user from the server environment, LockUtil.GetLockUsername falls back to this name.
    static void Lock(SampleService sample, string version, params string[] routeIds)
    {
      // Each route gets a lock row on network 1 for the given version, so the handler finds the
      // route locked by the caller in that version.
      foreach (string routeId in routeIds)
        sample.Sql("INSERT INTO Lrs_Locks (NetworkId, RouteId, LockUser, LockVersion, LockDateTime) VALUES (1, '" + routeId +
                   "', ':AnonymousWebUser', '" + version + "', '2024-01-01 00:00:00')");
    }

    /// <summary>
    /// The more argument is appended after the array unchanged, so it has to start with a comma:
    /// for example ",\"gdbVersion\":\"v1\"" gives {"edits":[...],"gdbVersion":"v1"}.
    /// </summary>
    static string Edits(string layerEdits, string more = "") { return "{\"edits\":[" + layerEdits + "]" + more + "}"; }

    /// <summary>The rows as "EventId|measure(s)|from date|to date|locating error|shape", ordered by event id and from date.</summary>
    const string Crashes = "SELECT group_concat(r, ';') FROM (SELECT EventId||'|'||Measure||'|'||ifnull(substr(FromDate,1,10),'')||'|'||" +
      "ifnull(substr(ToDate,1,10),'')||'|'||ifnull(LocError,'')||'|'||ifnull(json_remove(Shape,'$.spatialReference'),'') AS r " +
      "FROM LRSE_Crash ORDER BY EventId, FromDate)";
    /// <summary>
    /// This query has the same layout as Crashes, but the measure field is "FromMeasure-ToMeasure"
    /// and the attribute is SpeedLimit. Dates are cut to their first ten characters and
    /// spatialReference is dropped, so shapes compare as bare coordinates.
    /// </summary>
    const string SpeedLimits = "SELECT group_concat(r, ';') FROM (SELECT EventId||'|'||FromMeasure||'-'||ToMeasure||'|'||" +
      "ifnull(substr(FromDate,1,10),'')||'|'||ifnull(substr(ToDate,1,10),'')||'|'||ifnull(SpeedLimit,'')||'|'||" +
      "ifnull(json_remove(Shape,'$.spatialReference'),'') AS r FROM LRSE_SpeedLimit ORDER BY EventId, FromDate)";

    static string Row(SampleService sample, string query, string eventId)
    {
      // A WHERE clause is put in by replacing the FROM clause; only the Replace that matches the
      // query changes anything. With no matching row, group_concat gives NULL, so Row returns
      // null.
      return sample.Sql(query.Replace("FROM LRSE_Crash", "FROM LRSE_Crash WHERE EventId = '" + eventId + "'")
                                     .Replace("FROM LRSE_SpeedLimit", "FROM LRSE_SpeedLimit WHERE EventId = '" + eventId + "'")) as string;
    }

    [Fact]
    public void ApplyEditsAddsUpdatesAndDeletesEventsWithShapesFromTheRoutes()
    {
      using var sample = new SampleService();
      Lock(sample, "DEFAULT", "R1", "R2", "R3");
      // One request edits three layers: layer 2 adds a crash, layer 3 adds, updates and deletes
      // speed limits, and layer 4 adds a station. Every route touched is locked first.
      var result = sample.Post<ApplyEditsHandler>(Edits(
        "{\"id\":2,\"adds\":[{\"attributes\":{\"EventId\":\"CR-9\",\"RouteId\":\"R1\",\"Measure\":700,\"FromDate\":" + Y2000 + "}}]}," +
        "{\"id\":3,\"adds\":[{\"attributes\":{\"EventId\":\"SL-9\",\"RouteId\":\"R2\",\"FromMeasure\":100,\"ToMeasure\":900,\"FromDate\":" + Y2000 + ",\"SpeedLimit\":30}}]," +
        "\"updates\":[{\"eventId\":\"SL-2\",\"attributes\":{\"ToMeasure\":1500}}],\"deletes\":[{\"where\":\"EventId = 'SL-6'\"}]}," +
        "{\"id\":4,\"adds\":[{\"attributes\":{\"EventId\":\"ST-9\",\"RouteId\":\"R2\",\"Measure\":250,\"FromDate\":" + Y2000 + ",\"AheadStation\":\"5+00\"}}]}"));

      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
      // A point from a route keeps no M in the crash feature class, which has none.
      Assert.Equal("CR-9|700.0|2000-01-01||NO ERROR|{\"x\":700,\"y\":0}", Row(sample, Crashes, "CR-9"));
      Assert.Equal(3L, sample.Sql("SELECT Severity FROM LRSE_Crash WHERE EventId = 'CR-9'")); // the default subtype
      // SL-9 runs from M 100 to 900 on R2 and takes R2's vertices between those measures: it
      // starts at (1000,-400) with M 100 and bends at (1000,0) with M 500.
      Assert.Equal("SL-9|100.0-900.0|2000-01-01||30|{\"hasM\":true,\"paths\":[[[1000,-400,100],[1000,0,500],[1400,0,900]]]}",
        Row(sample, SpeedLimits, "SL-9"));
      // The update only set ToMeasure, yet the shape is rebuilt to end at M 1500.
      Assert.Equal("SL-2|1000.0-1500.0|2000-01-01||65|{\"hasM\":true,\"paths\":[[[1000,0,1000],[1500,0,1500]]]}", Row(sample, SpeedLimits, "SL-2"));
      // The delete by where clause leaves no SL-6 row at all.
      Assert.Null(Row(sample, SpeedLimits, "SL-6"));
      // The station at M 250 on R2 gets its point from the route, at (1000,-250).
      Assert.Equal("{\"x\":1000,\"y\":-250}", sample.Sql("SELECT json_remove(Shape,'$.spatialReference') FROM LRSE_Station WHERE EventId = 'ST-9'"));
    }

    [Fact]
    public void EditsInAVersionStayInThatVersion()
    {
      // The version v1 is created on the sample database file, and the lock is taken in v1 because
      // the edits name gdbVersion v1.
      using var sample = new SampleService();
      ((IVersion)new SqliteWorkspaceFactoryClass().OpenFromFile(sample.DatabasePath, 0)).CreateVersion("v1");
      Lock(sample, "v1", "R1");
      string before = (string)sample.Sql(Crashes);

      var result = sample.Post<ApplyEditsHandler>(Edits(
        "{\"id\":2,\"adds\":[{\"attributes\":{\"EventId\":\"CR-9\",\"RouteId\":\"R1\",\"Measure\":700,\"FromDate\":" + Y2000 + "}}]," +
        "\"deletes\":[{\"eventId\":\"CR-1\"}]}", ",\"gdbVersion\":\"v1\""));

      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
      // The default tables show neither the add nor the delete.
      Assert.Equal(before, sample.Sql(Crashes));
      // The version's rows live in their own SQLite file next to the database. Pooling is off so
      // the file is let go when the connection is disposed.
      using var version = new SqliteConnection("Data Source=" + Path.Combine(Path.GetDirectoryName(sample.DatabasePath), "sample.version.v1.sqlite") + ";Pooling=False");
      version.Open();
      using var command = version.CreateCommand();
      command.CommandText = Crashes.Replace("FROM LRSE_Crash", "FROM LRSE_Crash WHERE EventId IN ('CR-1', 'CR-9')");
      // Of CR-1 and CR-9, only CR-9 comes back, so the delete also took effect in the version.
      Assert.Equal("CR-9|700.0|2000-01-01||NO ERROR|{\"x\":700,\"y\":0}", command.ExecuteScalar());
    }

    [Theory]
    [InlineData("{\"EventId\":\"CR-9\",\"Measure\":700}", nameof(Resources.RecordMissingRequiredAttribute), "RouteId")]
    [InlineData("{\"EventId\":\"CR-9\",\"RouteId\":\"R1\",\"Measure\":\"700 m\"}", nameof(Resources.RecordAttributeHasWrongDataType), "Measure")]
    [InlineData("{\"EventId\":\"CR-9\",\"RouteId\":\"R1\",\"Measure\":700,\"FromDate\":" + "1577836800000" + ",\"ToDate\":946684800000}",
      nameof(Resources.FromDateEarlierThanToDate), null)]
    public void AnInvalidRecordAnswersItsErrorAndEditsNothing(string attributes, string resource, string field)
    {
      using var sample = new SampleService();
      Lock(sample, "DEFAULT", "R1");
      string before = (string)sample.Sql(Crashes);

      // Each case adds one invalid record: RouteId missing, a text Measure, or a FromDate after
      // the ToDate.
      var error = sample.Post<ApplyEditsHandler>(Edits("{\"id\":2,\"adds\":[{\"attributes\":" + attributes + "}]}")).GetProperty("error");

      Assert.Equal(400, error.GetProperty("code").GetInt32());
      // The expected message is the named resource formatted with the field; the date case formats
      // with null.
      Assert.Equal(string.Format(Resources.ResourceManager.GetString(resource), field), error.GetProperty("message").GetString());
      Assert.Equal(before, sample.Sql(Crashes));
    }

    [Fact]
    public void AnUpdateWithoutWhereClauseOrEventIdIsAnInvalidItem()
    {
      using var sample = new SampleService();
      // No locks are taken here; the error comes from the item itself.
      var error = sample.Post<ApplyEditsHandler>(Edits("{\"id\":3,\"updates\":[{\"attributes\":{\"SpeedLimit\":60}}]}")).GetProperty("error");

      Assert.Equal(string.Format(Resources.InvalidParameter, "edits"), error.GetProperty("message").GetString());
      // The item is counted from 1 in the details.
      Assert.Equal(string.Format(Resources.InvalidItemWithDetails, 1, Resources.ApplyEditsParams_MissingWhereClauseOrEventId),
        error.GetProperty("details")[0].GetString());
    }

    [Fact]
    public void AnEventGetsTheLocatingErrorWhereItsRouteDoesNotExistAtItsDates()
    {
      using var sample = new SampleService();
      // R9 is locked as well so the lock check passes. Its events are still written, with the
      // locating error in place of a shape.
      Lock(sample, "DEFAULT", "R4", "R9");
      var result = sample.Post<ApplyEditsHandler>(Edits("{\"id\":2,\"adds\":[" +
        "{\"attributes\":{\"EventId\":\"CR-7\",\"RouteId\":\"R4\",\"Measure\":700,\"FromDate\":" + Y2000 + "}}," +
        "{\"attributes\":{\"EventId\":\"CR-8\",\"RouteId\":\"R4\",\"Measure\":700,\"FromDate\":" + Y2012 + "}}," +
        "{\"attributes\":{\"EventId\":\"CR-9\",\"RouteId\":\"R9\",\"Measure\":700,\"FromDate\":" + Y2000 + "}}]}"));

      // The request succeeds even though some events could not be located.
      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
      string notThere = CoreResources.RouteDoesNotExistAtTime;
      // R4 is retired in 2010: the event from 2000 is split there, and only its first slice is located.
      Assert.Equal("CR-7|700.0|2000-01-01|2010-01-01|NO ERROR|{\"x\":700,\"y\":500};CR-7|700.0|2010-01-01||" + notThere + "|",
        Row(sample, Crashes, "CR-7"));
      // CR-8 starts after R4's retirement in 2010, so it gets the error over its whole span.
      Assert.Equal("CR-8|700.0|2012-01-01||" + notThere + "|", Row(sample, Crashes, "CR-8"));
      Assert.Equal("CR-9|700.0|2000-01-01||" + notThere + "|", Row(sample, Crashes, "CR-9"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("INSERT INTO Lrs_Locks (NetworkId, RouteId, LockUser, LockVersion) VALUES (1, 'R1', 'someone', 'DEFAULT')")]
    [InlineData("INSERT INTO Lrs_Locks (NetworkId, RouteId, LockUser, LockVersion) VALUES (1, 'R1', ':AnonymousWebUser', 'v1')")]
    public void EditsAreRefusedOnRoutesThatTheUserHasNotLocked(string otherLock)
    {
      using var sample = new SampleService();
      // There are three cases: no lock, a lock held by another user, or the caller's own lock in
      // version v1. Each must be refused.
      if (otherLock != null) sample.Sql(otherLock);
      string before = (string)sample.Sql(SpeedLimits);

      var result = sample.Post<ApplyEditsHandler>(Edits("{\"id\":3,\"deletes\":[{\"eventId\":\"SL-2\"}]}"));

      Assert.Equal(Resources.EditLocksNotAcquired, result.GetProperty("error").GetProperty("message").GetString());
      // SL-2 lies on R1, so R1 in layer 3 is the one missing lock reported.
      var missing = Assert.Single(result.GetProperty("missingLocks").EnumerateArray());
      Assert.Equal("R1", missing.GetProperty("routeId").GetString());
      Assert.Equal(3, missing.GetProperty("layerId").GetInt32());
      Assert.Equal(before, sample.Sql(SpeedLimits));
    }

    [Fact]
    public void RetiringByEventIdKeepsTheEventsHistory()
    {
      using var sample = new SampleService();
      Lock(sample, "DEFAULT", "R1");
      // Adding under the existing id SL-2 with a later FromDate retires the old row at that date
      // instead of adding a second SL-2 for the same time.
      var result = sample.Post<ApplyEditsHandler>(Edits("{\"id\":3,\"retireByEventId\":true,\"adds\":[{\"attributes\":" +
        "{\"EventId\":\"SL-2\",\"RouteId\":\"R1\",\"FromMeasure\":1000,\"ToMeasure\":2000,\"FromDate\":" + Y2020 + ",\"SpeedLimit\":75}}]}"));

      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
      const string shape = "{\"hasM\":true,\"paths\":[[[1000,0,1000],[2000,0,2000]]]}";
      Assert.Equal("SL-2|1000.0-2000.0|2000-01-01|2020-01-01|65|" + shape + ";SL-2|1000.0-2000.0|2020-01-01||75|" + shape,
        Row(sample, SpeedLimits, "SL-2"));
    }

    [Fact]
    public void UpdatesFindTheirRowsByEventIdAndFromDateOrByWhereClause()
    {
      using var sample = new SampleService();
      Lock(sample, "DEFAULT", "R1", "R3");
      // The first update picks SL-1 by id and a date inside its span: the row is split at 2015,
      // and only the later part gets 60. The second update's where clause matches every row with
      // speed 70, here SL-3 and SL-6.
      var result = sample.Post<ApplyEditsHandler>(Edits("{\"id\":3,\"updates\":[" +
        "{\"eventId\":\"SL-1\",\"fromDate\":" + Y2015 + ",\"attributes\":{\"SpeedLimit\":60}}," +
        "{\"where\":\"SpeedLimit = 70\",\"attributes\":{\"ToDate\":" + Y2020 + "}}]}"));

      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
      Assert.Equal("SL-1|0.0-800.0|2000-01-01|2015-01-01|45|{\"hasM\":true,\"paths\":[[[0,0,0],[800,0,800]]]};" +
        "SL-1|0.0-800.0|2015-01-01||60|{\"hasM\":true,\"paths\":[[[0,0,0],[800,0,800]]]}", Row(sample, SpeedLimits, "SL-1"));
      Assert.Equal("SL-6|3000.0-4000.0|2000-01-01|2020-01-01|70|{\"hasM\":true,\"paths\":[[[3000,0,3000],[4000,0,4000]]]}",
        Row(sample, SpeedLimits, "SL-6"));
      // Dates are stored as text in the form yyyy-mm-dd hh:mm:ss.
      Assert.Equal("2020-01-01 00:00:00", sample.Sql("SELECT ToDate FROM LRSE_SpeedLimit WHERE EventId = 'SL-3'"));
    }

    [Theory]
    [InlineData("\"retireMeasureOverlap\":true", 80,
      "SL-2|1000.0-2000.0|2000-01-01|2020-01-01|65|{\"hasM\":true,\"paths\":[[[1000,0,1000],[2000,0,2000]]]};" +
      "SL-2|1000.0-1500.0|2020-01-01||65|{\"hasM\":true,\"paths\":[[[1000,0,1000],[1500,0,1500]]]};" +
      "SL-3|1800.0-3000.0|2000-01-01|2020-01-01|70|{\"hasM\":true,\"paths\":[[[1800,0,1800],[2000,0,2000],[3000,0,3000]]]};" +
      "SL-3|2500.0-3000.0|2020-01-01||70|{\"hasM\":true,\"paths\":[[[2500,0,2500],[3000,0,3000]]]};" +
      "SL-9|1500.0-2500.0|2020-01-01||80|{\"hasM\":true,\"paths\":[[[1500,0,1500],[2000,0,2000],[2500,0,2500]]]}")]
    [InlineData("\"allowMerge\":true", 65,
      "SL-2|1000.0-2000.0|2000-01-01|2020-01-01|65|{\"hasM\":true,\"paths\":[[[1000,0,1000],[2000,0,2000]]]};" +
      "SL-2|1000.0-2500.0|2020-01-01||65|{\"hasM\":true,\"paths\":[[[1000,0,1000],[2000,0,2000],[2500,0,2500]]]};" +
      "SL-3|1800.0-3000.0|2000-01-01||70|{\"hasM\":true,\"paths\":[[[1800,0,1800],[2000,0,2000],[3000,0,3000]]]}")]
    public void AnAddedLinearEventRetiresOrMergesTheEventsItOverlaps(string option, int speedLimit, string expected)
    {
      // SL-9 from 1500 to 2500, dated 2020, overlaps SL-2 (1000-2000) and SL-3 (1800-3000). With
      // retireMeasureOverlap, both are retired at 2020 and keep only their parts outside
      // 1500-2500. With allowMerge and SL-2's speed of 65, SL-2 is extended to 2500 from 2020 and
      // no SL-9 row is added.
      using var sample = new SampleService();
      Lock(sample, "DEFAULT", "R1");
      var result = sample.Post<ApplyEditsHandler>(Edits("{\"id\":3," + option + ",\"adds\":[{\"attributes\":{\"EventId\":\"SL-9\"," +
        "\"RouteId\":\"R1\",\"FromMeasure\":1500,\"ToMeasure\":2500,\"FromDate\":" + Y2020 + ",\"SpeedLimit\":" + speedLimit + "}}]}"));

      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
      Assert.Equal(expected, sample.Sql(SpeedLimits.Replace("FROM LRSE_SpeedLimit", "FROM LRSE_SpeedLimit WHERE EventId IN ('SL-2', 'SL-3', 'SL-9')")));
    }

    [Fact]
    public void RedlineEventsTakeTheirShapeFromTheRedline()
    {
      using var sample = new SampleService();
      Lock(sample, "DEFAULT", "R3");
      // The placeholders are filled with Replace rather than string.Format, because the JSON
      // braces would break Format.
      string redlineEvent = "{\"isRedline\":true,\"attributes\":{\"EventId\":\"{0}\",\"RouteId\":\"R3\",{1},\"FromDate\":" + Y2024 + "}}";
      var result = sample.Post<ApplyEditsHandler>(Edits(
        "{\"id\":2,\"adds\":[" + redlineEvent.Replace("{0}", "CR-9").Replace("{1}", "\"Measure\":4500") + "," +
        redlineEvent.Replace("{0}", "CR-10").Replace("{1}", "\"Measure\":3999.9995") + "]}," +   // within the M tolerance of the redline's start
        "{\"id\":3,\"adds\":[" + redlineEvent.Replace("{0}", "SL-9").Replace("{1}", "\"FromMeasure\":4200,\"ToMeasure\":4800") + "," +
        redlineEvent.Replace("{0}", "SL-10").Replace("{1}", "\"FromMeasure\":3999.9995,\"ToMeasure\":4100") + "]}"));

      Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
      Assert.Equal("CR-9|4500.0|2024-01-01||NO ERROR|{\"x\":4500,\"y\":0}", Row(sample, Crashes, "CR-9"));
      // A redline shape carries no M, and SpeedLimit stays empty because it was not given.
      Assert.Equal("SL-9|4200.0-4800.0|2024-01-01|||{\"paths\":[[[4200,0],[4800,0]]]}", Row(sample, SpeedLimits, "SL-9"));
      // CR-10 keeps its measure of 3999.9995, but its point snaps to the redline's start at
      // (4000,0).
      Assert.Equal("CR-10|3999.9995|2024-01-01||NO ERROR|{\"x\":4000,\"y\":0}", Row(sample, Crashes, "CR-10"));
      Assert.Equal("SL-10|3999.9995-4100.0|2024-01-01|||{\"paths\":[[[4000,0],[4100,0]]]}", Row(sample, SpeedLimits, "SL-10"));
    }
  }
}
