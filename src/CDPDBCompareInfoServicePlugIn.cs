/*
 * For each record handled by the operation, sets FSTATUS to 1 on the T_BOS_DBCOMPARE row with that
 * bill number, then calls Cancel on any entry registered under the same bill number in the shared
 * CommonInfo.cancelDic.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.CDP.ServicePlugIn
{
    [Description("数据中心比较任务状态重置")]
    public class CDPDBCompareInfoServicePlugIn : AbstractOperationServicePlugIn
    {
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            foreach (var item in e.DataEntitys)
            {
                //删除后更新比较任务状态
                string billNo = item["BillNo"].ToString().Trim();
                string sql = "UPDATE T_BOS_DBCOMPARE SET FSTATUS=1 WHERE FBILLNO=@FBILLNO";
                DBUtils.Execute(this.Context, sql, new SqlParam[] { new SqlParam("@FBILLNO", KDDbType.String, billNo) });
                //操作终止的逻辑
                if (CommonInfo.cancelDic.Where(p => p.Key == billNo).Count() > 0)
                {
                    // The Count check above ensures an entry exists, but its value may be null.
                    var cts = CommonInfo.cancelDic.Where(p=>p.Key == billNo)
                        .FirstOrDefault()
                        .Value;
                    if (cts != null)
                        cts.Cancel();
                }
            }
        }
    }
}
