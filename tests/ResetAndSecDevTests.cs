/*
 * Exercises the reset operations and the secondary-development analysis through Site, which builds
 * fresh databases for each test, sends command lines to the host with Operate, and reads the main
 * database back with Rows and Status.
 */
using System.Linq;
using Xunit;

namespace Kingdee.BOS.CDP.Tests
{
    public class ResetAndSecDevTests
    {
        [Theory]
        [InlineData("reset")]
        [InlineData("resetcp")]
        public void Reset_PutsTheStatusBackTo1(string operation)
        {
            // The bill starts at status 4, and both operation names must put it back to 1. The
            // printed line gives the bill number, status 1, 0 and a blank remark.
            var site = new Site(Site.Bill(1, "CP1", "DC1", "DC2", status: "4"));

            Assert.Equal(new[] { "ok", "CP1\t1\t0\t " }, site.Operate(operation + " CP1"));
            Assert.Equal("1", site.Status("CP1"));
        }

        [Fact]
        public void AnalyzeSecDev_GivesObjectsNotFromKingdeeAndTheBasesTheyExtend_InTheUsersLocale_UnderTheNextUrlId()
        {
            var site = new Site(@"
INSERT INTO T_META_SUBSYSTEM VALUES ('SAL', 'SCM');
INSERT INTO T_META_SUBSYSTEM_L VALUES ('SAL', 2052, '销售管理'), ('SAL', 1033, 'Sales');
INSERT INTO T_META_TOPCLASS_L VALUES ('SCM', 2052, '供应链'), ('SCM', 1033, 'Supply chain');
INSERT INTO T_BOS_INSTALLEDPACKAGE VALUES ('K3CLOUD_SAL', 'kingdee'), ('ISV_PKG', 'PARTNER');
INSERT INTO T_META_OBJECTTYPE (FID, FBASEOBJECTID, FDEVTYPE, FMODELTYPEID, FSUBSYSID, FPACKAGEID) VALUES
 ('SAL_SaleOrder', ' ', 0, 100, 'SAL', 'K3CLOUD_SAL'), ('SAL_Quote', ' ', 0, 100, 'SAL', 'K3CLOUD_SAL'),
 ('ab12_SAL_SaleOrder', 'SAL_SaleOrder', 2, 100, 'SAL', NULL), ('ISV_Contract', ' ', 0, 100, 'SAL', 'ISV_PKG'),
 ('ISV_Other', ' ', 0, 999, 'SAL', 'ISV_PKG'), ('PLM_Part', ' ', 0, 100, 'SAL', NULL);
INSERT INTO T_META_OBJECTTYPE_L VALUES ('SAL_SaleOrder', 2052, '销售订单'), ('SAL_SaleOrder', 1033, 'Sales order'),
 ('ab12_SAL_SaleOrder', 2052, '销售订单扩展'), ('ISV_Contract', 2052, '合同');");

            // Running secdev twice repeats the same three lines and stores each run's rows under
            // the next FURLID, 1 then 2. SAL_Quote, ISV_Other and PLM_Part never appear, while
            // SAL_SaleOrder is kept as the base that ab12_SAL_SaleOrder extends.
            var lines = site.Operate("secdev", "secdev");

            Assert.Equal(new[] { "ISV_Contract\t合同", "SAL_SaleOrder\t销售订单", "ab12_SAL_SaleOrder\t销售订单扩展" },
                lines.Take(3).Select(line => string.Join("\t", line.Split('\t').Take(2))));
            Assert.Equal("ISV_Contract\t合同\t \t0\t0\t \tSCM\t供应链\tSAL\t销售管理", lines[0]);
            Assert.Equal(lines.Take(3), lines.Skip(3));
            Assert.Equal(new[] { "1", "1", "1", "2", "2", "2" }, site.Rows("SELECT FURLID FROM T_BOS_DIFFANALYZEMETA ORDER BY FURLID").Select(row => row[0]));
            Assert.Equal(new[] { "合同", "0", "SAL", "销售管理", "SCM", "供应链" },
                site.Rows("SELECT FNAME, FMODELTYPE, FSUBSUSTEM, FSYNAME, FTOPCLASS, FTCNAME FROM T_BOS_DIFFANALYZEMETA WHERE FURLID=2 AND FMETAID='ISV_Contract'")[0]);
        }
    }
}
