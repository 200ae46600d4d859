/*
 * Runs a comparison between a data center's database and an upgrade package file for each saved
 * comparison bill, then stores the outcome in the T_BOS_DBCOMPARE tables. After the operation's
 * transaction, each bill's source data center and upgrade file are turned into two DBCompareSheme
 * objects. The bill's option and filter tables are loaded into a CompareContext, and the
 * comparison is started on a background task. StartCompare reports progress through
 * Cpctx_SetProcessInfo and clears the bill's earlier results before writing new ones. It sets the
 * bill status to 2 while running, 4 when finished and 3 on failure, and shares a cancellation
 * token with other code through CommonInfo.cancelDic under the bill number.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.DBCompare;
using Kingdee.BOS.App.DBCompare.Business;
using Kingdee.BOS.App.DBCompare.Model;
using Kingdee.BOS.App.DBCompare.ViewModel;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Kingdee.BOS.CDP.ServicePlugIn
{
    /// <summary>
    /// Operation service plug-in that compares a data center against an upgrade package, always in
    /// base-comparison mode (IsCpWithBase is set true for every bill).
    /// </summary>
    [Description("基板本数据比较")]
    public class CDPDBCpServiceBasePlugin : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 执行完成
        /// </summary>
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            // Each selected bill starts its own independent comparison task. An exception thrown
            // for one bill stops the loop, so bills after it are not started.
            foreach (DynamicObject item in e.DataEntitys)
            {
                // FSrcDB is a reference field, and its Id is the data center id used to look up
                // the connection information.
                var dbupid = (item["FSrcDB"] as DynamicObject)["Id"];
                var billno = item["BillNo"].ToString().Trim();
                //数据库连接带版本信息
                var dctresult = ServiceFactory.GetDataCenterService("").GetDataCenterInfoForDBConnect(dbupid.ToString().Trim());
                //基板数据库options
                var dbbase = FomatDBSheme(dctresult, 0);
                //升级版的options

                var dboptionsupgrade = new DBCompareSheme();
                // The upgrade side is read from a file, not a live database: DBType is File, and
                // ServerName is the full path of "<FDBUpName>.ver" in the upload folder.
                var dbupname = item["FDBUpName"].ToString();
                dboptionsupgrade.AccVersion = dbupname;
                // An FSiteType value of 10 selects the online cloud type, and any other value
                // selects a private database.
                dboptionsupgrade.CloudType = int.Parse(item["FSiteType"].ToString()) == 10 ? CloudType.Onlinedb : CloudType.PrivateDB;
                // FDBUpType must hold an integer that casts to a DatabaseType member, and it is
                // parsed without a fallback.
                dboptionsupgrade.DataType = (Kingdee.BOS.App.DBCompare.Model.DatabaseType)int.Parse(item["FDBUpType"].ToString());
                // DBSource 1 marks the upgrade side, while the base scheme built by FomatDBSheme
                // gets DBSource 0.
                dboptionsupgrade.DBSource = 1;
                dboptionsupgrade.DBType = Kingdee.BOS.App.DBCompare.Model.DatabaseType.File;
                dboptionsupgrade.Name = dbupname + ".ver";
                dboptionsupgrade.ServerName = GetUpgradeFilePath(dbupname);
                CompareContext cpctx = new CompareContext();
                cpctx.DbSourceSheme = dbbase;
                cpctx.DbCompareSheme = dboptionsupgrade;
                // CompareOption has to exist before FormateCpOption runs, because that method
                // writes flags and lists straight into it.
                cpctx.CompareOption = new CompareOption();
                // Progress events from the comparison engine are written to the bill row by
                // Cpctx_SetProcessInfo.
                cpctx.SetProcessInfo += Cpctx_SetProcessInfo;
                cpctx.BillNo = billno;
                cpctx.IsCpWithBase = true;
                // Only these three metadata tables are given to the engine as MetaTables.
                cpctx.CompareOption.MetaTables = new List<string>() { "T_META_OBJECTTYPE", "T_META_CONVERTRULE", "T_BF_WRITEBACKRULE" };
                FormateCpOption(cpctx, billno);
                // The status is read after the options are loaded but before any task is started,
                // so a rejected bill has no side effects beyond the reads.
                var fstatussql = string.Format("SELECT FSTATUS FROM T_BOS_DBCOMPARE  WHERE FBILLNO=@FBILLNO");
                var data = DBUtils.ExecuteDynamicObject(base.Context, fstatussql, paramList: new SqlParam[] { new SqlParam("@FBILLNO", KDDbType.String, billno) }).FirstOrDefault();
                var fstatus = data["FSTATUS"].ToString().Trim();
                // Status 2 is written by StartCompare when a run begins and 4 when it finishes.
                // Either value blocks a restart until the status is reset. Status 3 (failed) and
                // any other value may start again.
                if (fstatus == "2" || fstatus == "4")
                {
                    throw new KDBusinessException("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", ResManager.LoadKDString("比较中或已完成的任务无法再启动，若需启动，请重置任务状态", "00215142000004951", SubSystemType.BOS));
                }
                // The token source is owned by the background task, which disposes it and removes
                // it from cancelDic in its finally block.
                CancellationTokenSource cts = new CancellationTokenSource();
                // The task is fire-and-forget, so this method returns without waiting. Any failure
                // is handled inside StartCompare.
                Task.Factory.StartNew(() => StartCompare(cpctx, billno, cts));

                // Removing before adding replaces any stale entry for the same bill number, so
                // other code can find this run's token by bill number to cancel it.
                CommonInfo.cancelDic.Remove(billno);
                CommonInfo.cancelDic.Add(billno, cts);
            }
        }

        /// <summary>
        /// Builds the full path of the upgrade file "&lt;dbupname&gt;.ver" in the
        /// FileUpLoadServices\UploadFiles folder of the web application. It needs
        /// HttpContext.Current, so it depends on being called within a web request.
        /// </summary>
        private static string GetUpgradeFilePath(string dbupname)
        {
            // The upload folder is normalised to end with exactly one separator, so the prefix
            // test below cannot match a sibling folder such as "UploadFilesX".
            var uploadDir = Path.GetFullPath(HttpContext.Current.Server.MapPath(@"FileUpLoadServices\UploadFiles\")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments. A name like "..\x" therefore gives a path
            // outside the upload folder, which fails the check below.
            var filePath = Path.GetFullPath(Path.Combine(uploadDir, dbupname + ".ver"));
            // The comparison ignores case, in line with Windows paths.
            if (!filePath.StartsWith(uploadDir, StringComparison.OrdinalIgnoreCase))
            {
                // Rejects any name whose resolved path leaves the upload folder.
                throw new KDBusinessException("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", "升级包文件名无效：" + dbupname);
            }
            return filePath;
        }

        /// <summary>
        /// Progress callback that writes the percentage and a remark onto the bill's row. Calls
        /// with a process value of 0 or less are ignored. When err is non-empty, the remark becomes
        /// msg + "---" + err, for example "step---timeout".
        /// </summary>
        private void Cpctx_SetProcessInfo(int process, string msg, string err, string billNo)
        {
            if (process > 0)
            {
                var sqlparam = new SqlParam[]{
                new SqlParam("@FProcessinfo",KDDbType.Int32,process),
                new SqlParam("@FBILLNO",KDDbType.String,billNo),
                new SqlParam("@FRemarks",KDDbType.String,string.IsNullOrEmpty(err)? msg: msg+"---"+err),
                };
                // Only the progress and remark columns change here, and status is left to
                // StartCompare.
                var sql = string.Format("UPDATE T_BOS_DBCOMPARE SET FProcessinfo=@FProcessinfo,FRemarks=@FRemarks WHERE FBILLNO=@FBILLNO");
                DBUtils.Execute(base.Context, sql, sqlparams: sqlparam);
            }
        }
        /// <summary>
        /// 比较
        /// </summary>
        public void StartCompare(CompareContext cpctx, string billno, CancellationTokenSource canceltokenSource)
        {
            // Every outcome of the run ends in one of three places: the status-4 update on
            // success, the status-3 update on error, or only a log line on cancellation.
            try
            {
                // Marks the bill as running (status 2), records the start time and resets the
                // difference total and flag before any work.
                var sqlparam = new SqlParam[]{
                new SqlParam("@FSTATUS",KDDbType.String,"2"),
                new SqlParam("@FBILLNO",KDDbType.String,billno),
                new SqlParam("@FSTARTDATE",KDDbType.String,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new SqlParam("@FDIFFTOTAL",KDDbType.String,"0"),
                new SqlParam("@FISDIFF",KDDbType.String,"0")};

                var sql = string.Format("UPDATE T_BOS_DBCOMPARE SET FSTATUS=@FSTATUS,FSTARTDATE=@FSTARTDATE,FDIFFTOTAL=@FDIFFTOTAL,FISDIFF=@FISDIFF WHERE FBILLNO=@FBILLNO");
                DBUtils.Execute(base.Context, sql, sqlparams: sqlparam);
                //清空数据
                List<SqlObject> clearsqls = new List<SqlObject>() { new SqlObject("DELETE FROM T_BOS_DBCOMPARERETCOUNT WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)", new SqlParam("@FBILLNO", KDDbType.String, billno)),
                                                                new SqlObject("DELETE FROM T_BOS_DBCOMPARERETDETAIL WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)", new SqlParam("@FBILLNO", KDDbType.String, billno)),
                                                                new SqlObject("DELETE FROM T_BOS_DBCOMPARERETMETA WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)", new SqlParam("@FBILLNO", KDDbType.String, billno)),
                                                                new SqlObject("DELETE FROM T_BOS_DBCOMPARESTRUCT WHERE FID IN( SELECT FID FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO)", new SqlParam("@FBILLNO", KDDbType.String, billno))};
                // The four child tables are cleared first, because their rows are found through
                // the FID of this bill's T_BOS_DBCOMPARERETS rows. If the parent rows were deleted
                // first, these subqueries would match nothing and the old child rows would remain.
                DBUtils.ExecuteBatch(base.Context, clearsqls);
                DBUtils.Execute(base.Context, "DELETE FROM T_BOS_DBCOMPARERETS WHERE FBILLNO=@FBILLNO", new SqlParam("@FBILLNO", KDDbType.String, billno));
                var checkservice = new DBItemsCompare(cpctx);

                // Runs the comparison synchronously on this background thread. The table results
                // are sorted by DestTable, so rows are inserted in table-name order.
                var result = checkservice.StartCompare().OrderBy(item=>item.DestTable).ToList();


                // An incomplete run is turned into an exception carrying the engine's ProcessInfo,
                // which the outer catch records as status 3 with that text as the remark.
                if (!cpctx.IsCompleted)
                {
                    throw new Exception(cpctx.ProcessInfo);
                }
                // Cancellation is checked only here, after the comparison and before any results
                // are written. A cancel that arrives later does not stop the inserts.
                canceltokenSource.Token.ThrowIfCancellationRequested();
                //插入比较结果
                foreach (TableReuslt item in result)
                {
                    //每条记录事务
                    var sqlobjs = new List<SqlObject>();
                    // Each table result is written separately. A failure is logged and skipped, so
                    // the other tables are still stored.
                    try
                    {
                        // Each table result gets a new FID from the T_BOS_DBCOMPARERETS sequence,
                        // and all of its child rows point to that FID.
                        var rootid = ServiceFactory.GetDBService(base.Context).GetSequenceInt64(base.Context, "T_BOS_DBCOMPARERETS", 1).First();
                        var sqlparams = new List<SqlParam>();
                        // FTBLOST takes one of four values. 1 means the table exists on both
                        // sides. 2 means the source side is marked with the text 缺失 (missing). 3
                        // means the dest side is marked. 4 replaces 3 in base-comparison mode. If
                        // both sides carry the marker, the dest check runs last and wins.
                        var tblost = "1";
                        if (item.SourceTable.Contains("缺失"))
                        {
                            tblost = "2";
                        }
                        if (item.DestTable.Contains("缺失"))
                        {
                            tblost = "3";
                            if (cpctx.IsCpWithBase)
                            {
                                tblost = "4";
                            }
                        }
                        // The stored name is the source table unless that is empty or marked
                        // missing, in which case the dest table is used.
                        var tbname = string.IsNullOrEmpty(item.SourceTable) || item.SourceTable.Contains("缺失") ? item.DestTable : item.SourceTable;
                        // Anything from the first "(" onward is cut, so "T_A(x)" is stored as
                        // "T_A". That bare name is also what the lookup in tableCompareResults
                        // matches.
                        if (tbname.Contains("("))
                        {
                            tbname = tbname.Substring(0, tbname.IndexOf("("));
                        }
                        sqlparams.Add(new SqlParam("@FID", KDDbType.String, rootid));
                        sqlparams.Add(new SqlParam("@FBILLNO", KDDbType.String, billno));
                        sqlparams.Add(new SqlParam("@FTABLENAME", KDDbType.String, tbname));
                        // FISDETAILDIFF is "2" when detail comparison is off. Otherwise it is "1"
                        // if detail differences exist and "0" if not.
                        sqlparams.Add(new SqlParam("@FISDETAILDIFF", KDDbType.String, cpctx.CompareOption.DetailCompare ? (item.DataDetailDiffentLst.Count > 0 ? "1" : "0") : "2"));
                        // The match is case-insensitive. If no entry is found, misstype stays 0.
                        var tableresult = cpctx.tableCompareResults.FirstOrDefault(tbresult => tbresult.TableName.Equals(tbname, StringComparison.OrdinalIgnoreCase));
                        var misstype = 0;
                        if (tableresult != null)
                        {
                            misstype = (int)tableresult.MissType;

                            // In base-comparison mode, a miss type of 2 is stored as 4, in the
                            // same way that FTBLOST maps 3 to 4.
                            if (misstype == 2)
                            {
                                if (cpctx.IsCpWithBase)
                                {
                                    misstype = 4;
                                }
                            }
                        }
                        sqlparams.Add(new SqlParam("@FISPKLOST", KDDbType.String, misstype));
                        // The structure, count and meta flags share one encoding: "2" means that
                        // check was switched off, "1" means differences were found and "0" means
                        // none were found.
                        sqlparams.Add(new SqlParam("@FISSTRUCTDIFF", KDDbType.String, cpctx.CompareOption.FieldIgnore ? "2" : (item.FieldDifferentLst.Count > 0 ? "1" : "0")));
                        sqlparams.Add(new SqlParam("@FISDATACOUNTDIFF", KDDbType.String, cpctx.CompareOption.DataIgnore ? "2" : (item.DataDifferentLst.Count > 0 ? "1" : "0")));
                        sqlparams.Add(new SqlParam("@FISMETADIFF", KDDbType.String, cpctx.CompareOption.MetaIgnore ? "2" : (item.MetaDifferentLst.Count > 0 ? "1" : "0")));
                        sqlparams.Add(new SqlParam("@FTBLOST", KDDbType.String, tblost));
                        sqlparams.Add(new SqlParam("@FRISKLEVEL", KDDbType.String, (int)item.RiskLevel));

                        var structsql = "INSERT INTO  T_BOS_DBCOMPARERETS  (FID,FBILLNO,FTABLENAME,FISDETAILDIFF,FISPKLOST,FISSTRUCTDIFF,FISDATACOUNTDIFF,FISMETADIFF,FTBLOST,FRISKLEVEL) VALUES (@FID,@FBILLNO,@FTABLENAME,@FISDETAILDIFF,@FISPKLOST,@FISSTRUCTDIFF,@FISDATACOUNTDIFF,@FISMETADIFF,@FTBLOST,@FRISKLEVEL)";
                        // The parent insert is the first statement queued, so in every batch it
                        // runs ahead of the child rows that refer to its FID.
                        sqlobjs.Add(new SqlObject(structsql, sqlparams));

                        if (item.FieldDifferentLst.Count > 0)
                        {
                            foreach (FieldReuslt field in item.FieldDifferentLst)
                            {
                                // Each child row takes its own sequence value, so a table with
                                // many differences makes one sequence call per row.
                                var rootentryid = ServiceFactory.GetDBService(base.Context).GetSequenceInt64(base.Context, "T_BOS_DBCOMPARESTRUCT", 1).First();
                                var sqlparams1 = new List<SqlParam>();
                                sqlparams1.Add(new SqlParam("@FID", KDDbType.String, rootid));
                                sqlparams1.Add(new SqlParam("@FEntryID", KDDbType.String, rootentryid));
                                sqlparams1.Add(new SqlParam("@FSRCNAME", KDDbType.String, field.SourceName ?? ""));
                                sqlparams1.Add(new SqlParam("@FSRCFPROP", KDDbType.String, field.SouceValue ?? ""));
                                sqlparams1.Add(new SqlParam("@FSRCFKEYS", KDDbType.String, field.SourceKeys ?? ""));
                                sqlparams1.Add(new SqlParam("@FUPFNAME", KDDbType.String, field.DestName ?? ""));
                                sqlparams1.Add(new SqlParam("@FUPFPROP", KDDbType.String, field.DestValue ?? ""));
                                sqlparams1.Add(new SqlParam("@FUPFKEYS", KDDbType.String, field.DestKeys ?? ""));
                                var structsqlentry = "INSERT INTO T_BOS_DBCOMPARESTRUCT (FID,FEntryID,FSRCNAME,FSRCFPROP,FSRCFKEYS,FUPFNAME,FUPFPROP,FUPFKEYS) VALUES (@FID,@FEntryID,@FSRCNAME,@FSRCFPROP,@FSRCFKEYS,@FUPFNAME,@FUPFPROP,@FUPFKEYS)";
                                sqlobjs.Add(new SqlObject(structsqlentry, sqlparams1));
                                // The queue is flushed once it passes 1000 statements, giving
                                // batches of 1001. Whatever remains is flushed after all four
                                // loops. If a later batch fails, earlier batches for the same
                                // table have already run.
                                if (sqlobjs.Count > 1000)
                                {
                                    DBUtils.ExecuteBatch(base.Context, sqlobjs);
                                    sqlobjs.Clear();
                                }
                            }
                        }
                        // One row-count difference row is written for each DataResult, holding the
                        // source and upgrade counts.
                        if (item.DataDifferentLst.Count > 0)
                        {
                            foreach (DataResult count in item.DataDifferentLst)
                            {
                                var rootentryid = ServiceFactory.GetDBService(base.Context).GetSequenceInt64(base.Context, "T_BOS_DBCOMPARERETCOUNT", 1).First();
                                var sqlparams1 = new List<SqlParam>();
                                sqlparams1.Add(new SqlParam("@FID", KDDbType.String, rootid));
                                sqlparams1.Add(new SqlParam("@FEntryID", KDDbType.String, rootentryid));
                                sqlparams1.Add(new SqlParam("@FTBNAME", KDDbType.String, string.IsNullOrEmpty(item.SourceTable) && !item.SourceTable.Contains("缺失") ? item.DestTable : item.SourceTable));
                                sqlparams1.Add(new SqlParam("@FSRCTBCOUNT", KDDbType.String, count.SourceCount));
                                sqlparams1.Add(new SqlParam("@FUPTBCOUNT", KDDbType.String, count.DestCount));
                                var structsqlentry = "INSERT INTO T_BOS_DBCOMPARERETCOUNT (FID,FEntryID,FTBNAME,FSRCTBCOUNT,FUPTBCOUNT) VALUES(@FID,@FEntryID,@FTBNAME,@FSRCTBCOUNT,@FUPTBCOUNT)";
                                sqlobjs.Add(new SqlObject(structsqlentry, sqlparams1));
                                if (sqlobjs.Count > 1000)
                                {
                                    DBUtils.ExecuteBatch(base.Context, sqlobjs);
                                    sqlobjs.Clear();
                                }
                            }
                        }
                        // One row is written for each detail difference, holding the key and value
                        // on each side.
                        if (item.DataDetailDiffentLst.Count > 0)
                        {
                            foreach (DetailResult detail in item.DataDetailDiffentLst)
                            {
                                var rootentryid = ServiceFactory.GetDBService(base.Context).GetSequenceInt64(base.Context, "T_BOS_DBCOMPARERETDETAIL", 1).First();
                                var sqlparams1 = new List<SqlParam>();
                                sqlparams1.Add(new SqlParam("@FID", KDDbType.String, rootid));
                                sqlparams1.Add(new SqlParam("@FEntryID", KDDbType.String, rootentryid));
                                sqlparams1.Add(new SqlParam("@FSRCKEY", KDDbType.String, detail.SourceKey ?? ""));
                                sqlparams1.Add(new SqlParam("@FSRCFIELD", KDDbType.String, detail.SourceValue ?? ""));
                                sqlparams1.Add(new SqlParam("@FUPKEY", KDDbType.String, detail.DestKey ?? ""));
                                sqlparams1.Add(new SqlParam("@FUPFIELD", KDDbType.String, detail.DestValue ?? ""));
                                var detailsql = "INSERT INTO T_BOS_DBCOMPARERETDETAIL (FID,FEntryID,FSRCKEY,FSRCFIELD,FUPKEY,FUPFIELD) VALUES (@FID,@FEntryID,@FSRCKEY,@FSRCFIELD,@FUPKEY,@FUPFIELD)";
                                sqlobjs.Add(new SqlObject(detailsql, sqlparams1));
                                if (sqlobjs.Count > 1000)
                                {
                                    DBUtils.ExecuteBatch(base.Context, sqlobjs);
                                    sqlobjs.Clear();
                                }
                            }
                        }
                        // One row is written for each metadata difference, holding the unique key
                        // and version on each side.
                        if (item.MetaDifferentLst.Count > 0)
                        {
                            foreach (MetaResult meta in item.MetaDifferentLst)
                            {
                                var rootentryid = ServiceFactory.GetDBService(base.Context).GetSequenceInt64(base.Context, "T_BOS_DBCOMPARERETMETA", 1).First();
                                var sqlparams1 = new List<SqlParam>();
                                sqlparams1.Add(new SqlParam("FID", KDDbType.String, rootid));
                                sqlparams1.Add(new SqlParam("FEntryID", KDDbType.String, rootentryid));
                                sqlparams1.Add(new SqlParam("FSRCUNICODE", KDDbType.String, meta.SourceKey ?? ""));
                                sqlparams1.Add(new SqlParam("FSRCVERSION", KDDbType.String, meta.SourceVersion ?? ""));
                                sqlparams1.Add(new SqlParam("FUPUNICODE", KDDbType.String, meta.DestKey ?? ""));
                                sqlparams1.Add(new SqlParam("FUPVERSION", KDDbType.String, meta.DestVersion ?? ""));
                                var metasql = "INSERT INTO T_BOS_DBCOMPARERETMETA (FID,FEntryID,FSRCUNICODE,FSRCVERSION,FUPUNICODE,FUPVERSION) VALUES (@FID,@FEntryID,@FSRCUNICODE,@FSRCVERSION,@FUPUNICODE,@FUPVERSION)";
                                sqlobjs.Add(new SqlObject(metasql, sqlparams1));
                                if (sqlobjs.Count > 1000)
                                {
                                    DBUtils.ExecuteBatch(base.Context, sqlobjs);
                                    sqlobjs.Clear();
                                }
                            }
                        }
                        // Sends the statements left over after the last 1000-statement flush,
                        // which may be the whole list for a small table.
                        if (sqlobjs.Count > 0)
                        {
                            DBUtils.ExecuteBatch(base.Context, sqlobjs);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The log entry holds the serialised table result and the queued
                        // statements, so the failing rows can be identified afterwards.
                        Logger.Error("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", string.Format(ResManager.LoadKDString("数据对比结果入库异常:{0}", "00215142000005442", SubSystemType.BOS), KDObjectConverter.SerializeObject(item)), new Exception($"{ex.Message}:{ KDObjectConverter.SerializeObject(sqlobjs)}"));
                        continue;
                    }
                }
                //回写状态
                var endsqlparam = new SqlParam[]{
                new SqlParam("@FSTATUS",KDDbType.String,"4"),
                new SqlParam("@FISDIFF",KDDbType.String,result.Count>0?"1":"0"),
                new SqlParam("@FDIFFTOTAL",KDDbType.String,result.Count),
                new SqlParam("@FENDDATE",KDDbType.String,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new SqlParam("@FBILLNO",KDDbType.String,billno),
                new SqlParam("@FREMARKS",KDDbType.String,"数据比较完成"),
                };
                // Marks the bill finished (status 4). FDIFFTOTAL is the number of table results,
                // not the number of detail rows, and FISDIFF is "1" when at least one table result
                // exists.
                var endsql = string.Format("UPDATE T_BOS_DBCOMPARE SET FSTATUS=@FSTATUS ,FISDIFF=@FISDIFF,FDIFFTOTAL=@FDIFFTOTAL,FENDDATE=@FENDDATE,FREMARKS=@FREMARKS WHERE FBILLNO=@FBILLNO");
                DBUtils.Execute(base.Context, endsql, sqlparams: endsqlparam);
                // A final progress value of 100 overwrites the remark with the completion message.
                Cpctx_SetProcessInfo(100, ResManager.LoadKDString("数据比较完成", "00215142000004957", SubSystemType.BOS), "",billno);

            }
            catch (Exception ex)
            {
                // A cancelled run is only logged. The bill row keeps the status 2 written at the
                // start of the run.
                if (ex is OperationCanceledException)
                {
                    Logger.Info("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", string.Format(ResManager.LoadKDString("当前比较任务已取消：{0}", "00215142000004956", SubSystemType.BOS), billno));
                }
                else
                {
                    Logger.Error("CDPDBCompareServicePlugIn.AfterExecuteOperationTransaction", ResManager.LoadKDString("数据中心比较异常", "00215142000005443", SubSystemType.BOS), ex);
                    // Any other failure, including an incomplete comparison, sets status 3, resets
                    // the difference fields and stores the exception message as the remark.
                    var sqlparam = new SqlParam[]{
                new SqlParam("@FSTATUS",KDDbType.String,"3"),
                new SqlParam("@FISDIFF",KDDbType.String,"0"),
                new SqlParam("@FDIFFTOTAL",KDDbType.String,"0"),
                new SqlParam("@FENDDATE",KDDbType.String,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new SqlParam("@FBILLNO",KDDbType.String,billno),
                new SqlParam("@FREMARKS",KDDbType.String,ex.Message)
                };
                    var sql = string.Format("UPDATE T_BOS_DBCOMPARE SET FSTATUS=@FSTATUS ,FISDIFF=@FISDIFF,FDIFFTOTAL=@FDIFFTOTAL,FENDDATE=@FENDDATE,FREMARKS=@FREMARKS WHERE FBILLNO=@FBILLNO");
                    DBUtils.Execute(base.Context, sql, sqlparams: sqlparam);
                }
            }
            finally
            {
                // 释放
                canceltokenSource.Dispose();
                // 从字典中移除
                CommonInfo.cancelDic.Remove(billno);
            }
        }


        /// <summary>
        /// Loads the bill's option row and its four filter tables into cpctx.CompareOption. If the
        /// option row is missing or its FID is empty, the method returns early and the options keep
        /// their constructor defaults.
        /// </summary>
        public void FormateCpOption(CompareContext cpctx, string billno)
        {
            var optionsql = string.Format("SELECT * FROM T_BOS_DBCOMPARE TBOPTION  WHERE FBILLNO=@FBILLNO");
            var data = DBUtils.ExecuteDynamicObject(base.Context, optionsql, paramList: new SqlParam[] { new SqlParam("@FBILLNO", KDDbType.String, billno) }).FirstOrDefault();
            if (data == null)
            {
                return;
            }
            var FID = data["FID"].ToString().Trim();
            if (string.IsNullOrEmpty(FID))
            {
                return;
            }
            var igtbsql = string.Format("SELECT * FROM  T_BOS_DBCOMPAREIGTB AS TBIGTB WHERE   FID=@FID");
            var sptbsql = string.Format("SELECT * FROM  T_BOS_DBCOMPARESPTB AS TBSPTB WHERE   FID=@FID");
            var igdetsql = string.Format("SELECT * FROM T_BOS_DBCOMPAREIGDT AS TBIGDET WHERE FID=@FID");
            var spdetsql = string.Format("SELECT * FROM T_BOS_DBCOMPARESPDT AS TBSPDET WHERE FID=@FID");
            var igtbdata = DBUtils.ExecuteDynamicObject(base.Context, igtbsql, paramList: new SqlParam[] { new SqlParam("@FID", KDDbType.String, FID) });
            var sptbdata = DBUtils.ExecuteDynamicObject(base.Context, sptbsql, paramList: new SqlParam[] { new SqlParam("@FID", KDDbType.String, FID) });
            var igdetdata = DBUtils.ExecuteDynamicObject(base.Context, igdetsql, paramList: new SqlParam[] { new SqlParam("@FID", KDDbType.String, FID) });
            var spdetdata = DBUtils.ExecuteDynamicObject(base.Context, spdetsql, paramList: new SqlParam[] { new SqlParam("@FID", KDDbType.String, FID) });
            // A check column of 0 turns the matching check into an ignore. The detail and
            // single-mode columns work the other way round, where 1 turns the option on. Every
            // column must contain an integer.
            cpctx.CompareOption.FieldIgnore = int.Parse(data["FCKFIELD"].ToString().Trim()) == 0;
            cpctx.CompareOption.MetaIgnore = int.Parse(data["FCKMETA"].ToString().Trim()) == 0;
            cpctx.CompareOption.DetailCompare = int.Parse(data["FCKDATADETAIL"].ToString().Trim()) == 1;
            cpctx.CompareOption.DataIgnore = int.Parse(data["FCKDATACOUNT"].ToString().Trim()) == 0;
            cpctx.CompareOption.IsSingel = int.Parse(data["FCKISSINGLE"].ToString().Trim()) == 1;
            cpctx.CompareOption.ThreadNum = int.Parse(data["FTHREADNUM"].ToString().Trim());
            cpctx.CompareOption.IgnoreField = new List<TableInfo>();
            cpctx.CompareOption.IgnoreTable = new List<TableInfo>();
            cpctx.CompareOption.SpecialTables = new List<TableInfo>();
            cpctx.CompareOption.IgnoreDetail = new List<TableInfo>();
            cpctx.CompareOption.SpecialDetail = new List<TableInfo>();

            // IgnoreField comes from the ignore rows that name a field, grouped by table, with the
            // fields of each table merged. For example, rows (T_A,F1), (T_A,F2) and (T_B,"") give
            // T_A with fields F1 and F2.
            cpctx.CompareOption.IgnoreField.AddRange((from item in igtbdata
                                                      select new TableInfo()
                                                      { Name = string.IsNullOrEmpty(item["FIGFIELDNAME"].ToString().Trim()) ? null : item["FIGTBNAME"].ToString().Trim(), FieldList = string.IsNullOrEmpty(item["FIGFIELDNAME"].ToString().Trim()) ? null : new List<string>() { item["FIGFIELDNAME"].ToString().Trim() } }).Where(x => x.Name != null).GroupBy(x => x.Name).Select(group => new TableInfo
                                                      {
                                                          Name = group.Key,
                                                          FieldList = group.SelectMany(x => x.FieldList).ToList() // 合并字段列表
                                                      }).ToList());
            // IgnoreTable comes from the ignore rows that name a table but no field, with
            // duplicates removed. In the same example it gets T_B only.
            cpctx.CompareOption.IgnoreTable.AddRange((from item in igtbdata
                                                      select new TableInfo { Name = string.IsNullOrEmpty(item["FIGTBNAME"].ToString().Trim()) || !string.IsNullOrEmpty(item["FIGFIELDNAME"].ToString().Trim()) ? null : item["FIGTBNAME"].ToString().Trim(), FieldList = new List<string>() }).Where(x => !string.IsNullOrEmpty(x.Name)).GroupBy(x => x.Name).Select(group => group.First()).ToList());
            // Special tables and the two detail lists keep every row with a non-empty name, and
            // duplicates are not removed.
            cpctx.CompareOption.SpecialTables.AddRange((from item in sptbdata
                                                        select new TableInfo { Name = string.IsNullOrEmpty(item["FSPNAME"].ToString().Trim()) ? null : item["FSPNAME"].ToString().Trim(), FieldList = new List<string>() }).Where(x => x.Name != null).ToList());
            cpctx.CompareOption.IgnoreDetail.AddRange((from item in igdetdata
                                                       select new TableInfo { Name = string.IsNullOrEmpty(item["FIGTNAME"].ToString().Trim()) ? null : item["FIGTNAME"].ToString().Trim(), FieldList = new List<string>() }).Where(x => x.Name != null).ToList());
            cpctx.CompareOption.SpecialDetail.AddRange((from item in spdetdata
                                                        select new TableInfo { Name = string.IsNullOrEmpty(item["FSPDTTB"].ToString().Trim()) ? null : item["FSPDTTB"].ToString().Trim(), FieldList = new List<string>() }).Where(x => x.Name != null).ToList());

        }
        /// <summary>
        /// Copies a data center's connection details into a comparison scheme, with dbSource
        /// marking the side (0 for the base). It returns null when no data center information was
        /// found.
        /// </summary>
        public DBCompareSheme FomatDBSheme(AbstarctDataCenterInfo dcinfo, int dbSource = 0)
        {
            DBCompareSheme sheme = new DBCompareSheme();
            if (dcinfo != null)
            {

                sheme.ID = dcinfo.DataCenterID;
                sheme.DBType = dcinfo.DatabaseType;
                sheme.Name = dcinfo.DataCenterName.ToString();
                sheme.DBSource = dbSource;
                sheme.ServerName = dcinfo.ServerInstance;
                sheme.DBName = dcinfo.User;
                sheme.Psw = dcinfo.Password;
                // Port is always empty, and the connection comes from ServerInstance together with
                // the attached data center information.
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
