/*
 * Covers the start operation end to end: a bill inserted into the main database is compared across
 * dc1 and dc2, whose differences come from Site.Changes, and the result tables are read back.
 * Other cases check refusal by status, failure with status 3 and a remark, the option flags, the
 * ignore and special lists, and a reset during a running compare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace Kingdee.BOS.CDP.Tests
{
    /// <summary>Flags of a stored table: FISDETAILDIFF FISPKLOST FISSTRUCTDIFF FISDATACOUNTDIFF FISMETADIFF FTBLOST FRISKLEVEL.</summary>
    public class StartCompareTests
    {
        [Fact]
        public void Start_StoresTheDifferencesOfTheTwoDataCenters()
        {
            var site = new Site(Site.Bill(1, "CP1", "DC1", "DC2"));

            // The 5 equals the number of tables stored below; T_SAME has no difference and is not
            // stored.
            Assert.Equal(new[] { "ok", "CP1\t4\t5\t数据比较完成" }, site.Operate("start CP1"));
            // T_ONLY1, dropped in dc2, gets 3 in the sixth flag, and T_ONLY2, created in dc2, gets
            // 2. T_KEY, recreated without a key, has the primary-key and structure flags set.
            Assert.Equal(new Dictionary<string, string>
            {
                ["T_KEY"] = "0110013",
                ["T_META_OBJECTTYPE"] = "1000111",
                ["T_ONLY1"] = "0000033",
                ["T_ONLY2"] = "0000023",
                ["T_ORDER"] = "1011012"
            }, site.Results("CP1"));
            Assert.Equal(new[] { new[] { "", "", "", "FMEMO", "VARCHAR(255)", "" } },
                site.Rows("SELECT FSRCNAME, FSRCFPROP, FSRCFKEYS, FUPFNAME, FUPFPROP, FUPFKEYS FROM T_BOS_DBCOMPARESTRUCT s JOIN T_BOS_DBCOMPARERETS r ON r.FID = s.FID WHERE FTABLENAME = 'T_ORDER'"));
            Assert.Equal(new[] { new[] { "T_ORDER", "2", "3" } }, site.Rows("SELECT FTBNAME, FSRCTBCOUNT, FUPTBCOUNT FROM T_BOS_DBCOMPARERETCOUNT"));
            // Changed row 2 pairs its source and target values, and new row 3 has an empty source
            // side.
            Assert.Equal(new[] { new[] { "2", "FID=2,FQTY=20", "2", "FID=2,FQTY=25" }, new[] { "", "", "3", "FID=3,FQTY=30" } },
                site.Rows("SELECT FSRCKEY, FSRCFIELD, FUPKEY, FUPFIELD FROM T_BOS_DBCOMPARERETDETAIL d JOIN T_BOS_DBCOMPARERETS r ON r.FID = d.FID WHERE FTABLENAME = 'T_ORDER' ORDER BY FENTRYID"));
            Assert.Equal(new[] { new[] { "SAL_SaleOrder", "1.0", "SAL_SaleOrder", "1.1", "<Form/>", "<Form/>" } },
                site.Rows("SELECT FSRCUNICODE, FSRCVERSION, FUPUNICODE, FUPVERSION, FSOURCEKERNELXML, FDESTKERNELXML FROM T_BOS_DBCOMPARERETMETA"));
        }

        [Fact]
        public void Start_IsRefusedWhileComparingOrDone()
        {
            var site = new Site(Site.Bill(2, "CP2", "DC1", "DC2", status: "2") + Site.Bill(4, "CP4", "DC1", "DC2", status: "4"));

            var lines = site.Operate("start CP2", "start CP4");

            Assert.Equal(2, lines.Count(line => line == "比较中或已完成的任务无法再启动，若需启动，请重置任务状态"));
            Assert.Equal(new[] { "2", "4" }, new[] { site.Status("CP2"), site.Status("CP4") });
            Assert.Empty(site.Rows("SELECT * FROM T_BOS_DBCOMPARERETS"));
        }

        [Fact]
        public void Start_EndsIn3WithTheReason_WhereADataCenterCantBeOpened()
        {
            // DCX is registered with a gone.db that Site never creates, and DC9 is not registered
            // at all. Both end in status 3, with different remarks.
            var site = new Site(Site.Bill(1, "CPX", "DC1", "DCX") + Site.Bill(2, "CP9", "DC9", "DC2"));

            site.Operate("start CPX", "start CP9");

            Assert.Equal("3", site.Status("CPX"));
            Assert.Contains("gone.db", site.Rows("SELECT FREMARKS FROM T_BOS_DBCOMPARE WHERE FBILLNO='CPX'")[0][0]);
            Assert.Equal(new[] { "3", "比较方案缺失：找不到数据中心" }, site.Rows("SELECT FSTATUS, FREMARKS FROM T_BOS_DBCOMPARE WHERE FBILLNO='CP9'")[0]);
        }

        [Fact]
        public void Start_Flags2ForThePartsThatTheOptionsLeaveOut()
        {
            // With every option 0, the skipped checks read 2, while primary-key loss, table loss
            // and risk are still computed (T_KEY gives 2122213). T_ORDER and T_META_OBJECTTYPE,
            // whose differences lie only in skipped checks, are not stored.
            var site = new Site(Site.Bill(1, "CP1", "DC1", "DC2", options: "0, 0, 0, 0"));

            site.Operate("start CP1");

            Assert.Equal(new Dictionary<string, string> { ["T_KEY"] = "2122213", ["T_ONLY1"] = "2022233", ["T_ONLY2"] = "2022223" }, site.Results("CP1"));
        }

        [Fact]
        public void Start_LeavesOutTheIgnoredTablesFieldsAndRows_AndComparesOnlyTheSpecialOnes()
        {
            // The second value in each list row is the bill FID. CPI ignores T_ONLY1 and the FMEMO
            // field of T_ORDER, and lists T_META_OBJECTTYPE for detail data; CPS compares only
            // T_ORDER and ignores its data.
            var site = new Site(Site.Bill(1, "CPI", "DC1", "DC2") + Site.Bill(2, "CPS", "DC1", "DC2") + @"
INSERT INTO T_BOS_DBCOMPAREIGTB VALUES (1, 1, 'T_ONLY1', ' '), (2, 1, 'T_ORDER', 'FMEMO');
INSERT INTO T_BOS_DBCOMPARESPDT VALUES (1, 1, 'T_META_OBJECTTYPE');
INSERT INTO T_BOS_DBCOMPARESPTB VALUES (1, 2, 'T_ORDER');
INSERT INTO T_BOS_DBCOMPAREIGDT VALUES (1, 2, 'T_ORDER');");

            site.Operate("start CPI", "start CPS");

            var ignoring = site.Results("CPI");
            Assert.False(ignoring.ContainsKey("T_ONLY1"));
            // With FMEMO ignored, T_ORDER loses its structure flag, and with only
            // T_META_OBJECTTYPE listed for detail data its detail flag is 0 while the count flag
            // stays 1.
            Assert.Equal("0001011", ignoring["T_ORDER"]);
            Assert.Equal("1000111", ignoring["T_META_OBJECTTYPE"]);
            Assert.Equal(new Dictionary<string, string> { ["T_ORDER"] = "0011012" }, site.Results("CPS"));
        }

        [Fact]
        public void Reset_WhileComparing_CancelsTheCompare_AndNothingIsStored()
        {
            var site = new Site(Site.Bill(1, "CP1", "DC1", "DC2"));
            using (var lockOfSource = new SqliteConnection("Data Source=" + site.File("dc1.db")))
            using (var exclusive = lockOfSource.CreateCommand())
            {
                lockOfSource.Open();
                // The exclusive transaction on dc1.db holds the compare up while the loop waits up
                // to ten seconds for status 2, so the reset lands mid-compare; the rollback then
                // releases the file.
                exclusive.CommandText = "BEGIN EXCLUSIVE";
                exclusive.ExecuteNonQuery();
                site.Host.Execute("start CP1");
                var clock = Stopwatch.StartNew();
                while (site.Status("CP1") != "2" && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Thread.Sleep(20);
                }
                site.Host.Execute("reset CP1");
                exclusive.CommandText = "ROLLBACK";
                exclusive.ExecuteNonQuery();
            }

            // Operate with no lines only waits for the compare, returning the ok of start and of
            // reset.
            Assert.Equal(new[] { "ok", "ok" }, site.Operate().Take(2));
            Assert.Equal("1", site.Status("CP1"));
            Assert.Empty(site.Rows("SELECT * FROM T_BOS_DBCOMPARERETS"));
        }
    }
}
