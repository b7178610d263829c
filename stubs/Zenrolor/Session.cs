// Stand-in for the host framework's database session helpers: a plain ADO.NET round trip.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Zenrolor.Codd.Session
{
    public class DbSession
    {
        public DbSession(DbProviderFactory providerFactory, string connectionString)
        {
            ProviderFactory = providerFactory;
            ConnectionString = connectionString;
        }

        public DbProviderFactory ProviderFactory { get; }

        public string ConnectionString { get; }
    }

    public class DbHelper
    {
        private readonly DbSession session;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public DbHelper(DbSession session)
        {
            this.session = session;
        }

        public CommandType CommandType { get; set; }

        public string CommandText { get; set; }

        public void ClearParameter()
        {
            parameters.Clear();
        }

        public void AddParameter(string name, object value)
        {
            parameters[name] = value;
        }

        public DataTable ToDataTable()
        {
            using (DbConnection connection = session.ProviderFactory.CreateConnection())
            using (DbCommand command = connection.CreateCommand())
            {
                connection.ConnectionString = session.ConnectionString;
                command.CommandType = CommandType;
                command.CommandText = CommandText;
                foreach (KeyValuePair<string, object> item in parameters)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = item.Key;
                    parameter.Value = item.Value;
                    command.Parameters.Add(parameter);
                }
                connection.Open();
                DataTable table = new DataTable();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            }
        }
    }
}
