// Stand-in for the Kingdee BOS server's own types that the plug-ins use (Kingdee.BOS.*.dll):
// the context, SQL parameters, dynamic objects, plug-in base class, logging, resources and JSON.
// Only the members that src/ calls; the real ones come with the BOS server, which can't be had.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS
{
    /// <summary>The current data center: its database file, and the user's locale.</summary>
    public class Context
    {
        public string DatabaseFile { get; set; }
        public CultureInfo UserLocale { get; set; } = new CultureInfo("zh-CN");
    }

    public class KDBusinessException : Exception
    {
        public KDBusinessException(string code, string message) : base(message) { Code = code; }
        public string Code { get; }
    }

    /// <summary>Parameter types, with the values of the DbType each one stands for.</summary>
    public enum KDDbType
    {
        String = DbType.String,
        Int32 = DbType.Int32,
        Int64 = DbType.Int64,
        DateTime = DbType.DateTime,
        Xml = DbType.Xml
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value) : this(name, (DbType)type, value) { }

        public SqlParam(string name, DbType type, object value)
        {
            Name = name;
            DbType = type;
            Value = value;
        }

        public string Name { get; }
        public DbType DbType { get; }
        public object Value { get; }
    }
}

namespace Kingdee.BOS.Orm
{
    public class SqlObject
    {
        public SqlObject(string sql, SqlParam param) : this(sql, new List<SqlParam> { param }) { }

        public SqlObject(string sql, List<SqlParam> paramList)
        {
            Sql = sql;
            Param = paramList;
        }

        public string Sql { get; }
        public List<SqlParam> Param { get; }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    /// <summary>The property names that the DynamicObjects of one kind share, found whatever their case.</summary>
    public class DynamicObjectType
    {
        private readonly Dictionary<string, int> ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public DynamicObjectType(params string[] names)
        {
            foreach (var name in names)
            {
                if (!ordinals.ContainsKey(name))
                {
                    ordinals.Add(name, ordinals.Count);
                }
            }
        }

        public int Count => ordinals.Count;

        public int IndexOf(string name)
        {
            if (!ordinals.TryGetValue(name, out var index))
            {
                throw new KeyNotFoundException("No property " + name);
            }
            return index;
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly DynamicObjectType type;
        private readonly object[] values;

        public DynamicObject(DynamicObjectType type)
        {
            this.type = type;
            values = new object[type.Count];
        }

        public object this[string name]
        {
            get { return values[type.IndexOf(name)]; }
            set { values[type.IndexOf(name)] = value; }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject> { }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; set; }

        public virtual void AfterExecuteOperationTransaction(Args.AfterExecuteOperationTransaction e) { }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class AfterExecuteOperationTransaction
    {
        public AfterExecuteOperationTransaction(params DynamicObject[] dataEntitys) { DataEntitys = dataEntitys; }

        public DynamicObject[] DataEntitys { get; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IGetSecDevAnalyzeService
    {
        DynamicObjectCollection AnalyzeSecDev(Context ctx);
    }
}

namespace Kingdee.BOS.Log
{
    /// <summary>Writes to standard error.</summary>
    public static class Logger
    {
        public static void Info(string name, string message) => Console.Error.WriteLine($"INFO {name}: {message}");

        public static void Error(string name, string message, Exception ex) => Console.Error.WriteLine($"ERROR {name}: {message} {ex}");
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS }

    public static class ResManager
    {
        /// <summary>The given text (there is one language here), formatted with any arguments.</summary>
        public static string LoadKDString(string text, string resourceId, SubSystemType subSystem, params object[] args)
            => args == null || args.Length == 0 ? text : string.Format(text, args);
    }
}

namespace Kingdee.BOS.JSON
{
    public static class KDObjectConverter
    {
        public static string SerializeObject(object obj) => Newtonsoft.Json.JsonConvert.SerializeObject(obj);
    }
}
