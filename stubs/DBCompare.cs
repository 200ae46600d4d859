// Stand-in for Kingdee's DB-compare engine (Kingdee.BOS.App.DBCompare), which can't be had: it compares
// two databases for real, here SQLite files (a data center's, or an upgrade package .ver), table by table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.DBCompare.Model;
using Kingdee.BOS.App.DBCompare.ViewModel;
using Kingdee.BOS.Core;
using Kingdee.BOS.DataCenterInfo;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.DBCompare
{
    public enum CloudType { PrivateDB, Onlinedb }
}

namespace Kingdee.BOS.Core
{
    /// <summary>Progress of a compare: percent, message, error and bill number.</summary>
    public delegate void ProcessInfoHandler(int process, string msg, string err, string billNo);
}

namespace Kingdee.BOS.App.DBCompare.Model
{
    public enum DatabaseType { MS_SQL_Server = 2, Oracle = 3, File = 4 }

    public class TableInfo
    {
        public string Name { get; set; }
        public List<string> FieldList { get; set; }
    }

    /// <summary>One side of a compare. ServerName is its database file (for File, the upgrade package).</summary>
    public class DBCompareSheme
    {
        public string ID { get; set; }
        public DatabaseType DBType { get; set; }
        public string Name { get; set; }
        public int DBSource { get; set; }
        public string ServerName { get; set; }
        public string DBName { get; set; }
        public string Psw { get; set; }
        public string Port { get; set; }
        public AbstarctDataCenterInfo DataCenterinfo { get; set; }
        public string AccVersion { get; set; }
        public CloudType CloudType { get; set; }
        public DatabaseType DataType { get; set; }
    }

    public class CompareOption
    {
        public List<string> MetaTables { get; set; }
        public bool FieldIgnore { get; set; }
        public bool MetaIgnore { get; set; }
        public bool DetailCompare { get; set; }
        public bool DataIgnore { get; set; }
        /// <summary>Only tune speed in the real engine; here tables are compared one at a time.</summary>
        public bool IsSingel { get; set; }
        public int ThreadNum { get; set; }
        /// <summary>The tables and views named T_, V_ or CMK_ on SQL Server and Oracle; here the same filter on SQLite.</summary>
        public string SqlSeverTable { get; set; }
        public string OracleTable { get; set; }
        public List<TableInfo> IgnoreField { get; set; }
        public List<TableInfo> IgnoreTable { get; set; }
        public List<TableInfo> SpecialTables { get; set; }
        public List<TableInfo> IgnoreDetail { get; set; }
        public List<TableInfo> SpecialDetail { get; set; }
    }

    public class CompareContext
    {
        public DBCompareSheme DbSourceSheme { get; set; }
        public DBCompareSheme DbCompareSheme { get; set; }
        public CompareOption CompareOption { get; set; }
        public event ProcessInfoHandler SetProcessInfo;
        public string BillNo { get; set; }
        public bool IsCompleted { get; set; }
        public string ProcessInfo { get; set; }
        public bool IsCpWithBase { get; set; }
        /// <summary>The tables whose primary key one side lacks.</summary>
        public List<TableCompareResult> tableCompareResults { get; } = new List<TableCompareResult>();

        internal void Report(int process, string msg, string err) => SetProcessInfo?.Invoke(process, msg, err, BillNo);
    }
}

namespace Kingdee.BOS.App.DBCompare.ViewModel
{
    public enum RiskLevel { Low = 1, Medium = 2, High = 3 }

    /// <summary>The side that lacks the primary key.</summary>
    public enum MissType { Source = 1, Compare = 2 }

    public class TableCompareResult
    {
        public string TableName { get; set; }
        public MissType MissType { get; set; }
    }

    public class FieldReuslt
    {
        public string SourceName { get; set; }
        public string SouceValue { get; set; }
        public string SourceKeys { get; set; }
        public string DestName { get; set; }
        public string DestValue { get; set; }
        public string DestKeys { get; set; }
    }

    public class DataResult
    {
        public long SourceCount { get; set; }
        public long DestCount { get; set; }
    }

    public class DetailResult
    {
        public string SourceKey { get; set; }
        public string SourceValue { get; set; }
        public string DestKey { get; set; }
        public string DestValue { get; set; }
    }

    public class MetaResult
    {
        public string SourceKey { get; set; }
        public string SourceVersion { get; set; }
        public string SourceKernelXml { get; set; }
        public string SourceXmlMD5 { get; set; }
        public string DestKey { get; set; }
        public string DestVersion { get; set; }
        public string DestKernelXml { get; set; }
        public string DestXmlMD5 { get; set; }
        public string Msg { get; set; }
        public string BillName { get; set; }
        public string MetaType { get; set; }
        public string MetaTypeName { get; set; }
        public string Name { get; set; }
        public string SubSystemName { get; set; }
        public string TopClassName { get; set; }
    }

    /// <summary>The differences of one table; a side that lacks it reads "name(缺失)".</summary>
    public class TableReuslt
    {
        public string SourceTable { get; set; }
        public string DestTable { get; set; }
        public string PkLost { get; set; } = "";
        public RiskLevel RiskLevel { get; set; }
        public List<FieldReuslt> FieldDifferentLst { get; } = new List<FieldReuslt>();
        public List<DataResult> DataDifferentLst { get; } = new List<DataResult>();
        public List<DetailResult> DataDetailDiffentLst { get; } = new List<DetailResult>();
        public List<MetaResult> MetaDifferentLst { get; } = new List<MetaResult>();
    }
}

namespace Kingdee.BOS.App.DBCompare.Business
{
    public class DBItemsCompare
    {
        private const string Missing = "(缺失)";
        private static readonly StringComparer IgnoreCase = StringComparer.OrdinalIgnoreCase;
        private readonly CompareContext context;

        public DBItemsCompare(CompareContext cpctx) { context = cpctx; }

        /// <summary>The tables that differ; IsCompleted says whether the compare ran to its end, else ProcessInfo says why.</summary>
        public List<TableReuslt> StartCompare()
        {
            var results = new List<TableReuslt>();
            context.IsCompleted = false;
            try
            {
                using (var source = Open(context.DbSourceSheme))
                using (var dest = Open(context.DbCompareSheme))
                {
                    var option = context.CompareOption;
                    var sourceTables = Tables(source);
                    var destTables = Tables(dest);
                    var names = sourceTables.Keys.Union(destTables.Keys, IgnoreCase)
                        .Where(name => !Listed(option.IgnoreTable, name) && (option.SpecialTables == null || option.SpecialTables.Count == 0 || Listed(option.SpecialTables, name)))
                        .OrderBy(name => name, IgnoreCase).ToList();
                    for (var i = 0; i < names.Count; i++)
                    {
                        var result = CompareTable(source, dest, names[i], sourceTables, destTables);
                        if (result != null)
                        {
                            results.Add(result);
                        }
                        context.Report((i + 1) * 100 / names.Count, "已比较表：" + names[i], "");
                    }
                }
                context.IsCompleted = true;
                context.ProcessInfo = "数据比较完成";
            }
            catch (Exception ex)
            {
                context.ProcessInfo = ex.Message;
            }
            return results;
        }

        private static SqliteConnection Open(DBCompareSheme sheme)
        {
            if (sheme == null)
            {
                throw new InvalidOperationException("比较方案缺失：找不到数据中心");
            }
            if (!File.Exists(sheme.ServerName))
            {
                throw new FileNotFoundException($"数据库文件不存在：{sheme.Name} {sheme.ServerName}");
            }
            return DBUtils.Open(sheme.ServerName, true);
        }

        private static bool Listed(List<TableInfo> tables, string name) => tables != null && tables.Any(table => IgnoreCase.Equals(table.Name, name));

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        private static List<string[]> Query(SqliteConnection connection, string sql)
        {
            var rows = new List<string[]>();
            using (var command = DBUtils.Command(connection, sql, null))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i))).ToArray());
                }
            }
            return rows;
        }

        /// <summary>Tables and views named T_, V_ or CMK_: true for a table.</summary>
        private static Dictionary<string, bool> Tables(SqliteConnection connection)
            => Query(connection, @"SELECT name, type FROM sqlite_master WHERE type IN ('table','view')
                AND (name LIKE 'T\_%' ESCAPE '\' OR name LIKE 'V\_%' ESCAPE '\' OR name LIKE 'CMK\_%' ESCAPE '\')")
            .ToDictionary(row => row[0], row => row[1] == "table", IgnoreCase);

        /// <summary>Name, type, and the column's place in the primary key ("0" for none).</summary>
        private static List<string[]> Columns(SqliteConnection connection, string table)
            => Query(connection, $"SELECT name, type, pk FROM pragma_table_info('{table.Replace("'", "''")}')");

        private static string[] Find(List<string[]> columns, string name) => columns.FirstOrDefault(c => IgnoreCase.Equals(c[0], name));

        /// <summary>The primary key's columns, in their order.</summary>
        private static List<string> Key(List<string[]> columns) => columns.Where(c => c[2] != "0").OrderBy(c => int.Parse(c[2])).Select(c => c[0]).ToList();

        private TableReuslt CompareTable(SqliteConnection source, SqliteConnection dest, string name, Dictionary<string, bool> sourceTables, Dictionary<string, bool> destTables)
        {
            if (!sourceTables.ContainsKey(name) || !destTables.ContainsKey(name))
            {
                return new TableReuslt
                {
                    SourceTable = sourceTables.ContainsKey(name) ? name : name + Missing,
                    DestTable = destTables.ContainsKey(name) ? name : name + Missing,
                    RiskLevel = RiskLevel.High
                };
            }
            var option = context.CompareOption;
            var result = new TableReuslt { SourceTable = name, DestTable = name };
            var sourceColumns = Columns(source, name);
            var destColumns = Columns(dest, name);

            if (!option.FieldIgnore)
            {
                var ignored = (option.IgnoreField ?? new List<TableInfo>()).Where(table => IgnoreCase.Equals(table.Name, name)).SelectMany(table => table.FieldList);
                foreach (var column in sourceColumns.Concat(destColumns).Select(c => c[0]).Distinct(IgnoreCase).Except(ignored, IgnoreCase))
                {
                    var s = Find(sourceColumns, column);
                    var d = Find(destColumns, column);
                    if (s == null || d == null || !IgnoreCase.Equals(s[1], d[1]) || (s[2] == "0") != (d[2] == "0"))
                    {
                        result.FieldDifferentLst.Add(new FieldReuslt
                        {
                            SourceName = s?[0], SouceValue = s?[1], SourceKeys = s == null || s[2] == "0" ? "" : "PK",
                            DestName = d?[0], DestValue = d?[1], DestKeys = d == null || d[2] == "0" ? "" : "PK"
                        });
                    }
                }
            }

            var sourceKey = Key(sourceColumns);
            var destKey = Key(destColumns);
            if (sourceTables[name] && destTables[name] && (sourceKey.Count == 0 || destKey.Count == 0))
            {
                result.PkLost = "主键缺失";
                context.tableCompareResults.Add(new TableCompareResult { TableName = name, MissType = sourceKey.Count == 0 ? MissType.Source : MissType.Compare });
            }

            if (!option.DataIgnore)
            {
                var sourceCount = long.Parse(Query(source, "SELECT COUNT(*) FROM " + Quote(name))[0][0]);
                var destCount = long.Parse(Query(dest, "SELECT COUNT(*) FROM " + Quote(name))[0][0]);
                if (sourceCount != destCount)
                {
                    result.DataDifferentLst.Add(new DataResult { SourceCount = sourceCount, DestCount = destCount });
                }
            }

            if (option.DetailCompare && sourceKey.Count > 0 && sourceKey.SequenceEqual(destKey, IgnoreCase) && !Listed(option.IgnoreDetail, name)
                && (option.SpecialDetail == null || option.SpecialDetail.Count == 0 || Listed(option.SpecialDetail, name)))
            {
                var columns = sourceColumns.Select(c => c[0]).Where(column => Find(destColumns, column) != null).ToList();
                var sourceRows = Rows(source, name, sourceKey, columns);
                var destRows = Rows(dest, name, sourceKey, columns);
                foreach (var key in sourceRows.Keys.Union(destRows.Keys).OrderBy(key => key, StringComparer.Ordinal))
                {
                    sourceRows.TryGetValue(key, out var s);
                    destRows.TryGetValue(key, out var d);
                    if (s != d)
                    {
                        result.DataDetailDiffentLst.Add(new DetailResult { SourceKey = s == null ? "" : key, SourceValue = s, DestKey = d == null ? "" : key, DestValue = d });
                    }
                }
            }

            if (!option.MetaIgnore && option.MetaTables != null && option.MetaTables.Contains(name, IgnoreCase) && Find(sourceColumns, "FID") != null && Find(destColumns, "FID") != null)
            {
                var sourceMetas = Metas(source, name, sourceColumns);
                var destMetas = Metas(dest, name, destColumns);
                foreach (var id in sourceMetas.Keys.Union(destMetas.Keys).OrderBy(id => id, StringComparer.Ordinal))
                {
                    sourceMetas.TryGetValue(id, out var s);
                    destMetas.TryGetValue(id, out var d);
                    if (s == null || d == null || s[1] != d[1] || s[2] != d[2])
                    {
                        result.MetaDifferentLst.Add(new MetaResult
                        {
                            SourceKey = s?[0], SourceVersion = s?[1], SourceKernelXml = s?[2], SourceXmlMD5 = Md5(s?[2]),
                            DestKey = d?[0], DestVersion = d?[1], DestKernelXml = d?[2], DestXmlMD5 = Md5(d?[2]),
                            Msg = s == null ? "源数据中心缺少该元数据" : d == null ? "比较数据中心缺少该元数据" : "元数据版本或内容不一致"
                        });
                    }
                }
            }

            if (result.PkLost == "" && result.FieldDifferentLst.Count == 0 && result.DataDifferentLst.Count == 0
                && result.DataDetailDiffentLst.Count == 0 && result.MetaDifferentLst.Count == 0)
            {
                return null;
            }
            result.RiskLevel = result.PkLost != "" ? RiskLevel.High : result.FieldDifferentLst.Count > 0 ? RiskLevel.Medium : RiskLevel.Low;
            return result;
        }

        /// <summary>Each row's values ("column=value", NULL for null) under its key values.</summary>
        private static Dictionary<string, string> Rows(SqliteConnection connection, string table, List<string> key, List<string> columns)
        {
            var sql = $"SELECT {string.Join(",", key.Concat(columns).Select(c => $"CAST({Quote(c)} AS TEXT)"))} FROM {Quote(table)}";
            return Query(connection, sql).ToDictionary(
                row => string.Join(",", row.Take(key.Count)),
                row => string.Join(",", columns.Select((column, i) => column + "=" + (row[key.Count + i] ?? "NULL"))));
        }

        /// <summary>FID, FVERSION and FKERNELXML ("" where the table lacks the column) of each row, by FID.</summary>
        private static Dictionary<string, string[]> Metas(SqliteConnection connection, string table, List<string[]> columns)
        {
            Func<string, string> column = name => Find(columns, name) != null ? $"IFNULL(CAST({name} AS TEXT),'')" : "''";
            return Query(connection, $"SELECT CAST(FID AS TEXT), {column("FVERSION")}, {column("FKERNELXML")} FROM {Quote(table)}")
                .ToDictionary(row => row[0]);
        }

        private static string Md5(string text)
        {
            if (text == null)
            {
                return null;
            }
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
