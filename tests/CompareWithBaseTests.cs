/*
 * Checks the package compare from end to end: WithPackage writes base.ver under the upload folder,
 * each test adds compare bills that name a package, and the assertions read back what Operate
 * prints, the results stored for a bill, its status and its remarks.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Kingdee.BOS.CDP.Tests
{
    public class CompareWithBaseTests
    {
        private static Site WithPackage(string bills)
        {
            var site = new Site(bills);
            Site.Run(site.File("web/FileUpLoadServices/UploadFiles/base.ver"), Site.DataCenter + Site.Changes);
            return site;
        }

        [Fact]
        public void StartBase_StoresTheDifferencesFromTheUploadedPackage_AndFailsWhereItIsMissing()
        {
            var site = WithPackage(Site.Bill(1, "CPB", "DC1", " ", upName: "base") + Site.Bill(2, "CPM", "DC1", " ", upName: "missing"));

            // Only the first three output lines are checked; the 5 in the CPB line matches the
            // five tables expected in its stored results just below.
            Assert.Equal(new[] { "ok", "ok", "CPB\t4\t5\t数据比较完成" }, site.Operate("startbase CPB", "startbase CPM").Take(3));
            Assert.Equal(new Dictionary<string, string>
            {
                ["T_KEY"] = "0410013",
                ["T_META_OBJECTTYPE"] = "1000111",
                ["T_ONLY1"] = "0000043",
                ["T_ONLY2"] = "0000023",
                ["T_ORDER"] = "1011012"
            }, site.Results("CPB"));
            Assert.Equal("3", site.Status("CPM"));
            Assert.Contains("missing.ver", site.Rows("SELECT FREMARKS FROM T_BOS_DBCOMPARE WHERE FBILLNO='CPM'")[0][0]);
        }

        [Fact]
        public void StartBase_RefusesAPackageNameThatLeadsOutOfTheUploadFolder()
        {
            var site = WithPackage(Site.Bill(1, "CPX", "DC1", " ", upName: "../x"));

            // A name holding "../" is refused with a message that repeats it.
            Assert.Equal(new[] { "升级包文件名无效：../x", "CPX\t1\t0\t " }, site.Operate("startbase CPX"));
        }
    }
}
