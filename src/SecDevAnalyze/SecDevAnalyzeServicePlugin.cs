/*
 * Runs a recursive SQL query to collect metadata objects outside the vendor's own packages, with
 * names localized to the user's locale, and returns the result. If any rows come back, they are
 * copied into a DataTable built by CreatMetaDataTable. That table is bulk-inserted into
 * T_BOS_DIFFANALYZEMETA. Every row from one call shares a single FURLID, one above the current
 * maximum, so each call's batch stays distinguishable.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.CDP.ServicePlugIn
{
    [Description("二开功能元数据获取")]
    public class SecDevAnalyzeServicePlugin: IGetSecDevAnalyzeService
    {

        /// <summary>
        /// This is the default passed to the max-id query. If it is used, the batch gets URL id 1.
        /// </summary>
        private const int URLID_DEFAULT_VALUE = 0;

        /// <summary>
        /// It is set as the DataTable's name just before the bulk insert. It is also the table the
        /// max-id query reads.
        /// </summary>
        public static string AnMetaDTName
        {
            get { return "T_BOS_DIFFANALYZEMETA"; }
        }

        public DynamicObjectCollection AnalyzeSecDev(Context ctx)
        {
            DataTable dt = CreatMetaDataTable();

            // The anchor selects object types whose installed package's ISV is not KINGDEE (or is
            // absent), whose package is not K3CLOUD_ERP, whose model type is in the listed set,
            // and whose id does not start with PLM. The recursive step adds the base object of any
            // row that has no package and FDEVTYPE 2, following inheritance chains. The final
            // select removes duplicates, left-joins localized names and orders by top class,
            // subsystem and name.
            string sqlMeta = @"/*dialect*/ WITH CTE_CHILD(FID, FBASEOBJECTID,FINHERITPATH,FDEVTYPE,FMODELTYPESUBID,FSUBSYSID, FTOPCLASSID, FPACKAGEID)
     AS (
        --起始条件
        SELECT e.FID,e.FBASEOBJECTID,e.FINHERITPATH,e.FDEVTYPE,e.FMODELTYPESUBID,e.FSUBSYSID,c.FTOPCLASSID,e.FPACKAGEID
        FROM   T_META_OBJECTTYPE e
               INNER JOIN T_META_SUBSYSTEM c
                       ON e.FSUBSYSID = c.FID
        WHERE  e.FID IN (SELECT T1.FID FROM T_META_OBJECTTYPE T1
                                LEFT JOIN T_BOS_INSTALLEDPACKAGE T3 ON T1.FPACKAGEID = T3.FPKGID
                                LEFT JOIN T_META_SUBSYSTEM T5 ON T5.FID = T1.FSUBSYSID
                         WHERE  ( Upper(T3.FISVID) <> 'KINGDEE'
                                   OR T3.FISVID IS NULL )
                                AND ( Upper(T1.FPACKAGEID) <> 'K3CLOUD_ERP' OR T1.FPACKAGEID IS NULL )
                                AND ( T1.FModelTypeID IN ( 100, 220, 400, 500,501, 502, 800, 900,1300, 1400, 1600, 2200 ) )
                                AND T1.FID NOT LIKE 'PLM%')
         UNION ALL
         --递归条件    
         SELECT a.FID,a.FBASEOBJECTID,a.FINHERITPATH,a.FDEVTYPE,a.FMODELTYPESUBID,a.FSUBSYSID,c.FTOPCLASSID,a.FPACKAGEID
         FROM   T_META_OBJECTTYPE a
                INNER JOIN T_META_SUBSYSTEM c ON a.FSUBSYSID = c.FID
                INNER JOIN CTE_CHILD b ON ( a.FID = b.FBASEOBJECTID AND b.FPACKAGEID IS NULL AND b.FDEVTYPE = 2 ))
         SELECT DISTINCT a.FID,metal.FNAME,a.FBASEOBJECTID,a.FDEVTYPE,a.FMODELTYPESUBID,a.FINHERITPATH,a.FTOPCLASSID,topl.FNAME AS FTOPCLASSNAME,a.FSUBSYSID,subl.FNAME AS FSUBSYSNAME
           FROM cte_child a
      LEFT JOIN T_META_OBJECTTYPE_L metal ON a.FID = metal.FID AND metal.FLOCALEID = @FLocalID
      LEFT JOIN T_META_SUBSYSTEM_L subl ON a.FSUBSYSID = subl.FID AND subl.FLOCALEID = @FLocalID
      LEFT JOIN T_META_TOPCLASS_L topl ON a.FTOPCLASSID = topl.FTOPCLASSID AND topl.FLOCALEID = @FLocalID
      ORDER  BY a.FTOPCLASSID,a.FSUBSYSID,FTOPCLASSNAME,FSUBSYSNAME,metal.FNAME ";

            // The user's LCID, shared by all three localized name joins.
            var sqlParam = new SqlParam[]
            {
                 new SqlParam("@FLocalID", System.Data.DbType.Int32,ctx.UserLocale.LCID)
            };
            var collection = DBUtils.ExecuteDynamicObject(ctx, sqlMeta, null, null, System.Data.CommandType.Text, sqlParam);

            //获取urlID
            string sqlUrlID = "select MAX(FURLID) AS MaxUrlID from T_BOS_DIFFANALYZEMETA";
            // Example: if the current maximum is 41, every row inserted by this call gets FURLID
            // 42.
            long maxUrlID = DBUtils.ExecuteScalar<Int64>(ctx, sqlUrlID, URLID_DEFAULT_VALUE) + 1;
            // When there are no rows, nothing is inserted and the empty collection is returned.
            if(collection.Count > 0)
            {
                for(int index = 0;index< collection.Count; index++)
                {
                    DataRow dr= dt.NewRow();
                    dr["FURLID"] = maxUrlID;
                    // Only these fields and the URL id are stored. FBASEOBJECTID, FDEVTYPE and
                    // FINHERITPATH reach the caller but are not saved.
                    dr["FMETAID"] = collection[index]["FID"].ToString();
                    dr["FNAME"] = collection[index]["FNAME"].ToString();
                    dr["FMODELTYPE"] = collection[index]["FMODELTYPESUBID"].ToString();
                    dr["FSUBSUSTEM"] = collection[index]["FSUBSYSID"].ToString();
                    dr["FSYNAME"] = collection[index]["FSUBSYSNAME"].ToString();
                    dr["FTOPCLASS"] = collection[index]["FTOPCLASSID"].ToString();
                    dr["FTCNAME"] = collection[index]["FTOPCLASSNAME"].ToString();
                    dt.Rows.Add(dr);
                }
                // A failed insert is only logged, so the caller still receives the queried rows.
                try
                {
                    dt.TableName = AnMetaDTName;
                    DBUtils.BulkInserts(ctx, dt);
                }
                catch(Exception ex)
                {
                    Kingdee.BOS.Log.Logger.Error("二开内容展示：", "保存二开内容失败！",ex);
                }
            }
            return collection;
        }

        /// <summary>
        /// One Int64 column and seven string columns. Their names must match the assignments in
        /// AnalyzeSecDev.
        /// </summary>
        public static DataTable CreatMetaDataTable()
        {
            DataTable dt = new DataTable();
            DataColumn dc = new DataColumn();
            dc.DataType = Type.GetType("System.Int64");
            dc.ColumnName = "FURLID";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "FMETAID";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "FNAME";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "FMODELTYPE";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "FSUBSUSTEM";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "FSYNAME";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "FTOPCLASS";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "FTCNAME";
            dt.Columns.Add(dc);
            return dt;
        }

    }
}
