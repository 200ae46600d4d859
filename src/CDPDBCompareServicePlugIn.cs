/*
 * Starts a database comparison between two data centres for each saved compare bill, then runs it
 * on a background task and stores its findings. AfterExecuteOperationTransaction builds a
 * CompareContext from the bill's two data-centre references and its option tables
 * (FormateCpOption, FomatDBSheme), checks the bill's status row, and hands off to StartCompare.
 * StartCompare drives T_BOS_DBCOMPARE.FSTATUS through 2 (running), then 4 (done) or 3 (error), and
 * clears and rewrites the T_BOS_DBCOMPARERETS result rows and their child rows. Progress reaches
 * the same row through SetProcessinfo. The CancellationTokenSource for each run is kept in
 * CommonInfo.cancelDic under the bill number, and the run removes it when it ends.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.DBCompare.Business;
using Kingdee.BOS.App.DBCompare.Model;
using Kingdee.BOS.App.DBCompare.ViewModel;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using DynamicObject = Kingdee.BOS.Orm.DataEntity.DynamicObject;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Kingdee.BOS.CDP.ServicePlugIn
{
    /// <summary>
    /// 开启数据中心比较
    /// </summary>
    [Description("开启数据中心比较")]
    public class CDPDBCompareServicePlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn

    {
        /// <summary>
        /// 操作事务中结束后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            // Each entity is handled on its own, but an exception thrown for one entity ends the
            // loop, so later entities in the same operation are not started.
            foreach (DynamicObject element in e.DataEntitys)
            {
                #region 实体内容
                // FSrcDB and FUpDB are reference fields; their "Id" values are the data-centre IDs
                // used below to look up connection info for the source and the compared database.
                var srcdb = (element["FSrcDB"] as DynamicObject)["Id"];
                var updb = (element["FUpDB"] as DynamicObject)["Id"];
                var billno = element["BillNo"].ToString().Trim();

                var srcinfo = ServiceFactory.GetDataCenterService(this.Context).GetDataCenterInfoForDBConnect(srcdb.ToString().Trim());
                var upinfo = ServiceFactory.GetDataCenterService(this.Context).GetDataCenterInfoForDBConnect(updb.ToString().Trim());
                // The second argument marks the scheme's side: 0 (the default) for the source and
                // 1 for the compared database. FomatDBSheme returns null if the data-centre lookup
                // returned null.
                var srcsheme = FomatDBSheme(srcinfo);
                var upsheme = FomatDBSheme(upinfo, 1);
                CompareContext cpctx = new CompareContext();
                //数据源方案
                cpctx.DbSourceSheme = srcsheme;
                //比较方案
                cpctx.DbCompareSheme = upsheme;
                cpctx.CompareOption = new CompareOption();
                // Attaching SetProcessinfo lets the compare engine report progress into the bill's
                // FProcessinfo and FRemarks columns while it runs on the background task.
                cpctx.SetProcessInfo += SetProcessinfo;
                cpctx.BillNo = billno;
                // These three metadata tables are set before FormateCpOption runs. That method
                // fills the other option fields and lists, but it leaves MetaTables as it is.
                cpctx.CompareOption.MetaTables = new List<string>();
                cpctx.CompareOption.MetaTables.Add("T_META_OBJECTTYPE");
                cpctx.CompareOption.MetaTables.Add("T_META_CONVERTRULE");
                cpctx.CompareOption.MetaTables.Add("T_BF_WRITEBACKRULE");
                // FormateCpOption returns early without setting any flags if the bill row or its
                // FID is missing. In that case the options keep their default values.
                FormateCpOption(cpctx, billno);
                #endregion
                //开始前验证标记
                var sql = $"SELECT FSTATUS FROM T_BOS_DBCOMPARE  WHERE FBILLNO=@FBILLNO";
                // The bill's current status is read only after the options are built. So the check
                // below rejects a restart even though the option queries have already run.
                var objs = DBUtils.ExecuteDynamicObject(Context, sql,null,null, System.Data.CommandType.Text, new SqlParam("@FBILLNO", KDDbType.String, billno));
                var statusobj = objs.FirstOrDefault();
                var status = statusobj["FSTATUS"].ToString().Trim();
                // Status "2" is written by StartCompare when a run begins and "4" when it
                // finishes. Both block a new start. Status "3" (failed) and any other value let
                // the comparison start again.
                if (status == "2" || status == "4")
                {
                    throw new KDBusinessException("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", ResManager.LoadKDString("比较中或已完成的任务无法再启动，若需启动，请重置任务状态", "00215142000004951", SubSystemType.BOS, new object[0]));
                }
                //异步操作，启动比较线程
                var cts = new CancellationTokenSource();
                // The comparison runs on a separate task, so the operation returns at once. Its
                // outcome can be seen only through the bill's status, remark and progress columns.
                Task.Factory.StartNew(() => { StartCompare(cpctx, billno, cts); });

                // Any earlier token registered for this bill number is replaced, so a cancel
                // request looks up the source of the latest run. The run's finally block removes
                // the entry again.
                CommonInfo.cancelDic.Remove(billno);
                CommonInfo.cancelDic.Add(billno, cts);

            }
        }

        /// <summary>
        /// Progress handler for one bill. It writes the percentage and a remark line to
        /// T_BOS_DBCOMPARE, and it ignores calls whose progress is zero or negative.
        /// </summary>
        private void SetProcessinfo(int process, string msg, string err, string billNo)
        {
            if (process > 0)
            {
                // When err is present, the remark joins the two texts with "---". For example, msg
                // "step" and err "timeout" give "step---timeout". An empty err leaves msg alone.
                var e = new SqlParam[] {
                 new SqlParam("@FProcessinfo",KDDbType.Int32,process)
                ,new SqlParam("@FBILLNO",KDDbType.String,billNo)
                ,new SqlParam("@FRemarks",KDDbType.String,string.IsNullOrEmpty(err) ? msg : msg + "---" + err)
                };
                var updatesql = $@"UPDATE T_BOS_DBCOMPARE SET FProcessinfo=@FProcessinfo,FRemarks=@FRemarks WHERE FBILLNO=@FBILLNO";
                DBUtils.Execute(this.Context, updatesql, e);

            }
        }

        /// <summary>
        /// Runs one comparison from start to end on the background task. It marks the bill as
        /// running, clears old results, runs DBItemsCompare, writes each result and its details,
        /// then records success. Failures record status 3. Cancellation only logs.
        /// </summary>
        public void StartCompare(CompareContext cpctx, string billno, CancellationTokenSource canceltokenSource)
        {
            try
            {
                #region 开始比较标识
                // Marks the run as started: status "2", start time now, difference total 0 and
                // no-difference flag "0". This overwrites whatever the previous run left.
                var parameter = new SqlParam[] {
                new SqlParam("@FSTATUS",KDDbType.String,"2")
               ,new SqlParam("@FSTARTDATE",KDDbType.DateTime,DateTime.Now)
               ,new SqlParam("@FDIFFTOTAL",KDDbType.Int32,0)
               ,new SqlParam("@FISDIFF",KDDbType.String,"0")
               ,new SqlParam("@FBILLNO",KDDbType.String,billno)
               };
                var sql = $@"UPDATE T_BOS_DBCOMPARE SET FSTATUS=@FSTATUS,FSTARTDATE=@FSTARTDATE,FDIFFTOTAL=@FDIFFTOTAL,FISDIFF=@FISDIFF WHERE FBILLNO=@FBILLNO";
                DBUtils.Execute(this.Context, sql, parameter);
                #endregion

                //删除记录
                var deletesqls = new List<SqlObject>(){
                           new SqlObject( "DELETE FROM T_BOS_DBCOMPARERETCOUNT WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)",new SqlParam("@FBILLNO",KDDbType.String, billno)),
                           new SqlObject( "DELETE FROM T_BOS_DBCOMPARERETDETAIL WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)",new SqlParam("@FBILLNO",KDDbType.String, billno)),
                           new SqlObject( "DELETE FROM T_BOS_DBCOMPARERETMETA WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)",new SqlParam("@FBILLNO",KDDbType.String, billno)),
                           new SqlObject( "DELETE FROM T_BOS_DBCOMPARESTRUCT WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)",new SqlParam("@FBILLNO",KDDbType.String, billno))
                    };
                // The child tables go first because their rows are found through FIDs that are
                // still listed in T_BOS_DBCOMPARERETS. Deleting the parent rows first would leave
                // the old child rows unreachable and undeleted.
                DBUtils.ExecuteBatch(this.Context, deletesqls);
                DBUtils.Execute(this.Context, $@"DELETE FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO", new SqlParam("@FBILLNO", KDDbType.String, billno));



                // Results are sorted by DestTable. If the engine did not mark the context
                // completed, its ProcessInfo text becomes the exception message, and the outer
                // catch stores that text as FREMARKS with status 3.
                var cp = new DBItemsCompare(cpctx);
                var listResult = cp.StartCompare().OrderBy(item => item.DestTable).ToList();
                if (!cpctx.IsCompleted)
                {
                    throw new Exception(cpctx.ProcessInfo);
                }
                //取消任务判断
                canceltokenSource.Token.ThrowIfCancellationRequested();

                // Cancellation is checked once, after the engine returns and before anything is
                // written. A cancel requested later does not stop the result writing below.
                foreach (var item in listResult)
                {
                    // Each result item gets its own statement list and error handling. A failure
                    // in one item is logged and the loop goes on with the next item. Batches
                    // already flushed for the failed item stay in the database.
                    var resultlst = new List<SqlObject>();
                    try
                    {
                        #region 结果集
                        // A new key is taken from the T_BOS_DBCOMPARERETS sequence. The struct,
                        // count, detail and meta rows below store it as FID to link back to this
                        // result row.
                        var fid = ServiceFactory.GetDBService(this.Context).GetSequenceInt64(this.Context, "T_BOS_DBCOMPARERETS", 1).First();
                        var parasResult = new List<SqlParam>();
                        // FTBLOST is "1" when both tables exist, "2" when the source name carries
                        // the missing marker, and "3" when the destination does. If both carry it,
                        // the destination check runs last, so "3" wins.
                        var countFlag = "1";
                        if (item.SourceTable.Contains("缺失"))
                        {
                            countFlag = "2";
                        }
                        if (item.DestTable.Contains("缺失"))
                        {
                            countFlag = "3";
                        }
                        // The stored table name comes from the source side unless that side is
                        // empty or marked missing. Any text from the first "(" on is cut off. For
                        // example, "T_A(x)" is stored as "T_A".
                        var tname = string.IsNullOrEmpty(item.SourceTable) || item.SourceTable.Contains("缺失") ? item.DestTable : item.SourceTable;
                        if (tname.Contains("("))
                        {
                            tname = tname.Substring(0, tname.IndexOf("("));
                        }
                        parasResult.Add(new SqlParam("@FID", KDDbType.Int64, fid));
                        parasResult.Add(new SqlParam("@FBILLNO", KDDbType.String, billno));
                        parasResult.Add(new SqlParam("@FTABLENAME", KDDbType.String, tname));
                        // A value of "2" means the check was switched off in the options.
                        // Otherwise "1" means differences were found and "0" means none. For the
                        // detail flag, DetailCompare false gives "2", and true with an empty
                        // detail list gives "0".
                        parasResult.Add(new SqlParam("@FISDETAILDIFF", KDDbType.String, cpctx.CompareOption.DetailCompare ? item.DataDetailDiffentLst.Count > 0 ? "1" : "0" : "2"));
                        // The PK flag is "1" only when the PkLost text contains the marker 主键缺失.
                        // Otherwise it is "0".
                        parasResult.Add(new SqlParam("@FISPKLOST", KDDbType.String, item.PkLost.Contains("主键缺失") ? "1" : "0"));
                        parasResult.Add(new SqlParam("@FISSTRUCTDIFF", KDDbType.String, cpctx.CompareOption.FieldIgnore ? "2" : (item.FieldDifferentLst.Count > 0 ? "1" : "0")));
                        parasResult.Add(new SqlParam("@FISDATACOUNTDIFF", KDDbType.String, cpctx.CompareOption.DataIgnore ? "2" : (item.DataDifferentLst.Count > 0 ? "1" : "0")));
                        parasResult.Add(new SqlParam("@FISMETADIFF", KDDbType.String, cpctx.CompareOption.MetaIgnore ? "2" : (item.MetaDifferentLst.Count > 0 ? "1" : "0")));
                        parasResult.Add(new SqlParam("@FTBLOST", KDDbType.String, countFlag));
                        parasResult.Add(new SqlParam("@FRISKLEVEL", KDDbType.String, (int)item.RiskLevel));
                        var sqlResult = "INSERT INTO  T_BOS_DBCOMPARERETS  (FID,FBILLNO,FTABLENAME,FISDETAILDIFF,FISPKLOST,FISSTRUCTDIFF,FISDATACOUNTDIFF,FISMETADIFF,FTBLOST,FRISKLEVEL) " +
                            "VALUES (@FID,@FBILLNO,@FTABLENAME,@FISDETAILDIFF,@FISPKLOST,@FISSTRUCTDIFF,@FISDATACOUNTDIFF,@FISMETADIFF,@FTBLOST,@FRISKLEVEL)";
                        resultlst.Add(new SqlObject(sqlResult, parasResult));


                        // Each field difference gets its own key from the T_BOS_DBCOMPARESTRUCT
                        // sequence as FEntryID. Missing texts become empty strings.
                        foreach (var fieldinfo in item.FieldDifferentLst)
                        {
                            var fieldID = ServiceFactory.GetDBService(this.Context).GetSequenceInt64(this.Context, "T_BOS_DBCOMPARESTRUCT", 1).First();
                            var fieldparasResult = new List<SqlParam>();
                            fieldparasResult.Add(new SqlParam("@FID", KDDbType.Int64, fid));
                            fieldparasResult.Add(new SqlParam("@FEntryID", KDDbType.Int64, fieldID));
                            fieldparasResult.Add(new SqlParam("@FSRCNAME", KDDbType.String, fieldinfo.SourceName ?? ""));
                            fieldparasResult.Add(new SqlParam("@FSRCFPROP", KDDbType.String, fieldinfo.SouceValue ?? ""));
                            fieldparasResult.Add(new SqlParam("@FSRCFKEYS", KDDbType.String, fieldinfo.SourceKeys ?? ""));
                            fieldparasResult.Add(new SqlParam("@FUPFNAME", KDDbType.String, fieldinfo.DestName ?? ""));
                            fieldparasResult.Add(new SqlParam("@FUPFPROP", KDDbType.String, fieldinfo.DestValue ?? ""));
                            fieldparasResult.Add(new SqlParam("@FUPFKEYS", KDDbType.String, fieldinfo.DestKeys ?? ""));

                            var sqlDetail = "INSERT INTO T_BOS_DBCOMPARESTRUCT (FID,FEntryID,FSRCNAME,FSRCFPROP,FSRCFKEYS,FUPFNAME,FUPFPROP,FUPFKEYS) " +
                                "VALUES (@FID,@FEntryID,@FSRCNAME,@FSRCFPROP,@FSRCFKEYS,@FUPFNAME,@FUPFPROP,@FUPFKEYS)";
                            resultlst.Add(new SqlObject(sqlDetail, fieldparasResult));
                            // Statements are flushed once the list holds more than 1000. For
                            // example, a result row plus 1000 field rows makes 1001, which
                            // triggers a flush, and the rest is written by the final batch.
                            if (resultlst.Count > 1000)
                            {
                                DBUtils.ExecuteBatch(this.Context, resultlst);
                                resultlst.Clear();
                            }
                        }
                        //数据量差异
                        foreach (var datainfo in item.DataDifferentLst)
                        {
                            // This loop stores the row counts per table for the two databases,
                            // keyed under the same parent FID. It uses the same flush threshold.
                            var dataID = ServiceFactory.GetDBService(this.Context).GetSequenceInt64(this.Context, "T_BOS_DBCOMPARERETCOUNT", 1).First();
                            var dataparasResult = new List<SqlParam>();
                            dataparasResult.Add(new SqlParam("@FID", KDDbType.Int64, fid));
                            dataparasResult.Add(new SqlParam("@FEntryID", KDDbType.Int32, dataID));
                            dataparasResult.Add(new SqlParam("@FTBNAME", KDDbType.String, string.IsNullOrEmpty(item.SourceTable) && !item.SourceTable.Contains("缺失") ? item.DestTable : item.SourceTable));
                            dataparasResult.Add(new SqlParam("@FSRCTBCOUNT", KDDbType.Int32, datainfo.SourceCount));
                            dataparasResult.Add(new SqlParam("@FUPTBCOUNT", KDDbType.Int32, datainfo.DestCount));
                            var sqlData = "INSERT INTO T_BOS_DBCOMPARERETCOUNT (FID,FEntryID,FTBNAME,FSRCTBCOUNT,FUPTBCOUNT) VALUES(@FID,@FEntryID,@FTBNAME,@FSRCTBCOUNT,@FUPTBCOUNT)";
                            resultlst.Add(new SqlObject(sqlData, dataparasResult));
                            if (resultlst.Count > 1000)
                            {
                                DBUtils.ExecuteBatch(this.Context, resultlst);
                                resultlst.Clear();
                            }
                        }


                        //数据比较
                        foreach (var detail in item.DataDetailDiffentLst)
                        {
                            // Each row-level value difference stores the key and the field text
                            // from both sides. Null values become empty strings.
                            var dataID = ServiceFactory.GetDBService(this.Context).GetSequenceInt64(this.Context, "T_BOS_DBCOMPARERETDETAIL", 1).First();
                            var dataparasResult = new List<SqlParam>();
                            dataparasResult.Add(new SqlParam("@FID", KDDbType.Int64, fid));
                            dataparasResult.Add(new SqlParam("@FEntryID", KDDbType.Int64, dataID));
                            dataparasResult.Add(new SqlParam("@FSRCKEY", KDDbType.String, detail.SourceKey ?? ""));
                            dataparasResult.Add(new SqlParam("@FSRCFIELD", KDDbType.String, detail.SourceValue ?? ""));
                            dataparasResult.Add(new SqlParam("@FUPKEY", KDDbType.String, detail.DestKey ?? ""));
                            dataparasResult.Add(new SqlParam("@FUPFIELD", KDDbType.String, detail.DestValue ?? ""));
                            var sqlData = "INSERT INTO T_BOS_DBCOMPARERETDETAIL (FID,FEntryID,FSRCKEY,FSRCFIELD,FUPKEY,FUPFIELD) VALUES (@FID,@FEntryID,@FSRCKEY,@FSRCFIELD,@FUPKEY,@FUPFIELD)";
                            resultlst.Add(new SqlObject(sqlData, dataparasResult));
                            if (resultlst.Count > 1000)
                            {
                                DBUtils.ExecuteBatch(this.Context, resultlst);
                                resultlst.Clear();
                            }
                        }

                        //元数据对比
                        foreach (var metainfo in item.MetaDifferentLst)
                        {
                            // Each metadata difference stores the identifiers, versions, XML
                            // digests and kernel XML for both sides, along with naming and message
                            // texts.
                            var dataID = ServiceFactory.GetDBService(this.Context).GetSequenceInt64(this.Context, "T_BOS_DBCOMPARERETMETA", 1).First();
                            var dataparasResult = new List<SqlParam>();
                            dataparasResult.Add(new SqlParam("FID", KDDbType.Int64, fid));
                            dataparasResult.Add(new SqlParam("FEntryID", KDDbType.Int64, dataID));
                            dataparasResult.Add(new SqlParam("FSRCUNICODE", KDDbType.String, metainfo.SourceKey ?? ""));
                            dataparasResult.Add(new SqlParam("FSRCVERSION", KDDbType.String, metainfo.SourceVersion ?? ""));
                            dataparasResult.Add(new SqlParam("FUPUNICODE", KDDbType.String, metainfo.DestKey ?? ""));
                            dataparasResult.Add(new SqlParam("FUPVERSION", KDDbType.String, metainfo.DestVersion ?? ""));
                            dataparasResult.Add(new SqlParam("FBILLNAME", KDDbType.String, metainfo.BillName ?? ""));
                            // Kernel XML is bound as an Xml-typed parameter, while the other meta
                            // fields are bound as strings.
                            dataparasResult.Add(new SqlParam("FDESTKERNELXML", KDDbType.Xml, metainfo.DestKernelXml ?? ""));
                            dataparasResult.Add(new SqlParam("FDESTXMLMD5", KDDbType.String, metainfo.DestXmlMD5 ?? ""));
                            dataparasResult.Add(new SqlParam("FMETATYPE", KDDbType.String, metainfo.MetaType ?? ""));
                            dataparasResult.Add(new SqlParam("FMETATYPENAME", KDDbType.String, metainfo.MetaTypeName ?? ""));
                            dataparasResult.Add(new SqlParam("FMSG", KDDbType.String, metainfo.Msg ?? ""));
                            dataparasResult.Add(new SqlParam("FNAME", KDDbType.String, metainfo.Name ?? ""));
                            dataparasResult.Add(new SqlParam("FSOURCEKERNELXML", KDDbType.Xml, metainfo.SourceKernelXml ?? ""));
                            dataparasResult.Add(new SqlParam("FSOURCEXMLMD5", KDDbType.String, metainfo.SourceXmlMD5 ?? ""));
                            dataparasResult.Add(new SqlParam("FSUBSYSTEMNAME", KDDbType.String, metainfo.SubSystemName ?? ""));
                            dataparasResult.Add(new SqlParam("FTOPCLASSNAME", KDDbType.String, metainfo.TopClassName ?? ""));
                            var sqlData = @"INSERT INTO T_BOS_DBCOMPARERETMETA (FID,FEntryID,FSRCUNICODE,FSRCVERSION,FUPUNICODE,FUPVERSION,FBILLNAME,FDESTKERNELXML,FDESTXMLMD5,FMETATYPE,FMETATYPENAME,FMSG,FNAME,FSOURCEKERNELXML,FSOURCEXMLMD5,FSUBSYSTEMNAME,FTOPCLASSNAME) 
                              VALUES (@FID,@FEntryID,@FSRCUNICODE,@FSRCVERSION,@FUPUNICODE,@FUPVERSION,@FBILLNAME,@FDESTKERNELXML,@FDESTXMLMD5,@FMETATYPE,@FMETATYPENAME,@FMSG,@FNAME,@FSOURCEKERNELXML,@FSOURCEXMLMD5,@FSUBSYSTEMNAME,@FTOPCLASSNAME)";
                            resultlst.Add(new SqlObject(sqlData, dataparasResult));
                            if (resultlst.Count > 1000)
                            {
                                DBUtils.ExecuteBatch(this.Context, resultlst);
                                resultlst.Clear();
                            }
                        }
                        // The final flush writes whatever is left below the threshold, including
                        // the parent result row when there were no detail rows at all.
                        if (resultlst.Count > 0)
                        {
                            DBUtils.ExecuteBatch(this.Context, resultlst);
                        }

                        #endregion

                    }
                    catch (Exception ex)
                    {
                        // The log entry holds the serialized result item and the pending
                        // statements, so the rows that were not stored can be traced.
                        Logger.Error("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", string.Format(ResManager.LoadKDString("数据对比结果入库异常:{0}", "00215142000005442", SubSystemType.BOS, new object[0]), KDObjectConverter.SerializeObject(item)), new Exception($"{ex.Message}:{KDObjectConverter.SerializeObject(resultlst)}"));
                    }
                }
                #region 比较成功
                // Success status "4" is written even if some items failed to store. FDIFFTOTAL
                // counts every result returned by the engine, and FISDIFF is "1" whenever that
                // count is above zero.
                var updateparamresult = new SqlParam[] {
                     new SqlParam("@FSTATUS",KDDbType.String,"4")
                    ,new SqlParam("@FISDIFF",KDDbType.String,listResult.Count>0?"1":"0")
                    ,new SqlParam("@FDIFFTOTAL",KDDbType.Int32,listResult.Count)
                    ,new SqlParam("@FENDDATE",KDDbType.DateTime,DateTime.Now)
                    ,new SqlParam("@FREMARKS",KDDbType.String,"数据比较完成")
                    ,new SqlParam("@FBILLNO",KDDbType.String,billno)
                };
                var updatesqlResult = $@"UPDATE T_BOS_DBCOMPARE SET FSTATUS=@FSTATUS ,FISDIFF=@FISDIFF,FDIFFTOTAL=@FDIFFTOTAL,FENDDATE=@FENDDATE,FREMARKS=@FREMARKS WHERE FBILLNO=@FBILLNO";
                DBUtils.Execute(this.Context, updatesqlResult, updateparamresult);
                #endregion
                // A final progress of 100 is written, which also replaces FRemarks with the
                // completion text.
                SetProcessinfo(100, ResManager.LoadKDString("数据比较完成", "00215142000004957", SubSystemType.BOS, new object[0]), "", billno);

            }
            catch (Exception ex)
            {
                // A cancelled run is only logged. The bill keeps the status "2" written at the
                // start and is not moved to 3 or 4.
                if (ex is OperationCanceledException)
                {
                    Logger.Info("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", string.Format(ResManager.LoadKDString("当前比较任务已取消：{0}", "00215142000004956", SubSystemType.BOS, new object[0]), billno));

                }
                else
                {
                    Logger.Error("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", ResManager.LoadKDString("数据中心比较异常", "00215142000005443", SubSystemType.BOS, new object[0]), ex);
                    #region 比较异常
                    // Failure resets the difference fields, sets status "3" so the bill can be
                    // started again, and stores the exception message as the remark.
                    var updateparamresultErr = new SqlParam[] {
                     new SqlParam("@FSTATUS",KDDbType.String,"3")
                    ,new SqlParam("@FISDIFF",KDDbType.String,"0")
                    ,new SqlParam("@FDIFFTOTAL",KDDbType.Int32,0)
                    ,new SqlParam("@FENDDATE",KDDbType.DateTime,DateTime.Now)
                    ,new SqlParam("@FREMARKS",KDDbType.String,ex.Message)
                    ,new SqlParam("@FBILLNO",KDDbType.String,billno)
                };
                    var updatesqlErr = $@"UPDATE T_BOS_DBCOMPARE SET FSTATUS=@FSTATUS ,FISDIFF=@FISDIFF,FDIFFTOTAL=@FDIFFTOTAL,FENDDATE=@FENDDATE,FREMARKS=@FREMARKS WHERE FBILLNO=@FBILLNO";
                    DBUtils.Execute(this.Context, updatesqlErr, updateparamresultErr);
                    #endregion

                }

            }
            finally
            {
                // The finally block runs on success, failure and cancellation alike. It disposes
                // the token source and removes the bill's entry from cancelDic.
                canceltokenSource.Dispose();
                CommonInfo.cancelDic.Remove(billno);
            }
        }

        /// <summary>
        /// 格式化比较方案         
        /// </summary>
        /// <param name="cpctx"></param>
        /// <param name="billno"></param>
        public void FormateCpOption(CompareContext cpctx, string billno)
        {
            // Reads the bill's option row, then its four child option tables by FID, and maps them
            // onto cpctx.CompareOption.
            var dtsql = $"SELECT * FROM T_BOS_DBCOMPARE TBOPTION  WHERE FBILLNO=@FBILLNO";
            var dtobj = DBUtils.ExecuteDynamicObject(Context, dtsql, null, null, System.Data.CommandType.Text, new SqlParam("@FBILLNO", KDDbType.String, billno)).FirstOrDefault();
            // No matching bill or an empty FID leaves CompareOption with only what the caller set.
            if (dtobj == null)
            {
                return;
            }
            var fid = dtobj["FID"].ToString().Trim();
            if (string.IsNullOrEmpty(fid))
            {
                return;
            }
            var sqlignorfield = $"SELECT * FROM  T_BOS_DBCOMPAREIGTB AS TBIGTB WHERE   FID=@FID";
            var sqlSpecialTB = $"SELECT * FROM  T_BOS_DBCOMPARESPTB AS TBSPTB WHERE   FID=@FID";
            var sqlignorDT = $"SELECT * FROM T_BOS_DBCOMPAREIGDT AS TBIGDET WHERE FID=@FID";
            var sqlSpecialDT = $"SELECT * FROM T_BOS_DBCOMPARESPDT AS TBSPDET WHERE FID=@FID";

            // The four child tables hold ignored tables and fields, special tables, ignored detail
            // tables and special detail tables, all linked to the bill's FID.
            var dtignore_tbfield = DBUtils.ExecuteDynamicObject(Context, sqlignorfield, null, null, System.Data.CommandType.Text, new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(fid)));
            var dtSpecial_TBField = DBUtils.ExecuteDynamicObject(Context, sqlSpecialTB, null, null, System.Data.CommandType.Text, new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(fid)));
            var dtignore_dt = DBUtils.ExecuteDynamicObject(Context, sqlignorDT, null, null, System.Data.CommandType.Text, new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(fid)));
            var dtSpecial_DT = DBUtils.ExecuteDynamicObject(Context, sqlSpecialDT, null, null, System.Data.CommandType.Text, new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(fid)));



            // The check columns are stored as integers. A value of 0 in FCKFIELD, FCKMETA or
            // FCKDATACOUNT turns that check off, while FCKDATADETAIL and FCKISSINGLE turn their
            // option on only at 1. Text that is not a number makes int.Parse throw.
            cpctx.CompareOption.FieldIgnore = int.Parse(dtobj["FCKFIELD"].ToString().Trim()) == 0;
            cpctx.CompareOption.MetaIgnore = int.Parse(dtobj["FCKMETA"].ToString().Trim()) == 0;
            cpctx.CompareOption.DetailCompare = int.Parse(dtobj["FCKDATADETAIL"].ToString().Trim()) == 1;
            cpctx.CompareOption.DataIgnore = int.Parse(dtobj["FCKDATACOUNT"].ToString().Trim()) == 0;
            cpctx.CompareOption.IsSingel = int.Parse(dtobj["FCKISSINGLE"].ToString().Trim()) == 1;
            // The thread count is taken as stored, with no range check.
            cpctx.CompareOption.ThreadNum = int.Parse(dtobj["FTHREADNUM"].ToString().Trim());

            // These queries list user tables and views whose names start with T_, V_ or CMK_, one
            // for SQL Server and one for Oracle. The ESCAPE '/' makes the underscore literal
            // instead of a single-character wildcard.
            cpctx.CompareOption.SqlSeverTable = $"SELECT ID,NAME FROM SysObjects Where (XType='U' or xtype='V')  AND (Name Like 'T/_%' ESCAPE '/' OR  Name Like 'V/_%' ESCAPE '/' OR Name Like 'CMK/_%' ESCAPE '/')";
            cpctx.CompareOption.OracleTable = $"select -1 AS ID,TABLE_NAME AS NAME from user_tab_comments WHERE (TABLE_TYPE='TABLE' OR TABLE_TYPE='VIEW') AND (TABLE_NAME LIKE 'T/_%'  ESCAPE '/'  OR TABLE_NAME LIKE 'V/_%'  ESCAPE '/' OR TABLE_NAME LIKE 'CMK/_%'  ESCAPE '/')";

            // Fresh lists are created so that the lambdas below can search lists that already
            // exist while they are being filled.
            cpctx.CompareOption.IgnoreField = new List<TableInfo>();
            cpctx.CompareOption.IgnoreTable = new List<TableInfo>();
            cpctx.CompareOption.SpecialTables = new List<TableInfo>();
            cpctx.CompareOption.IgnoreDetail = new List<TableInfo>();
            cpctx.CompareOption.SpecialDetail = new List<TableInfo>();

            // Rows that have a field name become per-table field lists. Select is lazy and
            // List.AddRange adds each yielded item before pulling the next, so the lookup sees
            // tables added earlier in this pass, and several rows for one table merge into one
            // TableInfo.
            cpctx.CompareOption.IgnoreField.AddRange(
                dtignore_tbfield.Select(
                item =>
                {
                    if (!string.IsNullOrEmpty(item["FIGFIELDNAME"].ToString().Trim()))
                    {
                        // When the table is already present, the field is appended to the existing
                        // entry and null is returned, which the Where filter drops.
                        var existitem = cpctx.CompareOption.IgnoreField.FirstOrDefault(itemexist => itemexist.Name == item["FIGTBNAME"].ToString().Trim());
                        if (existitem != null)
                        {
                            existitem.FieldList.Add(item["FIGFIELDNAME"].ToString().Trim());
                            return null;
                        }

                        return new TableInfo() { Name = item["FIGTBNAME"].ToString().Trim(), FieldList = new List<string>() { item["FIGFIELDNAME"].ToString().Trim() } };
                    }

                    return null;
                })
                .Where(selectitem => selectitem != null));

            // A second pass over the same rows collects whole-table ignores: rows with a table
            // name but no field name. A table named twice is added only once.
            cpctx.CompareOption.IgnoreTable.AddRange(dtignore_tbfield.Select(item =>
            {
                if (!string.IsNullOrEmpty(item["FIGTBNAME"].ToString().Trim()) && string.IsNullOrEmpty(item["FIGFIELDNAME"].ToString().Trim()))
                {

                    var existitem = cpctx.CompareOption.IgnoreTable.FirstOrDefault(itemexist => itemexist.Name == item["FIGTBNAME"].ToString().Trim());
                    if (existitem != null)
                    {
                        return null;
                    }
                    return new TableInfo() { Name = item["FIGTBNAME"].ToString().Trim(), FieldList = new List<string>() };
                }

                return null;
            }).Where(selectitem => selectitem != null));

            // Each non-empty FSPNAME becomes a special table with an empty field list. Duplicates
            // are not merged here.
            cpctx.CompareOption.SpecialTables.AddRange(
                dtSpecial_TBField.Select(
                item =>
                {
                    if (!string.IsNullOrEmpty(item["FSPNAME"].ToString().Trim()))
                    {
                        return new TableInfo() { Name = item["FSPNAME"].ToString().Trim(), FieldList = new List<string>() };
                    }

                    return null;
                })
                .Where(selectitem => selectitem != null));

            // Tables listed for ignoring in detail comparison are copied by name with empty field
            // lists. Empty names are skipped.
            cpctx.CompareOption.IgnoreDetail.AddRange(
                dtignore_dt.Select(
                item =>
                {
                    if (!string.IsNullOrEmpty(item["FIGTNAME"].ToString().Trim()))
                    {
                        return new TableInfo() { Name = item["FIGTNAME"].ToString().Trim(), FieldList = new List<string>() };
                    }

                    return null;
                })
                .Where(selectitem => selectitem != null));

            // Tables that get special detail handling are copied the same way from FSPDTTB.
            cpctx.CompareOption.SpecialDetail.AddRange(
                dtSpecial_DT.Select(
                item =>
                {
                    if (!string.IsNullOrEmpty(item["FSPDTTB"].ToString().Trim()))
                    {
                        return new TableInfo() { Name = item["FSPDTTB"].ToString().Trim(), FieldList = new List<string>() };
                    }

                    return null;
                })
                .Where(selectitem => selectitem != null));
        }

        /// <summary>
        /// 格式化数据库方案
        /// </summary>
        /// <param name="dcinfo"></param>
        public DBCompareSheme FomatDBSheme(AbstarctDataCenterInfo dcinfo, int dbSource = 0)
        {
            // Copies one data centre's connection info into a DBCompareSheme. It returns null when
            // no info was found, so callers receive null rather than an empty scheme.
            DBCompareSheme sheme = new Kingdee.BOS.App.DBCompare.Model.DBCompareSheme();
            if (dcinfo != null)
            {
                sheme.ID = dcinfo.DataCenterID;
                sheme.DBType = dcinfo.DatabaseType;
                sheme.Name = dcinfo.DataCenterName.ToString();
                // dbSource tags the side of the comparison, and the caller passes 1 for the
                // compared database.
                sheme.DBSource = dbSource;
                sheme.ServerName = dcinfo.ServerInstance;
                // DBName is filled from the data centre's User value, and Port is left as an empty
                // string.
                sheme.DBName = dcinfo.User;
                sheme.Psw = dcinfo.Password;
                sheme.Port = "";
                sheme.DataCenterinfo = dcinfo;
            }
            else
            {
                return null;
            }
            return sheme;
        }
    }
}
