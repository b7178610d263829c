// SQL Server stand-in: serves the tables of a DataSet XML file (with inline schema) over TDS on 127.0.0.1.
// Usage: SqlServer PORT DATAFILE
using System;
using System.Data;
using System.Threading;
using SqlServer;

DataSet data = new DataSet();
data.ReadXml(args[1]);
TdsListener listener = new TdsListener(data, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{listener.Port}");
Thread.Sleep(Timeout.Infinite);
