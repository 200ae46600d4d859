using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.CDP.ServicePlugIn.Example;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingdee.BOS.CDP.Tests
{
    /// <summary>A fresh folder with the management database (the shipped schemas), two data centers and the web root,
    /// and a host that drives the plug-ins as the start does.</summary>
    public class Site
    {
        /// <summary>
        /// Schema and rows shared by both data centers; dc2 gets Changes run on top of it, so each
        /// difference in the tests comes from Changes.
        /// </summary>
        public const string DataCenter = @"
CREATE TABLE T_ORDER (FID INTEGER NOT NULL PRIMARY KEY, FQTY INTEGER NOT NULL DEFAULT 0);
INSERT INTO T_ORDER VALUES (1, 10), (2, 20);
CREATE TABLE T_META_OBJECTTYPE (FID VARCHAR(36) NOT NULL PRIMARY KEY, FVERSION VARCHAR(30), FKERNELXML TEXT);
INSERT INTO T_META_OBJECTTYPE VALUES ('SAL_SaleOrder', '1.0', '<Form/>');
CREATE TABLE T_SAME (FID INTEGER NOT NULL PRIMARY KEY);
CREATE TABLE T_ONLY1 (FID INTEGER NOT NULL PRIMARY KEY);
CREATE TABLE T_KEY (FID INTEGER NOT NULL PRIMARY KEY);";

        /// <summary>dc2 against dc1: T_ORDER has a new column, a changed and a new row; the metadata a new version;
        /// T_ONLY1 is missing, T_ONLY2 new, and T_KEY has lost its primary key.</summary>
        public const string Changes = @"
ALTER TABLE T_ORDER ADD COLUMN FMEMO VARCHAR(255);
UPDATE T_ORDER SET FQTY = 25 WHERE FID = 2;
INSERT INTO T_ORDER (FID, FQTY) VALUES (3, 30);
UPDATE T_META_OBJECTTYPE SET FVERSION = '1.1';
DROP TABLE T_ONLY1;
CREATE TABLE T_ONLY2 (FID INTEGER NOT NULL PRIMARY KEY);
DROP TABLE T_KEY;
CREATE TABLE T_KEY (FID INTEGER);";

        /// <summary>
        /// A new folder per Site, so tests never share database files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cdp-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Output = new StringWriter();
        public readonly Host Host;

        public Site(string data = "")
        {
            // The web root and its upload folder must exist before the host is built over them.
            Directory.CreateDirectory(Path.Combine(Folder, "web", "FileUpLoadServices", "UploadFiles"));
            // DCX is registered with gone.db, which is never created here; the test for a data
            // center that cannot be opened relies on that.
            Run(File("main.db"), Schema("Kingdee.BOS.CDP.ServicePlugIn.sql") + Schema("Kingdee.BOS.Stubs.sql") + @"
INSERT INTO T_BAS_DATACENTER (FDATACENTERID, FNAME, FDBFILE) VALUES ('DC1', 'dc1', 'dc1.db'), ('DC2', 'dc2', 'dc2.db'), ('DCX', 'gone', 'gone.db');" + data);
            Run(File("dc1.db"), DataCenter);
            Run(File("dc2.db"), DataCenter + Changes);
            Host = new Host(File("main.db"), File("web"), Output);
        }

        public string File(string name) => Path.Combine(Folder, name);

        /// <summary>
        /// The .sql schemas are read from the test output folder, so they must be copied there on
        /// build.
        /// </summary>
        private static string Schema(string name) => System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));

        /// <summary>A compare bill; options are FCKFIELD, FCKMETA, FCKDATADETAIL, FCKDATACOUNT (1 compares).</summary>
        public static string Bill(int id, string billNo, string srcDb, string upDb, string status = "1", string options = "1, 1, 1, 1", string upName = " ")
            => $@"
INSERT INTO T_BOS_DBCOMPARE (FID, FBILLNO, FSRCDB, FUPDB, FDBUPNAME, FSITETYPE, FDBUPTYPE, FCKFIELD, FCKMETA, FCKDATADETAIL, FCKDATACOUNT, FSTATUS)
VALUES ({id}, '{billNo}', '{srcDb}', '{upDb}', '{upName}', 20, 2, {options}, '{status}');";

        /// <summary>
        /// The whole batch runs in one ExecuteNonQuery, so a string may hold several statements.
        /// </summary>
        public static void Run(string file, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + file))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs the operations, waits for the compares, and gives the lines printed.</summary>
        public string[] Operate(params string[] lines)
        {
            foreach (var line in lines)
            {
                Host.Execute(line);
            }
            // Finish waits for the compares, so lines they print are in Output before it is read.
            Host.Finish();
            return Output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        public List<string[]> Rows(string sql)
        {
            var rows = new List<string[]>();
            using (var connection = new SqliteConnection("Data Source=" + File("main.db")))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns a NULL (DBNull) into an empty string, which is
                        // why absent sides compare as "".
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i))).ToArray());
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Throws if no bill has that number.
        /// </summary>
        public string Status(string billNo) => Rows($"SELECT FSTATUS FROM T_BOS_DBCOMPARE WHERE FBILLNO='{billNo}'")[0][0];

        /// <summary>Each stored table of the bill: FTABLENAME, then FISDETAILDIFF FISPKLOST FISSTRUCTDIFF FISDATACOUNTDIFF FISMETADIFF FTBLOST FRISKLEVEL.</summary>
        public Dictionary<string, string> Results(string billNo)
            => Rows($"SELECT FTABLENAME, FISDETAILDIFF||FISPKLOST||FISSTRUCTDIFF||FISDATACOUNTDIFF||FISMETADIFF||FTBLOST||FRISKLEVEL FROM T_BOS_DBCOMPARERETS WHERE FBILLNO='{billNo}'")
                .ToDictionary(row => row[0], row => row[1]);
    }
}
