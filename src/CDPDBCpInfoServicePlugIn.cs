/*
 * Runs after an operation's transaction commits. For each processed bill, it sets FSTATUS to 1 in
 * T_BOS_DBCOMPARE for that bill number. If the shared static dictionary in CommonInfo holds a
 * token source under the same bill number, it also cancels that source.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Kingdee.BOS.CDP.ServicePlugIn
{

    [Description("数据中心比较任务状态重置")]
    public class CDPDBCpInfoServicePlugIn :  Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {

        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            foreach (DynamicObject item in e.DataEntitys)
            {
                // The number is trimmed so that the SQL parameter and the dictionary lookup use
                // the same key.
                string billNo = item["BillNo"].ToString().Trim();
                string sql = @"UPDATE T_BOS_DBCOMPARE SET FSTATUS=1 WHERE FBILLNO=@FBILLNO";
                DBUtils.Execute(this.Context, sql, new SqlParam[] { new SqlParam("@FBILLNO", KDDbType.String, billNo) });
                // Only an entry with a non-null source is cancelled. Bills with no entry still get
                // the status update.
                if(CommonInfo.cancelDic.Count(q => q.Key == billNo) >0) 
                {
                    var cts = CommonInfo.cancelDic.FirstOrDefault(q => q.Key == billNo).Value;
                    if (cts != null)
                    {
                        cts.Cancel();
                    }
                }
            }
        }
    }

    internal static class CommonInfo
    {
        /// <summary>
        /// Bill number mapped to its cancellation source. It is shared through static state and
        /// read here by key.
        /// </summary>
        internal static Dictionary<string, CancellationTokenSource> cancelDic = new Dictionary<string, CancellationTokenSource>();
    }

}
