/*
 * Replays recorded rows from a SQL Server database as device readings. Write sets a time window
 * and a play speed and resets the query count; the next Read loads the variable-to-position map
 * from PptVariable if it is still empty, queries PptRunningData and rewinds. Each Read then
 * returns the next row that DisplayInfo picks: its Data column is split on ':' and mapped through
 * KeyIndex into ssKey/ssValue rows. PlaySpeed rescales Main.ReadHz from the rate saved when the
 * configuration changed, and DisplayInfo restores that rate once the rows run out. After that,
 * Read returns false until Write triggers a new query.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Zenrolor.Equips.Connection.Database;
using System.Data;
using Zenrolor.Codd.Session;

namespace Zenrolor.Equip.Display.MSSQL.Database
{/// <summary>
/// 设备实现
/// </summary>
    public class Equip : Zenrolor.Equips.BaseEquip
    {
        /// <summary>
        /// 数据库
        /// </summary>
        private DbHelper dbHelper = null;
        /// <summary>
        /// 显示数据
        /// </summary>
        private DataTable dtShowDisplay = new DataTable();
        /// <summary>
        /// 行索引
        /// </summary>
        private int RowIndex = 0;
        /// <summary>
        /// 键值索引
        /// </summary>
        private Dictionary<string, int> KeyIndex = new Dictionary<string, int>();
        /// <summary>
        /// 最后表时间
        /// </summary>
        private DateTime date_lasttable = DateTime.MinValue;
        /// <summary>
        /// 数据库查询参数
        /// </summary>
        private SelectParameters selectParameters = null;
        /// <summary>
        /// 设备实现
        /// </summary>
        public Equip()
        {
            // Read and Write use selectParameters, which only this handler creates, so the
            // configuration-changed event must have fired before either is called.
            Zenrolor.Equips.Factory.Instance.OnConfigChanged += new EventHandler(Instance_OnConfigChanged);//通道刷新事件
        }
        /// <summary>
        /// 通道刷新
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private void Instance_OnConfigChanged(object sender, EventArgs e)
        {
            //刷新读取文本数据的参数
            selectParameters = new SelectParameters(this);//实例化数据库查询参数类
            // The configured rate is saved here because PlaySpeed later overwrites Main.ReadHz.
            // DisplayInfo restores this saved value when the rows run out.
            selectParameters.SetReadHz = this.Main.ReadHz;
            foreach (Zenrolor.Equips.BaseInfo.Group group in this.Group.Values)
            {
                foreach (Zenrolor.Equips.BaseInfo.Data data in group.Data.Values)
                {
                    // Each channel's key is set to its name, matching the VariableName keys that
                    // DisplayInfo emits as ssKey.
                    data.KeyName = data.Name;//将通道数据的键值设为通道名称
                }
            }
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        /// <returns>r:返回值；True：成功；False：失败</returns>
        public override bool Open()
        {
            lock (this)
            {
                // The helper is built on the first call and reused, so later calls go straight to
                // returning true.
                if (dbHelper == null)
                {
                    // If the configured connection type is not a ConnType, the as-cast yields null
                    // and reading ConnectionString throws NullReferenceException.
                    string connString = (this.Main.ConnType as ConnType).ConnectionString;
                    DbSession conn = new DbSession(SqlClientFactory.Instance, connString);
                    dbHelper = new DbHelper(conn);
                    // A separate DbConnection with the same string is stored on
                    // Main.ConnType.Connection; the queries in Read run through dbHelper instead.
                    System.Data.Common.DbConnection cn = conn.ProviderFactory.CreateConnection();
                    cn.ConnectionString = connString;
                    this.Main.ConnType.Connection = cn;
                }
                return true;
            }
        }
        /// <summary>
        /// 设备采集持续监听
        /// </summary>
        /// <returns>采集实时数据</returns>
        private object[] DisplayInfo()
        {
            // Every row has been consumed, so the saved configured rate replaces any rate set by
            // PlaySpeed, and null makes Read return false.
            if (RowIndex >= dtShowDisplay.Rows.Count)
            {
                this.Main.ReadHz = selectParameters.SetReadHz;//找到原设置速率
                return null;
            }
            String[] tmpdata = new string[0];//临时数据组

            // The row is picked by RowIndex, not i, but both advance together, so each pass
            // consumes one row, skipped ones included.
            for (int i = RowIndex; i < dtShowDisplay.Rows.Count; i++)
            {
                DataRow row = dtShowDisplay.Rows[RowIndex];
                RowIndex++;

                string tokenChar = ":";
                DateTime recordTime = (DateTime)row["RecordTime"];
                // Rows that come no more than SetReadHz milliseconds after the last shown row are
                // skipped, which thins the records to the configured rate. With SetReadHz 1000 and
                // the last shown row at 10:00:00.000, a row at 10:00:00.500 is skipped and one at
                // 10:00:01.200 is shown. After a new query date_lasttable is MinValue, so the
                // first row passes.
                if ((recordTime - date_lasttable).TotalMilliseconds > selectParameters.SetReadHz)
                {
                    date_lasttable = recordTime;
                    // Positions in the Data column are the Seq numbers from PptVariable; for
                    // example, "3.1:7:0" gives Seq 0 the value "3.1" and Seq 2 the value "0".
                    tmpdata = row["Data"].ToString().Split(tokenChar.ToCharArray());
                    break;
                }
            }
            // No remaining row lies more than SetReadHz after the last shown one: the rows are used
            // up, and the exhausted case above ends the replay.
            if (tmpdata.Length == 0)
            {
                return DisplayInfo();
            }
            // One row is built for each KeyIndex entry, pairing a variable name with the value at
            // its Seq position.
            DataTable dt = new DataTable();
            DataColumn column = new DataColumn();
            column.ColumnName = "ssKey";
            column.DataType = typeof(string);
            dt.Columns.Add(column);
            column = new DataColumn();
            column.ColumnName = "ssValue";
            column.DataType = typeof(string);
            dt.Columns.Add(column);
            foreach (KeyValuePair<string, int> item in KeyIndex)
            {
                DataRow row = dt.NewRow();
                row["ssKey"] = item.Key;
                // A Seq beyond the split length makes this index go out of range.
                row["ssValue"] = tmpdata[item.Value];
                dt.Rows.Add(row);
            }

            // The result holds the DataRow objects themselves, and callers read ssKey and ssValue
            // from each one.
            object[] result = new object[dt.Rows.Count];//采集结果数组
            for (int j = 0; j < dt.Rows.Count; j++)
            {
                result[j] = dt.Rows[j];
            }
            return result;
        }
        /// <summary>
        /// 所有发送指令完成后的处理结果
        /// </summary>
        /// <param name="block">要读取的地址</param>
        /// <param name="start">起始位置</param>
        /// <param name="len">长度</param>
        /// <param name="buff">(返回如果有值在该处返回)</param>
        /// <returns>r:返回值；True：成功；False：失败</returns>
        public override bool Read(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {
                // The variable map is loaded only while it is empty; if PptVariable has no rows it
                // stays empty and is reloaded, with RowIndex rewound, on every Read.
                if (KeyIndex.Count == 0)//初始化需显示键值的索引表
                {
                    buff = new object[len];
                    if (!Open())
                    {
                        return false;
                    }
                    dbHelper.CommandType = System.Data.CommandType.Text;
                    dbHelper.ClearParameter();
                    dbHelper.CommandText = "SELECT * FROM PptVariable";
                    DataTable dt_variable = dbHelper.ToDataTable();
                    foreach (DataRow row in dt_variable.Rows)
                    {
                        string variableName = row["VariableName"].ToString();
                        // Convert.ToInt32 throws FormatException for a non-numeric Seq, and
                        // Dictionary.Add throws ArgumentException if a VariableName repeats.
                        int seq = Convert.ToInt32(row["Seq"].ToString());
                        KeyIndex.Add(variableName, seq);//需要显示的键值添加进表以便之后获取
                    }
                    RowIndex = 0;
                }
                // SearchCount is 0 only after the handler or Write has run. The increment below
                // makes later Reads reuse dtShowDisplay until Write resets it, so once the rows
                // run out Read keeps returning false.
                if (selectParameters.SearchCount == 0)//查询时间参数改变后进行数据库查询
                {
                    buff = new object[len];
                    if (!Open())
                    {
                        return false;
                    }
                    dbHelper.CommandType = System.Data.CommandType.Text;
                    dbHelper.ClearParameter();
                    string selectString = "";
                    selectParameters.SearchCount++;
                    // With both bounds set, the whole inclusive time range is loaded. Otherwise at
                    // most 1000 rows are loaded, starting from StartTime if only that is set; an
                    // EndTime without a StartTime is not used.
                    if (selectParameters.StartTime.HasValue && selectParameters.EndTime.HasValue)//按照时间块查询
                    {
                        selectString = "SELECT * FROM dbo.PptRunningData WHERE RecordTime>=@begintime AND RecordTime<=@endtime";
                        dbHelper.CommandText = selectString;
                        dbHelper.AddParameter("@begintime", selectParameters.StartTime);
                        dbHelper.AddParameter("@endtime", selectParameters.EndTime);
                    }
                    else//按照顺序查询
                    {
                        int takeCount = 1000;
                        selectString = "SELECT TOP " + takeCount.ToString() + " * FROM PptRunningData WHERE 1=1 ";
                        if (selectParameters.StartTime.HasValue)
                        {
                            selectString += " AND RecordTime>=@begintime";
                            dbHelper.AddParameter("@begintime", selectParameters.StartTime);
                        }
                        dbHelper.CommandText = selectString;
                    }
                    // Rewinding the row cursor and the last shown time lets the first row of the
                    // new result pass the throttle in DisplayInfo.
                    dtShowDisplay = dbHelper.ToDataTable();
                    RowIndex = 0;
                    date_lasttable = DateTime.MinValue;
                }
                // Each Read returns the values of at most one recorded row; a null from
                // DisplayInfo becomes false, with buff left null.
                buff = DisplayInfo();

                if (buff == null)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// 写入数据
        /// <para>数组意义：[0]=[开始时间],[1]=[结束时间]，[2]=[播放速度]</para>
        /// </summary>
        /// <param name="block">要写入的地址</param>
        /// <param name="start">起始位置</param>
        /// <param name="buff">写入的数据</param>
        /// <returns>r:返回值；True：成功；False：失败</returns>
        public override bool Write(int block, int start, object[] buff)
        {
            // With fewer than three elements the write is rejected and the parameters keep their
            // values. A null or DBNull clears a time bound, and a missing speed means 1.
            if (buff.Length < 3)
            {
                return false;
            }
            if (buff[0] == null || buff[0] == DBNull.Value)
            {
                selectParameters.StartTime = null;
            }
            else
            {
                // Convert.ToDateTime parses the element's string form using the current culture
                // and throws FormatException if that string is not a date.
                selectParameters.StartTime = Convert.ToDateTime(buff[0].ToString());
            }
            if (buff[1] == null || buff[1] == DBNull.Value)
            {
                selectParameters.EndTime = null;
            }
            else
            {
                selectParameters.EndTime = Convert.ToDateTime(buff[1].ToString());
            }
            if (buff[2] == null || buff[2] == DBNull.Value)
            {
                // Assigning PlaySpeed rescales Main.ReadHz immediately, not at the next Read.
                selectParameters.PlaySpeed = 1;
            }
            else
            {
                selectParameters.PlaySpeed = Convert.ToDouble(buff[2].ToString());
            }
            // New time parameters make the next Read query the database again.
            selectParameters.SearchCount = 0;
            return true;
        }
        /// <summary>
        /// 关闭
        /// </summary>
        public override void Close()
        {
        }
        /// <summary>
        /// 数据库查询参数
        /// </summary>
        private class SelectParameters
        {
            private DateTime? _starttime;
            private DateTime? _endtime;

            private Equip equip = null;

            private double _playspeed = 1;

            public SelectParameters(Equip equip)
            {
                this.StartTime = null;
                this.EndTime = null;
                // equip is still null here, so this PlaySpeed assignment leaves Main.ReadHz
                // untouched; only later assignments rescale it.
                this.PlaySpeed = 1;
                this.SearchCount = 0;
                this.equip = equip;
            }
            /// <summary>
            /// 开始时间
            /// </summary>
            public DateTime? StartTime
            {
                get { return _starttime; }
                set { _starttime = value; }
            }
            /// <summary>
            /// 结束时间
            /// </summary>
            public DateTime? EndTime
            {
                get { return _endtime; }
                set { _endtime = value; }
            }
            /// <summary>
            /// 设置只读速率
            /// </summary>
            private int _readsethz;

            /// <summary>
            /// Holds the ReadHz captured by the handler; PlaySpeed divides it, and DisplayInfo both
            /// throttles by it and restores it.
            /// </summary>
            public int SetReadHz
            {
                get { return _readsethz; }
                set { _readsethz = value; }
            }
            /// <summary>
            /// 播放速度，为0则最快，非0则按速度改变速率
            /// </summary>
            public double PlaySpeed
            {
                get
                {
                    return _playspeed;
                }
                set
                {
                    if (equip != null)
                    {
                        // A speed of 0 sets the read interval to int.MaxValue. Any other speed
                        // divides the saved rate, truncated to int: SetReadHz 1000 gives 500 at
                        // speed 2 and 2000 at speed 0.5.
                        if (value == 0)
                        {
                            equip.Main.ReadHz = int.MaxValue;
                        }
                        else
                        {
                            equip.Main.ReadHz = (int)(SetReadHz / value);
                        }
                    }
                    _playspeed = value;
                }
            }
            /// <summary>
            /// 查询次数
            /// </summary>
            private int _searchcount;

            /// <summary>
            /// Zero means the next Read must query the database; Read only ever raises the count to
            /// 1.
            /// </summary>
            public int SearchCount
            {
                get { return _searchcount; }
                set { _searchcount = value; }
            }
        }
    }
}
