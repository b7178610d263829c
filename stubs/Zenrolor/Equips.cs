// Stand-in for the host data-acquisition framework that loads the equip plug-ins: only what they call.
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Zenrolor.Equips
{
    /// <summary>
    /// Base of every equipment plug-in; the host configures Main and Group, then opens, writes and reads.
    /// </summary>
    public abstract class BaseEquip
    {
        public BaseInfo.Main Main { get; set; } = new BaseInfo.Main();

        public Dictionary<string, BaseInfo.Group> Group { get; set; } = new Dictionary<string, BaseInfo.Group>();

        /// <summary>
        /// Raised with each data point whose new value the equipment hands on to the host.
        /// </summary>
        public event EventHandler<BaseInfo.Data> OnValueRefreshed;

        public abstract bool Open();

        public abstract bool Read(string block, int start, int len, out object[] buff);

        public abstract bool Write(int block, int start, object[] buff);

        public abstract void Close();

        public void RefreshEventArgsValue(BaseInfo.Data data)
        {
            OnValueRefreshed?.Invoke(this, data);
        }
    }

    /// <summary>
    /// The host's one registry of equipment.
    /// </summary>
    public class Factory
    {
        public static Factory Instance { get; } = new Factory();

        public Dictionary<string, BaseEquip> AllEquips { get; } = new Dictionary<string, BaseEquip>();

        public event EventHandler OnConfigChanged;

        /// <summary>
        /// Called by the host after it has loaded or changed its configuration.
        /// </summary>
        public void ConfigChanged()
        {
            OnConfigChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Zenrolor.Equips.BaseInfo
{
    public class Main
    {
        /// <summary>
        /// Poll interval in milliseconds.
        /// </summary>
        public int ReadHz { get; set; }

        public Connection.ConnType ConnType { get; set; }
    }

    public class Group
    {
        public Dictionary<string, Data> Data { get; } = new Dictionary<string, Data>();
    }

    public class Data
    {
        public string Name { get; set; }

        public string KeyName { get; set; }

        public object Value { get; set; }
    }
}

namespace Zenrolor.Equips.Connection
{
    public class ConnType
    {
        public DbConnection Connection { get; set; }
    }
}

namespace Zenrolor.Equips.Connection.Database
{
    public class ConnType : Connection.ConnType
    {
        public string ConnectionString { get; set; }
    }
}

namespace Zenrolor.Equips.Connection.InfluxDb
{
    public class ConnType : Connection.ConnType
    {
        public string EndPointUrl { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
