/*
 * Tests that drive three replay equipment plug-ins the way the host does. Each test goes through
 * Configure, which fills Main and one point group named g, registers the equipment in the
 * process-wide Factory and raises ConfigChanged. The test then opens the equipment and checks what
 * Write and Read give. The text test reads a file written next to the test binaries. The SQL
 * Server test serves two in-memory tables through TdsListener on a free loopback port. The
 * InfluxDB test expects a server answering at the helper's URL once the equipment is open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SqlServer;
using Xunit;
using Zenrolor.Basic;
using Zenrolor.Equips;
using Zenrolor.Equips.BaseInfo;

// Factory is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReplayTests
{
    /// <summary>
    /// Configures and registers an equipment as the host does, then raises the configuration change.
    /// </summary>
    private static BaseEquip Configure(BaseEquip equip, string name, Zenrolor.Equips.Connection.ConnType connType, params string[] points)
    {
        // ReadHz is in milliseconds, and the group is always called g, so point keys come out as
        // name.g.point, for example influx.g.a.
        equip.Main.ReadHz = 1000;
        equip.Main.ConnType = connType;
        Group group = new Group();
        foreach (string point in points)
        {
            group.Data[point] = new Data { Name = point };
        }
        equip.Group["g"] = group;
        Factory.Instance.AllEquips[name] = equip;
        Factory.Instance.ConfigChanged();
        return equip;
    }

    [Fact]
    public void TextReplaysEachBlocksLinesInTurn()
    {
        // Each line is a leading number, @, a name and colon-separated values ending in /; A has
        // two lines and B has one.
        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "ReceiveText.txt", "1@A:1:2:3/\n1@B:7:8/\n2@A:4:5:6/\n");
        BaseEquip equip = Configure(new Zenrolor.Equip.Display.Text.Default.Equip(), "text", null);
        Assert.True(equip.Open());

        Assert.True(equip.Read("A", 0, 2, out object[] buff));
        Assert.Equal(new object[] { 1d, 2d }, buff);
        Assert.True(equip.Read("B", 0, 2, out buff));
        Assert.Equal(new object[] { 7d, 8d }, buff);
        // A's second read takes A's next line, 4:5:6, from offset 1, which gives 5 and 6; the
        // third read wraps back to A's first line.
        Assert.True(equip.Read("A", 1, 2, out buff));
        Assert.Equal(new object[] { 5d, 6d }, buff);
        Assert.True(equip.Read("A", 0, 1, out buff));
        Assert.Equal(new object[] { 1d }, buff);

        // Write goes back to the first line: without it, this fourth read of A would take A's
        // second line and give 4, not 1.
        Assert.True(equip.Write(0, 0, null));
        Assert.True(equip.Read("A", 0, 1, out buff));
        Assert.Equal(new object[] { 1d }, buff);
        // A name that appears on no line makes Read return false.
        Assert.False(equip.Read("C", 0, 1, out buff));
    }

    /// <summary>
    /// Reads until Read returns false, but at most 20 times so that a replay that never ends cannot
    /// hang the test; each row is printed as ssKey=ssValue.
    /// </summary>
    private static List<string> ReadRows(BaseEquip equip)
    {
        List<string> rows = new List<string>();
        while (rows.Count < 20 && equip.Read("", 0, 0, out object[] buff))
        {
            rows.Add(string.Join(" ", buff.Cast<DataRow>().Select(row => $"{row["ssKey"]}={row["ssValue"]}")));
        }
        return rows;
    }

    [Fact]
    public void MssqlReplaysRowsMoreThanReadHzApart()
    {
        DataSet data = new DataSet();
        DataTable variables = data.Tables.Add("PptVariable");
        variables.Columns.Add("VariableName", typeof(string));
        variables.Columns.Add("Seq", typeof(int));
        variables.Rows.Add("x", 1);
        variables.Rows.Add("y", 0);
        DataTable running = data.Tables.Add("PptRunningData");
        running.Columns.Add("RecordTime", typeof(DateTime));
        running.Columns.Add("Data", typeof(string));
        DateTime t0 = new DateTime(2026, 1, 1, 10, 0, 0);
        foreach (int ms in new[] { 0, 500, 1200, 2000, 2600, 3000 })
        {
            // Data holds "ms:ms+1" and each variable's Seq indexes into it: for ms = 1200 the data
            // is 1200:1201, so x (Seq 1) gives 1201 and y (Seq 0) gives 1200.
            running.Rows.Add(t0.AddMilliseconds(ms), $"{ms}:{ms + 1}");
        }
        TdsListener server = new TdsListener(data, 0);
        server.Start();
        BaseEquip equip = Configure(new Zenrolor.Equip.Display.MSSQL.Database.Equip(), "mssql",
            new Zenrolor.Equips.Connection.Database.ConnType { ConnectionString = $"Server=127.0.0.1,{server.Port};User ID=sa;Password=x" });
        Assert.True(equip.Open());

        // A two-value array is refused, while three values with a null end are accepted below.
        Assert.False(equip.Write(0, 0, new object[] { t0, null }));
        // Speed 2 halves ReadHz from 1000 to 500, and the replay ends with it restored to 1000.
        Assert.True(equip.Write(0, 0, new object[] { t0, t0.AddSeconds(10), 2 }));
        Assert.Equal(500, equip.Main.ReadHz);
        // Only rows more than 1000 ms of record time after the last one shown appear: 0, then 1200
        // (500 is too close), then 2600 (2000 is only 800 after 1200), with 3000 too close.
        Assert.Equal(new[] { "x=1 y=0", "x=1201 y=1200", "x=2601 y=2600" }, ReadRows(equip));
        Assert.Equal(1000, equip.Main.ReadHz);

        // The range from 1 s to 2 s holds 1200 and 2000, and 2000 is only 800 ms after 1200.
        Assert.True(equip.Write(0, 0, new object[] { t0.AddSeconds(1), t0.AddSeconds(2), 1 }));
        Assert.Equal(new[] { "x=1201 y=1200" }, ReadRows(equip));
        // A null end runs to the last row: 1200 and 2600 appear, while 2000 and 3000 fall too
        // close.
        Assert.True(equip.Write(0, 0, new object[] { t0.AddSeconds(1), null, 1 }));
        Assert.Equal(new[] { "x=1201 y=1200", "x=2601 y=2600" }, ReadRows(equip));
    }

    [Fact]
    public async Task InfluxDbReplaysRowsIntoThePointsOfAllEquipment()
    {
        InfluxDbHelper helper = InfluxDbHelper.Instance;
        helper.BackViewDbName = "replaytests";
        helper.BackViewTableName = "replay";
        // Clearing the registry keeps equipment from earlier tests from being fed these rows.
        Factory.Instance.AllEquips.Clear();
        BaseEquip equip = Configure(new Zenrolor.Equip.Display.InfluxDb.InfluxDb.Equip(), "influx",
            new Zenrolor.Equips.Connection.InfluxDb.ConnType { EndPointUrl = helper.Url }, "a");
        // Rows from InfluxDB go to the points of every registered equipment, so this text
        // equipment's a and b receive values and raise OnValueRefreshed.
        BaseEquip other = Configure(new Zenrolor.Equip.Display.Text.Default.Equip(), "other", null, "a", "b");
        List<string> shown = new List<string>();
        other.OnValueRefreshed += (sender, point) => shown.Add($"{point.KeyName}={point.Value}");
        Assert.True(equip.Open());
        Assert.True(helper.IsStartDbServer);

        HttpClient http = new HttpClient();
        (await http.PostAsync(helper.Url + "/query", new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = "CREATE DATABASE replaytests" }))).EnsureSuccessStatusCode();
        // Point i is written i seconds after the start time used below, with a = i and b = 10 * i.
        string lines = string.Concat(Enumerable.Range(1, 6).Select(i => $"replay a={i},b={i * 10} {1767225600 + i}\n"));
        (await http.PostAsync(helper.Url + "/write?db=replaytests&precision=s", new StringContent(lines))).EnsureSuccessStatusCode();

        DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
        Assert.True(equip.Write(0, 0, new object[] { start, start.AddSeconds(5), 1 }));
        Assert.True(equip.Read("", 0, 0, out _));
        // At speed 1 each Read hands on one row: a=1 here, then a=2 on the next read.
        Assert.Equal(new[] { "other.g.a=1", "other.g.b=10" }, shown);
        Assert.Equal(1d, equip.Group["g"].Data["a"].Value);
        Assert.Equal("influx.g.a", equip.Group["g"].Data["a"].KeyName);
        Assert.True(equip.Read("", 0, 0, out _));
        Assert.Equal(2d, other.Group["g"].Data["a"].Value);

        Assert.True(equip.Write(0, 0, new object[] { start, start.AddSeconds(5), 2 }));
        // After the restart at speed 2, the two reads end on a=3 and a=6, and the replay is then
        // over.
        Assert.True(equip.Read("", 0, 0, out _));
        Assert.Equal(3d, other.Group["g"].Data["a"].Value);
        Assert.True(equip.Read("", 0, 0, out _));
        Assert.Equal(6d, other.Group["g"].Data["a"].Value);
        Assert.False(equip.Read("", 0, 0, out _));

        // A speed of 0 or a null start is accepted by Write, but every Read after it returns
        // false.
        Assert.True(equip.Write(0, 0, new object[] { start, null, 0 }));
        Assert.False(equip.Read("", 0, 0, out _));
        Assert.True(equip.Write(0, 0, new object[] { null, null, 1 }));
        Assert.False(equip.Read("", 0, 0, out _));
    }
}
