/*
 * Holds one Equip's replay window and speed, and turns each speed change into a new read frequency
 * on that equipment's Main configuration.
 */
using System;

namespace Zenrolor.Equip.Display.InfluxDb.InfluxDb
{
    /// <summary>
    /// 回放查询参数
    /// </summary>
    public class SelectParameters
    {
        /// <summary>
        /// 当前设备的实例
        /// </summary>
        private Equip equip;

        /// <summary>
        /// 播放速度
        /// </summary>
        private double _playspeed = 1d;

        /// <summary>
        /// `equip` is assigned last, so the PlaySpeed = 1 assignment inside the constructor leaves
        /// ReadHz untouched.
        /// </summary>
        public SelectParameters(Equip equip)
        {
            this.StartTime = null;
            this.EndTime = null;
            this.PlaySpeed = 1d;
            this.SearchCount = 0;
            this.equip = equip;
        }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { set; get; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { set; get; }

        /// <summary>
        /// 设置的时间频率
        /// </summary>
        public int SetReadHz { set; get; }

        /// <summary>
        /// 播放速度
        /// </summary>
        public double PlaySpeed
        {
            get
            {
                return _playspeed;
            }
            set
            {
                // With no equipment attached, only the stored speed changes.
                if (this.equip != null)
                {
                    if (value == 0)
                    {
                        // Speed 0 pushes the frequency value to its maximum, which pairs with Read
                        // refusing to play at speed 0.
                        this.equip.Main.ReadHz = int.MaxValue;
                    }
                    else
                    {
                        // Divides the base frequency by the speed and truncates: base 100 at speed
                        // 2 gives 50, at speed 0.5 gives 200, and at speed 3 gives 33.
                        this.equip.Main.ReadHz = (int)(SetReadHz / value);
                    }
                }
                _playspeed = value;
            }
        }

        /// <summary>
        /// 查找数量
        /// </summary>
        public int SearchCount { set; get; }
    }
}
