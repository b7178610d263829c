/*
 * Replays rows stored in an InfluxDb back-view table into the data values of every equipment known
 * to the Factory. Write takes a start time, an end time and a speed from a three-element buffer,
 * and rewinds the replay cursor `lastDate` to the start. On the first Write that finds a row, it
 * also captures up to five column names. Read is then called repeatedly: each call moves the
 * cursor forward and pushes the fields of the next row into data items whose names match.
 * `selectParameters` is rebuilt on every configuration change, and its speed setter rescales
 * `Main.ReadHz`.
 */
using System;

using Zenrolor.Equips;
using Zenrolor.Equips.Connection;
using System.Collections.Generic;

using Zenrolor.Basic;

namespace Zenrolor.Equip.Display.InfluxDb.InfluxDb
{
    /// <summary>
    /// InfluxDb数据回放设备
    /// </summary>
    public class Equip : BaseEquip
    {
        #region 内部字段

        /// <summary>
        /// 查询参数
        /// </summary>
        private SelectParameters selectParameters;

        /// <summary>
        /// 上次回放到的时间
        /// </summary>
        private DateTime lastDate = DateTime.MinValue;

        /// <summary>
        /// 字段列表
        /// </summary>
        private List<string> columns = new List<string>();

        #endregion

        #region 构造函数

        public Equip()
        {
            // Read and Write use `selectParameters`, which is created only in this handler.
            Factory.Instance.OnConfigChanged += Instance_OnConfigChanged;
        }

        private void Instance_OnConfigChanged(object sender, EventArgs e)
        {
            // A fresh instance means each configuration change puts the start, end and speed back
            // to their defaults of null, null and 1.
            this.selectParameters = new SelectParameters(this);
            // Records the configured read frequency as the base that later PlaySpeed assignments
            // divide.
            this.selectParameters.SetReadHz = this.Main.ReadHz;
            foreach (var group in this.Group.Values)
            {
                foreach (var data in group.Data.Values)
                {
                    // Local data items get their plain name here; Read later overwrites KeyName
                    // with the qualified "equip.group.name" form.
                    data.KeyName = data.Name;
                }
            }
        }

        #endregion

        #region 属性

        #endregion

        #region 方法

        /// <summary>
        /// 打开
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            lock (this)
            {
                Zenrolor.Equips.Connection.InfluxDb.ConnType connInfo = (Zenrolor.Equips.Connection.InfluxDb.ConnType)this.Main.ConnType;
                string endpointUrl = connInfo.EndPointUrl;
                string userName = connInfo.UserName;
                string password = connInfo.Password;

                // The helper is a shared singleton, so the server is started once, whichever
                // equipment opens first.
                if (!InfluxDbHelper.Instance.IsStartDbServer)
                {
                    InfluxDbHelper.Instance.StartDbServer();
                }

                return true;
            }
        }

        /// <summary>
        /// 读取设备数据【block：内存区块】【start：起始地址】【len：数量】【buff：数据】【返回：是否成功】
        /// </summary>
        /// <param name="block"></param>
        /// <param name="start"></param>
        /// <param name="len"></param>
        /// <param name="buff"></param>
        /// <returns></returns>
        public override bool Read(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {
                //播放速度为0，不播放
                if (this.selectParameters.PlaySpeed == 0d)
                {
                    buff = null;
                    return false;
                }

                // No start time means Write cleared the replay, so nothing is read.
                if (!this.selectParameters.StartTime.HasValue)
                {
                    buff = null;
                    return false;
                }

                // When EndTime is null, this lifted comparison is false and playback does not stop
                // on its own.
                if (lastDate > this.selectParameters.EndTime)
                {
                    buff = null;
                    return false;
                }

                List<Dictionary<string, object>> datalist = null;

                //加速播放
                if (this.selectParameters.PlaySpeed > 1d)
                {
                    datalist = InfluxDbHelper.Instance.GetData(InfluxDbHelper.Instance.BackViewDbName, InfluxDbHelper.Instance.BackViewRetentionPolicyName, InfluxDbHelper.Instance.BackViewTableName, this.columns, lastDate, (int)this.selectParameters.PlaySpeed);
                    if (datalist != null && datalist.Count > 0 && datalist[datalist.Count - 1].ContainsKey("time"))
                    {
                        DateTime.TryParse(datalist[datalist.Count - 1]["time"].ToString(), out this.lastDate);
                    }
                }

                //正常进度
                datalist = InfluxDbHelper.Instance.GetData(InfluxDbHelper.Instance.BackViewDbName, InfluxDbHelper.Instance.BackViewRetentionPolicyName, InfluxDbHelper.Instance.BackViewTableName, null, lastDate, 1);
                if (datalist != null && datalist.Count > 0)
                {
                    if (datalist[0].ContainsKey("time"))
                    {
                        DateTime.TryParse(datalist[0]["time"].ToString(), out this.lastDate);
                    }

                    //刷新所有设备数据
                    foreach (var keyEquip in Zenrolor.Equips.Factory.Instance.AllEquips.Keys)
                    {
                        foreach (var keyGroup in Zenrolor.Equips.Factory.Instance.AllEquips[keyEquip].Group.Keys)
                        {
                            foreach (var d in Zenrolor.Equips.Factory.Instance.AllEquips[keyEquip].Group[keyGroup].Data.Values)
                            {
                                d.KeyName = $"{keyEquip}.{keyGroup}.{d.Name}";

                                // Only items whose Name is a column of the row get a new value and
                                // a refresh event; the rest keep their previous values.
                                if (datalist[0].ContainsKey(d.Name))
                                {
                                    d.Value = datalist[0][d.Name];
                                    Factory.Instance.AllEquips[keyEquip].RefreshEventArgsValue(d);
                                }
                            }
                        }
                    }
                }

                // No buffer is returned; the result only reports that a replay step ran.
                buff = null;
                return true;
            }
        }

        /// <summary>
        /// 写入设备数据【block：内存区块】【start：起始地址】【buff：数值】【返回：是否成功】
        /// </summary>
        /// <param name="block"></param>
        /// <param name="start"></param>
        /// <param name="buff"></param>
        /// <returns></returns>
        public override bool Write(int block, int start, object[] buff)
        {
            // The buffer layout is [0] start time, [1] end time, [2] speed; a shorter buffer is
            // rejected and the settings stay unchanged.
            if (buff.Length < 3)
            {
                return false;
            }

            if (buff[0] == null || buff[0] == DBNull.Value)
            {
                this.selectParameters.StartTime = null;
            }
            else
            {
                // The value is converted through its string form, so parsing follows the current
                // culture's date format.
                this.selectParameters.StartTime = Convert.ToDateTime(buff[0].ToString());
            }

            if (buff[1] == null || buff[1] == DBNull.Value)
            {
                this.selectParameters.EndTime = null;
            }
            else
            {
                this.selectParameters.EndTime = Convert.ToDateTime(buff[1].ToString());
            }

            if (buff[2] == null || buff[2] == DBNull.Value)
            {
                // A missing speed means normal speed; assigning it also rescales Main.ReadHz
                // through the setter.
                this.selectParameters.PlaySpeed = 1d;
            }
            else
            {
                this.selectParameters.PlaySpeed = Convert.ToDouble(buff[2].ToString());
            }

            this.selectParameters.SearchCount = 0;

            // Without a start time the replay stays idle, and Read returns false until a start is
            // written.
            if (!this.selectParameters.StartTime.HasValue)
            {
                return true;
            }

            // Rewinds the cursor so the next Read continues from the new start time.
            lastDate = this.selectParameters.StartTime.Value;

            List<Dictionary<string, object>> datalist = InfluxDbHelper.Instance.GetData(InfluxDbHelper.Instance.BackViewDbName, InfluxDbHelper.Instance.BackViewRetentionPolicyName, InfluxDbHelper.Instance.BackViewTableName, null, lastDate, 1);
            // Columns are captured only once, from the first row found: the first five keys. For
            // example, keys time,a,b,c,d,e give time,a,b,c,d. These columns are reused by every
            // later fast-forward query.
            if (datalist != null && datalist.Count > 0 && this.columns.Count == 0)
            {
                int n = 0;
                foreach (var key in datalist[0].Keys)
                {
                    this.columns.Add(key);
                    n++;
                    if (n == 5)
                    {
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public override void Close()
        {

        }

        #endregion
    }
}
