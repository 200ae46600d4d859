// Stand-in for the BOS server's data access (Kingdee.BOS.App.Data.DBUtils) and its data-center and
// sequence services, on SQLite (Mono.Data.Sqlite) in place of SQL Server: each database is a file.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS.App.DBCompare.Model;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        /// <summary>A connection of its own for each call: compares run on other threads.</summary>
        internal static SqliteConnection Open(string file, bool readOnly = false)
        {
            var connection = new SqliteConnection($"Data Source={file};Version=3;Read Only={readOnly}");
            connection.Open();
            using (var pragma = connection.CreateCommand())
            {
                pragma.CommandText = "PRAGMA busy_timeout=30000";
                pragma.ExecuteNonQuery();
            }
            return connection;
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, IEnumerable<SqlParam> paramList)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var param in paramList ?? Enumerable.Empty<SqlParam>())
            {
                // as SqlClient takes them: '@' optional
                command.Parameters.Add(new SqliteParameter("@" + param.Name.TrimStart('@'), param.DbType) { Value = param.Value ?? DBNull.Value });
            }
            return command;
        }

        public static int Execute(Context ctx, string strSQL, params SqlParam[] sqlparams)
        {
            using (var connection = Open(ctx.DatabaseFile))
            using (var command = Command(connection, strSQL, sqlparams))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs the statements in one transaction.</summary>
        public static void ExecuteBatch(Context ctx, List<SqlObject> sqlObjects)
        {
            using (var connection = Open(ctx.DatabaseFile))
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var sqlObject in sqlObjects)
                {
                    using (var command = Command(connection, sqlObject.Sql, sqlObject.Param))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>Each row with each column under its name, NULL as DBNull.</summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSQL, object type = null, object dbTypes = null, CommandType cmdtype = CommandType.Text, params SqlParam[] paramList)
        {
            var rows = new DynamicObjectCollection();
            using (var connection = Open(ctx.DatabaseFile))
            using (var command = Command(connection, strSQL, paramList))
            using (var reader = command.ExecuteReader())
            {
                var rowType = new DynamicObjectType(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray());
                while (reader.Read())
                {
                    var row = new DynamicObject(rowType);
                    for (var i = reader.FieldCount - 1; i >= 0; i--) // a name given twice keeps its first column
                    {
                        row[reader.GetName(i)] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>The first column of the first row, or defaultValue where it is null.</summary>
        public static T ExecuteScalar<T>(Context ctx, string strSQL, T defaultValue, params SqlParam[] paramList)
        {
            using (var connection = Open(ctx.DatabaseFile))
            using (var command = Command(connection, strSQL, paramList))
            {
                var value = command.ExecuteScalar();
                return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        /// <summary>Inserts the rows of the table into the table that its TableName names.</summary>
        public static void BulkInserts(Context ctx, DataTable dt)
        {
            var columns = dt.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToList();
            var sql = $"INSERT INTO {dt.TableName} ({string.Join(",", columns)}) VALUES ({string.Join(",", columns.Select(name => "@" + name))})";
            ExecuteBatch(ctx, dt.Rows.Cast<DataRow>()
                .Select(row => new SqlObject(sql, columns.Select(name => new SqlParam(name, DbType.Object, row[name])).ToList()))
                .ToList());
        }
    }
}

namespace Kingdee.BOS.DataCenterInfo
{
    public class AbstarctDataCenterInfo
    {
        public string DataCenterID { get; set; }
        public string DataCenterName { get; set; }
        public DatabaseType DatabaseType { get; set; }
        /// <summary>Here: the data center's database file.</summary>
        public string ServerInstance { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public static class ServiceFactory
    {
        /// <summary>The management database file, which holds the data centers; the start names it once.</summary>
        public static string ManagementDatabase { get; set; }

        public static App.DataCenterService GetDataCenterService(Context ctx) => new App.DataCenterService();

        /// <summary>Only this server ("") can be reached here.</summary>
        public static App.DataCenterService GetDataCenterService(string serverUrl)
        {
            if (!string.IsNullOrEmpty(serverUrl))
            {
                throw new NotSupportedException("No other server here: " + serverUrl);
            }
            return new App.DataCenterService();
        }

        public static Util.DBService GetDBService(Context ctx) => new Util.DBService();
    }
}

namespace Kingdee.BOS.App
{
    public class DataCenterService
    {
        /// <summary>The data center of that id in T_BAS_DATACENTER of the management database, or null.
        /// A relative database file is taken from the management database's folder.</summary>
        public DataCenterInfo.AbstarctDataCenterInfo GetDataCenterInfoForDBConnect(string dataCenterId)
        {
            var management = new Context { DatabaseFile = Contracts.ServiceFactory.ManagementDatabase };
            var row = Data.DBUtils.ExecuteDynamicObject(management, "SELECT * FROM T_BAS_DATACENTER WHERE FDATACENTERID=@ID",
                paramList: new SqlParam("@ID", KDDbType.String, dataCenterId)).FirstOrDefault();
            if (row == null)
            {
                return null;
            }
            return new DataCenterInfo.AbstarctDataCenterInfo
            {
                DataCenterID = row["FDATACENTERID"].ToString(),
                DataCenterName = row["FNAME"].ToString(),
                DatabaseType = (DatabaseType)Convert.ToInt32(row["FDBTYPE"]),
                ServerInstance = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(management.DatabaseFile)), row["FDBFILE"].ToString()),
                User = row["FUSER"].ToString(),
                Password = row["FPASSWORD"].ToString()
            };
        }
    }
}

namespace Kingdee.BOS.Util
{
    public class DBService
    {
        /// <summary>count new ids for the table, kept in T_BAS_SEQUENCE of the context's database.</summary>
        public long[] GetSequenceInt64(Context ctx, string tableName, int count)
        {
            using (var connection = App.Data.DBUtils.Open(ctx.DatabaseFile))
            using (var transaction = connection.BeginTransaction())
            using (var command = App.Data.DBUtils.Command(connection,
                "INSERT OR IGNORE INTO T_BAS_SEQUENCE (FTABLENAME, FLASTID) VALUES (@T, 100000);" +
                "UPDATE T_BAS_SEQUENCE SET FLASTID = FLASTID + @N WHERE FTABLENAME = @T;" +
                "SELECT FLASTID FROM T_BAS_SEQUENCE WHERE FTABLENAME = @T;",
                new[] { new SqlParam("@T", KDDbType.String, tableName), new SqlParam("@N", KDDbType.Int32, count) }))
            {
                var last = Convert.ToInt64(command.ExecuteScalar());
                transaction.Commit();
                return Enumerable.Range(0, count).Select(i => last - count + 1 + i).ToArray();
            }
        }
    }
}
