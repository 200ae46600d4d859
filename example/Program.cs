// The start: does the BOS server's part for the plug-ins, and no more.
// mono Kingdee.BOS.CDP.Example.exe <database file> <web root> < operations, one a line:
// start BILLNO, startbase BILLNO, reset BILLNO, resetcp BILLNO, secdev.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.CDP.ServicePlugIn.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The first argument is the database file and the second the web root. One Host serves
            // every line of standard input.
            var host = new Host(args[0], args[1], Console.Out);
            string line;
            // Each line is run to completion before the next is read. The loop ends at end of
            // input.
            while ((line = Console.ReadLine()) != null)
            {
                host.Execute(line);
            }
            // This runs only after input ends, so it can wait for the work that all operations
            // started.
            host.Finish();
        }
    }

    /// <summary>Runs each operation as a task of its own scheduler, so that it can wait for the compares that the plug-ins start.</summary>
    public class Host : TaskScheduler
    {
        /// <summary>
        /// These are the columns printed for each secdev row, tab-separated and in this order.
        /// </summary>
        private static readonly string[] SecDevColumns = { "FID", "FNAME", "FBASEOBJECTID", "FDEVTYPE", "FMODELTYPESUBID", "FINHERITPATH", "FTOPCLASSID", "FTOPCLASSNAME", "FSUBSYSID", "FSUBSYSNAME" };
        private readonly Context context;
        private readonly HttpContext http;
        private readonly TextWriter output;
        /// <summary>
        /// These are bill numbers in the order first named, each kept once. Finish prints their
        /// final state.
        /// </summary>
        private readonly List<string> bills = new List<string>();
        /// <summary>
        /// This holds every task queued to this scheduler, and none is ever removed. It is locked
        /// because QueueTask runs on whatever thread starts a task.
        /// </summary>
        private readonly List<Task> tasks = new List<Task>();

        public Host(string databaseFile, string webRoot, TextWriter output)
        {
            ServiceFactory.ManagementDatabase = databaseFile;
            context = new Context { DatabaseFile = databaseFile };
            // The trim and append give exactly one trailing slash, so "site" and "site//" both
            // become the full path plus "/".
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(webRoot).TrimEnd('/') + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // One request context, with empty page and query and output discarded, is shared by
            // every operation.
            http = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
            this.output = output;
        }

        public void Execute(string line)
        {
            // A null separator splits on whitespace, so a blank or all-space line does nothing.
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            try
            {
                // Running on this scheduler makes it TaskScheduler.Current inside Operate. Any
                // task started there with the default factory scheduler is queued here too, which
                // lets Finish wait for it.
                Task.Factory.StartNew(() => Operate(words), CancellationToken.None, TaskCreationOptions.None, this).Wait();
            }
            catch (AggregateException ex)
            {
                // Wait wraps the operation's exception, so only its message is printed and the
                // next line still runs.
                output.WriteLine(ex.InnerException.Message);
            }
        }

        private void Operate(string[] words)
        {
            // The task runs on a pool thread, so the request context is set each time.
            HttpContext.Current = http;
            if (words[0] == "secdev")
            {
                foreach (var row in new SecDevAnalyzeServicePlugin().AnalyzeSecDev(context))
                {
                    output.WriteLine(string.Join("\t", SecDevColumns.Select(column => row[column])));
                }
                return;
            }
            // The operation is resolved before the bill number is checked. "foo" alone reports an
            // unknown operation, while "start" alone reports no bill number.
            var plugIn = PlugIn(words[0]);
            if (words.Length < 2)
            {
                throw new ArgumentException("No bill number: " + words[0]);
            }
            // The bill is recorded before it is looked up. A bill number that does not exist is
            // still listed, but Finish prints nothing for it.
            if (!bills.Contains(words[1]))
            {
                bills.Add(words[1]);
            }
            plugIn.Context = context;
            plugIn.AfterExecuteOperationTransaction(new AfterExecuteOperationTransaction(Bill(words[1])));
            // This is printed only if the plug-in returned without throwing.
            output.WriteLine("ok");
        }

        private static AbstractOperationServicePlugIn PlugIn(string operation)
        {
            switch (operation)
            {
                case "start": return new CDPDBCompareServicePlugIn();
                case "startbase": return new CDPDBCpServiceBasePlugin();
                case "reset": return new CDPDBCompareInfoServicePlugIn();
                case "resetcp": return new CDPDBCpInfoServicePlugIn();
                default: throw new ArgumentException("Unknown operation: " + operation);
            }
        }

        /// <summary>The bill's row, as the form hands it on.</summary>
        private DynamicObject Bill(string billNo)
        {
            // The first matching row is used. No row throws, and the message is printed by
            // Execute.
            var row = Select("SELECT * FROM T_BOS_DBCOMPARE WHERE FBILLNO=@FBILLNO", billNo)
                ?? throw new ArgumentException("No bill " + billNo);
            var bill = new DynamicObject(new DynamicObjectType("BillNo", "FSrcDB", "FUpDB", "FDBUpName", "FSiteType", "FDBUpType"));
            bill["BillNo"] = row["FBILLNO"];
            // The databases go in as objects with only an Id, taken from the bill's raw column
            // values.
            bill["FSrcDB"] = DataCenter(row["FSRCDB"]);
            bill["FUpDB"] = DataCenter(row["FUPDB"]);
            bill["FDBUpName"] = row["FDBUPNAME"];
            bill["FSiteType"] = row["FSITETYPE"];
            bill["FDBUpType"] = row["FDBUPTYPE"];
            return bill;
        }

        private static DynamicObject DataCenter(object id)
        {
            var dataCenter = new DynamicObject(new DynamicObjectType("Id"));
            dataCenter["Id"] = id;
            return dataCenter;
        }

        /// <summary>
        /// The bill number is passed as a parameter, not spliced into the SQL. FirstOrDefault gives
        /// null when no row matches.
        /// </summary>
        private DynamicObject Select(string sql, string billNo)
            => DBUtils.ExecuteDynamicObject(context, sql, paramList: new SqlParam("@FBILLNO", KDDbType.String, billNo)).FirstOrDefault();

        /// <summary>Waits for the compares that were started, then prints each bill that the operations named.</summary>
        public void Finish()
        {
            try
            {
                // This waits on a snapshot that also holds the finished operation tasks. Tasks
                // queued after the snapshot is taken are not waited for.
                Task.WaitAll(GetScheduledTasks().ToArray());
            }
            catch (AggregateException)
            {
                // the operations' own errors were printed
            }
            foreach (var billNo in bills)
            {
                // Rows are re-read here, so the printed status is whatever the database holds
                // after the wait.
                var row = Select("SELECT FBILLNO, FSTATUS, FDIFFTOTAL, FREMARKS FROM T_BOS_DBCOMPARE WHERE FBILLNO=@FBILLNO", billNo);
                if (row != null)
                {
                    output.WriteLine($"{row["FBILLNO"]}\t{row["FSTATUS"]}\t{row["FDIFFTOTAL"]}\t{row["FREMARKS"]}");
                }
            }
        }

        protected override void QueueTask(Task task)
        {
            lock (tasks)
            {
                tasks.Add(task);
            }
            // Each task is recorded before it starts, so Finish cannot miss one that is already
            // running.
            ThreadPool.QueueUserWorkItem(_ => TryExecuteTask(task));
        }

        /// <summary>
        /// No task is ever run inline, so the Wait in Execute blocks until the pool thread finishes
        /// the operation.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (tasks)
            {
                // A copy is returned so that callers enumerate a stable array while more tasks are
                // queued.
                return tasks.ToArray();
            }
        }
    }
}
