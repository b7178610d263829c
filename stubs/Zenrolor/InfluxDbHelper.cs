// Stand-in for the host framework's InfluxDB helper: a small replacement that hands on to an InfluxDB 1.x server over HTTP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace Zenrolor.Basic
{
    public class InfluxDbHelper
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static InfluxDbHelper Instance { get; } = new InfluxDbHelper();

        /// <summary>
        /// The server's URL.
        /// </summary>
        public string Url { get; set; } = "http://localhost:8086";

        public string BackViewDbName { get; set; } = "backview";

        public string BackViewRetentionPolicyName { get; set; } = "autogen";

        public string BackViewTableName { get; set; } = "playback";

        /// <summary>
        /// Whether the server answers /ping.
        /// </summary>
        public bool IsStartDbServer
        {
            get
            {
                try
                {
                    return http.GetAsync(Url + "/ping").Result.IsSuccessStatusCode;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Starts influxd with its HTTP on the URL's host and port and its log in a file, and waits up to 10 s for /ping.
        /// </summary>
        public void StartDbServer()
        {
            Uri uri = new Uri(Url);
            string log = Path.Combine(Path.GetTempPath(), "influxd.log");
            ProcessStartInfo info = new ProcessStartInfo("/bin/sh", new[] { "-c", "exec influxd >>\"$0\" 2>&1 </dev/null", log });
            info.Environment["INFLUXDB_HTTP_BIND_ADDRESS"] = $"{uri.Host}:{uri.Port}";
            info.Environment["INFLUXDB_BIND_ADDRESS"] = "localhost:8088";
            Process.Start(info).Dispose();
            for (int i = 0; i < 100 && !IsStartDbServer; i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The named columns (all where columns is null) of at most count rows with time strictly after lastDate, oldest first.
        /// </summary>
        public List<Dictionary<string, object>> GetData(string db, string retentionPolicy, string table, List<string> columns, DateTime lastDate, int count)
        {
            string fields = columns == null ? "*" : string.Join(",", columns.Select(c => $"\"{c}\""));
            string query = $"SELECT {fields} FROM \"{db}\".\"{retentionPolicy}\".\"{table}\" WHERE time > $after LIMIT {count}";
            string parameters = JsonSerializer.Serialize(new { after = lastDate.ToUniversalTime().ToString("o") });
            string json = http.GetStringAsync($"{Url}/query?q={Uri.EscapeDataString(query)}&params={Uri.EscapeDataString(parameters)}").Result;
            JsonElement result = JsonDocument.Parse(json).RootElement.GetProperty("results")[0];
            if (result.TryGetProperty("error", out JsonElement error))
            {
                throw new InvalidOperationException(error.GetString());
            }
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            if (result.TryGetProperty("series", out JsonElement series))
            {
                string[] names = series[0].GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToArray();
                foreach (JsonElement values in series[0].GetProperty("values").EnumerateArray())
                {
                    rows.Add(names.Zip(values.EnumerateArray(), (name, value) => (name, value)).ToDictionary(p => p.name, p => ToValue(p.value)));
                }
            }
            return rows;
        }

        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Number: return value.GetDouble();
                case JsonValueKind.String: return value.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
