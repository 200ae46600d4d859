"""Makes the example's databases in the folder given: main.db (the schemas of src/ and stubs/, two data
centers, the compare bills and some BOS metadata), the data centers' dc1.db and dc2.db, and the upgrade
package web/FileUpLoadServices/UploadFiles/base.ver (a SQLite database, like a data center's)."""
import os, sqlite3, sys

here = os.path.dirname(os.path.abspath(__file__))
out = sys.argv[1]
upload = os.path.join(out, "web", "FileUpLoadServices", "UploadFiles")
os.makedirs(upload, exist_ok=True)

def make(path, *scripts):
    if os.path.exists(path):
        os.remove(path)
    db = sqlite3.connect(path)
    for script in scripts:
        db.executescript(script)
    db.commit()
    db.close()

def read(path):
    with open(os.path.join(here, "..", path), encoding="utf-8") as f:
        return f.read()

make(os.path.join(out, "main.db"), read("src/Kingdee.BOS.CDP.ServicePlugIn.sql"), read("stubs/Kingdee.BOS.Stubs.sql"), """
INSERT INTO T_BAS_DATACENTER (FDATACENTERID, FNAME, FDBTYPE, FDBFILE) VALUES ('DC1', '生产', 2, 'dc1.db'), ('DC2', '测试', 2, 'dc2.db');
INSERT INTO T_BOS_DBCOMPARE (FID, FBILLNO, FSRCDB, FUPDB, FDBUPNAME, FSITETYPE, FDBUPTYPE, FCKFIELD, FCKMETA, FCKDATADETAIL, FCKDATACOUNT, FSTATUS)
VALUES (1, 'CP001', 'DC1', 'DC2', ' ', 0, 0, 1, 1, 1, 1, '1'),
       (2, 'CP002', 'DC1', ' ', 'base', 20, 2, 1, 1, 0, 1, '1'),
       (3, 'CP003', 'DC1', 'DC9', ' ', 0, 0, 1, 0, 0, 1, '1'),
       (4, 'CP004', 'DC1', 'DC2', ' ', 0, 0, 1, 1, 0, 1, '4');
INSERT INTO T_BOS_DBCOMPAREIGTB (FENTRYID, FID, FIGTBNAME, FIGFIELDNAME) VALUES (1, 1, 'T_LOG', ' ');
INSERT INTO T_META_SUBSYSTEM VALUES ('SAL', 'SCM');
INSERT INTO T_META_SUBSYSTEM_L VALUES ('SAL', 2052, '销售管理');
INSERT INTO T_META_TOPCLASS_L VALUES ('SCM', 2052, '供应链');
INSERT INTO T_BOS_INSTALLEDPACKAGE VALUES ('K3CLOUD_SAL', 'KINGDEE'), ('ISV_PKG', 'PARTNER');
INSERT INTO T_META_OBJECTTYPE (FID, FBASEOBJECTID, FDEVTYPE, FMODELTYPEID, FMODELTYPESUBID, FSUBSYSID, FPACKAGEID)
VALUES ('SAL_SaleOrder', ' ', 0, 100, 100, 'SAL', 'K3CLOUD_SAL'),
       ('ab12_SAL_SaleOrder', 'SAL_SaleOrder', 2, 100, 100, 'SAL', NULL),
       ('ISV_Contract', ' ', 0, 100, 100, 'SAL', 'ISV_PKG');
INSERT INTO T_META_OBJECTTYPE_L VALUES ('SAL_SaleOrder', 2052, '销售订单'), ('ab12_SAL_SaleOrder', 2052, '销售订单（扩展）'), ('ISV_Contract', 2052, '合同');
""")

DC = """
CREATE TABLE T_ORDER (FID INTEGER NOT NULL PRIMARY KEY, FBILLNO VARCHAR(30) NOT NULL DEFAULT ' ', FQTY INTEGER NOT NULL DEFAULT 0);
CREATE TABLE T_LOG (FTEXT VARCHAR(255));
CREATE TABLE T_META_OBJECTTYPE (FID VARCHAR(36) NOT NULL PRIMARY KEY, FVERSION VARCHAR(30) NOT NULL DEFAULT ' ', FKERNELXML TEXT NOT NULL DEFAULT ' ');
CREATE VIEW V_ORDER AS SELECT FBILLNO, FQTY FROM T_ORDER;
INSERT INTO T_ORDER VALUES (1, 'SO001', 10), (2, 'SO002', 20);
INSERT INTO T_META_OBJECTTYPE VALUES ('SAL_SaleOrder', '1.0', '<Form/>');
"""
make(os.path.join(out, "dc1.db"), DC, """
CREATE TABLE T_NOTE (FID INTEGER NOT NULL PRIMARY KEY, FTEXT VARCHAR(255));
INSERT INTO T_LOG VALUES ('started');
""")
make(os.path.join(out, "dc2.db"), DC, """
ALTER TABLE T_ORDER ADD COLUMN FMEMO VARCHAR(255);
UPDATE T_ORDER SET FQTY = 25 WHERE FID = 2;
INSERT INTO T_ORDER (FID, FBILLNO, FQTY) VALUES (3, 'SO003', 30);
UPDATE T_META_OBJECTTYPE SET FVERSION = '1.1', FKERNELXML = '<Form Name="SO"/>';
CREATE TABLE T_BAK (FID INTEGER);
""")
make(os.path.join(upload, "base.ver"), DC, "DROP TABLE T_LOG; CREATE TABLE T_LOG (FID INTEGER);")
