// Does the host's part for one replay equipment: configures it, registers it, raises the configuration
// change, opens it, writes the playback settings and reads up to 20 times, printing what each Read gives.
// Forms: text BLOCK LEN [START] | mssql CONNECTION START END SPEED | influxdb START END SPEED POINT...
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zenrolor.Basic;
using Zenrolor.Equips;
using Zenrolor.Equips.BaseInfo;

string form = args[0];
BaseEquip equip = form == "text" ? new Zenrolor.Equip.Display.Text.Default.Equip()
    : form == "mssql" ? new Zenrolor.Equip.Display.MSSQL.Database.Equip()
    : new Zenrolor.Equip.Display.InfluxDb.InfluxDb.Equip();
equip.Main.ReadHz = 1000;
equip.Main.ConnType = form == "mssql" ? new Zenrolor.Equips.Connection.Database.ConnType { ConnectionString = args[1] }
    : form == "influxdb" ? new Zenrolor.Equips.Connection.InfluxDb.ConnType { EndPointUrl = InfluxDbHelper.Instance.Url }
    : null;
Group group = new Group();
foreach (string point in form == "influxdb" ? args.Skip(4) : new string[0])
{
    group.Data[point] = new Data { Name = point };
}
equip.Group["points"] = group;
Factory.Instance.AllEquips[form] = equip;
Factory.Instance.ConfigChanged();

List<string> shown = new List<string>();
equip.OnValueRefreshed += (sender, data) => shown.Add($"{data.KeyName}={data.Value}");
equip.Open();
if (form != "text")
{
    equip.Write(0, 0, args.Skip(form == "mssql" ? 2 : 1).Take(3).Select(a => a == "" ? null : (object)a).ToArray());
}
string block = form == "text" ? args[1] : "";
int len = form == "text" ? int.Parse(args[2]) : 0;
int start = form == "text" && args.Length > 3 ? int.Parse(args[3]) : 0;
for (int i = 0; i < 20; i++)
{
    if (!equip.Read(block, start, len, out object[] buff))
    {
        Console.WriteLine("Read false");
        break;
    }
    shown.AddRange((buff ?? new object[0]).Select(v => v is DataRow row ? $"{row["ssKey"]}={row["ssValue"]}" : $"{v}"));
    Console.WriteLine($"{string.Join(" ", shown)}  ReadHz={equip.Main.ReadHz}");
    shown.Clear();
}
