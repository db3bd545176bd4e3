/*
 * Checks the shared layers that the jobs build on, each test against the live servers the Office
 * helpers reach. Values go through pack, gzip and encryption and come back with equal values and
 * types, and readers turn down bytes they do not recognise. Database work goes through Office.Db,
 * and the Web Portal is reached through the static FTPUtils.FTP client. Office.Be rewrites the
 * process hostname and working folder, so these tests depend on running one at a time, as the
 * assembly attribute in Office.cs makes them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace kdcdata.Tests
{
    // the rules that the jobs rest on: the wire format, the database layer, the FTP layer
    public class RuleTests
    {
        [Fact]
        public void ValuesSurvivePackGzipAndEncryptionWithTheirTypes()
        {
            DateTime when = new DateTime(2026, 12, 24, 9, 30, 15, 123);
            object[] values = { null, true, (byte)1, (short)-2, 3, 4u, 5L, 6.5f, 7.25, 8.5m, "text, \u00e9", when, TimeSpan.FromMinutes(90), new byte[] { 0, 255 } };
            byte[] wire = CMN.Utils.Encrypt(CMN.Utils.GZipCompress(CMN.Utils.PackTypeObjectList(values)), FTPUtils.Key16, FTPUtils.Key32);
            object[] back = CMN.Utils.UnpackTypeObjectList(CMN.Utils.GZipDecompress(CMN.Utils.Decrypt(wire, FTPUtils.Key16, FTPUtils.Key32)));
            Assert.Equal(values, back);
            // The loop starts at 1 because values[0] is null and has no type to compare.
            for (int i = 1; i < values.Length; i++)
                Assert.Equal(values[i].GetType(), back[i].GetType());
            // A DTime packed on its own with PackTypedObject must give back the same DateTime,
            // milliseconds included.
            Assert.Equal(when, ((DTime)CMN.Utils.UnpackTypeObject(CMN.Utils.PackTypedObject(new DTime(when)))).Value);

            CMN.Record row = new CMN.Record();
            row["id"] = 1;
            row["name"] = null;
            // Two rows go in, so the count shows that neither row is lost or merged.
            List<CMN.Record> rows = FTPData.UnPackRecords(FTPData.PackRecords(new List<CMN.Record> { row, row }));
            Assert.Equal(2, rows.Count);
            Assert.Equal(row, rows[1]);
        }

        [Fact]
        public void NothingForeignUnpacks()
        {
            // Bytes that none of the readers below should accept.
            byte[] foreign = { 9, 0, 0, 0, 99, 1, 2 };
            Assert.Null(CMN.Utils.UnpackTypeObjectList(null));
            Assert.Null(CMN.Utils.UnpackTypeObjectList(new byte[0]));
            Assert.Null(CMN.Utils.UnpackTypeObject(new byte[0]));
            Assert.ThrowsAny<Exception>(() => CMN.Utils.UnpackTypeObjectList(foreign));
            Assert.Throws<ArgumentException>(() => CMN.Utils.PackTypedObject(new object()));
            CMN.Record record;
            Assert.False(CMN.Utils.UnpackRecord(out record, null));
            Assert.False(CMN.Utils.UnpackRecord(out record, foreign));
            Assert.ThrowsAny<Exception>(() => CMN.Utils.Decrypt(foreign, FTPUtils.Key16, FTPUtils.Key32));

            Common.FileNetworkItem item = new Common.FileNetworkItem();
            Assert.False(item.Read(foreign, false, true));
            // A list with no "FileNetworkItem" at its head is rejected, even though it has a
            // section, uid and content.
            Assert.False(item.Read(CMN.Utils.PackTypeObjectList(new object[] { "emppic", "1", new byte[0] }), false, true));
            byte[] photo = Office.Item("emppic", "111-11-1111", new byte[] { 0xFF, 0xD8 });
            // The same photo bytes are refused when the second argument is true and read when it
            // is false.
            Assert.False(item.Read(photo, true, true));
            Assert.True(item.Read(photo, false, true));
            Assert.Equal("emppic", item.Section);
            Assert.Equal("111-11-1111", item.UID);
        }

        [Fact]
        public void AnOutboxMessageSurvivesItsTextForm()
        {
            DTime date = new DTime(new DateTime(2026, 12, 24, 9, 30, 15));
            FTPData.OutboxMessage message = FTPData.OutboxMessage.FromString(
                new FTPData.OutboxMessage("pss_local_clientnote", "text", "a, b: c", "uid", 7, "date", date, "rate", 1.5f, "none", null).ToString());
            Assert.Equal("pss_local_clientnote", message.Key);
            Assert.Equal("a, b: c", message["text"]);
            Assert.Equal(7, message["uid"]);
            Assert.Equal(date.Value, ((DTime)message["date"]).Value);
            Assert.Equal(1.5f, message["rate"]);
            Assert.Null(message["none"]);
            // A name that was never set reads as null, the same as "none", which was set to null.
            Assert.Null(message["missing"]);
        }

        [Fact]
        public void ATransactionCommitsWholeOrRollsBackWithTheError()
        {
            // The scratch database is dropped and made again, so each run starts with empty
            // tables.
            Office.Sql("drop database if exists kdc_tran; create database kdc_tran; create table kdc_tran.t (id int primary key); create table kdc_tran.b (b blob)");
            IDbConnection conn = Office.Db;
            string err = "";
            Assert.True(CMN.DB.ExecuteInTran(conn, new List<IDbCommand> {
                CMN.DB.Command("insert into kdc_tran.t values (@id)", conn, null, "id", 1),
                CMN.DB.Command("insert into kdc_tran.t values (2)", conn) }, ref err), err);
            // Row 3 goes in before the duplicate key 1 fails, so a count of 2 afterwards shows
            // that the whole list was rolled back.
            Assert.False(CMN.DB.ExecuteInTran(conn, new List<IDbCommand> {
                CMN.DB.Command("insert into kdc_tran.t values (3)", conn),
                CMN.DB.Command("insert into kdc_tran.t values (1)", conn) }, ref err));
            // err holds the server's error text.
            Assert.Contains("Duplicate", err);
            Assert.Equal(2L, Office.Scalar("select count(*) from kdc_tran.t"));

            CMN.Record row = new CMN.Record();
            row["b"] = new byte[] { 0, 255, 39 };
            // Byte 39 is the ASCII single quote, so the insert has to carry it without breaking
            // the query; hex(b) then reads 0, 255, 39 as "00FF27".
            Assert.True(CMN.DB.ExecuteOnRow(conn, null, CMN.DB.Format.InsertQuery("kdc_tran.b", row, ""), ref err), err);
            Assert.Equal("00FF27", Office.Scalar("select hex(b) from kdc_tran.b"));
        }

        [Fact]
        public void ABlockTakesItsTypeAndAPipeFindsTheMachinesOfItsEnds()
        {
            FTPPipe.Message msg = new FTPPipe.Message();
            msg.Type = "other";
            Assert.False(new FTPPipe.ReceiveSql("one", "delete from kdc").CheckType(msg));
            // an office with no settings, and one whose name is not in capitals
            FTPPipe pipe = new FTPPipe(OfficeInfo.IDs.HDM_AH, OfficeInfo.IDs.Logistik, "kdc", "Test");
            // FTPPipe.List.Remove keeps this pipe out of the shared list for the tests that
            // follow.
            FTPPipe.List.Remove(pipe);
            Office.Be("Logistik", "LANVONIX_SERVER");
            // IsEnd2 is true once the process runs as Logistik on LANVONIX_SERVER.
            Assert.True(pipe.IsEnd2);
        }

        [Fact]
        public void TheWebPortalLocksAppendsAndAnswersForWhatIsNotThere()
        {
            // A lock that is held cannot be taken again, and a second UnLock reports false.
            Assert.True(FTPUtils.TryLock("kdc_lock"));
            Assert.False(FTPUtils.TryLock("kdc_lock"));
            Assert.False(FTPUtils.WaitLock("kdc_lock", 1));
            Assert.True(FTPUtils.UnLock("kdc_lock"));
            Assert.False(FTPUtils.UnLock("kdc_lock"));
            Assert.True(FTPUtils.WaitLock("kdc_lock", 1));
            // The lock is released here so that later runs can take it.
            FTPUtils.UnLock("kdc_lock");

            // The file is deleted first, so the appended write cannot add to data left by an
            // earlier run.
            FTPUtils.delete("kdc/deep/file");
            FTPUtils.write(new byte[] { 1 }, "kdc/deep/file");
            FTPUtils.write(new byte[] { 2 }, "kdc/deep/file", true);
            Assert.Equal(new byte[] { 1, 2 }, FTPUtils.read("kdc/deep/file"));
            Assert.Equal(new string[] { "file" }, FTPUtils.Dir("kdc/deep"));
            // A missing file or folder gives null or an empty list through FTPUtils, while the
            // client's own Get throws.
            Assert.Null(FTPUtils.read("kdc/none"));
            Assert.Empty(FTPUtils.Dir("kdc_none"));
            Assert.ThrowsAny<Exception>(() => FTPUtils.FTP.Get("kdc/none"));

            FTP.FtpClient portal = FTPUtils.FTP;
            // The client is pointed at localhost port 1, where Open is expected to fail; finally
            // restores the real client for the other tests.
            FTPUtils.FTP = new FTP.FtpClient("localhost:1", "kdcdata", "kdcdata");
            try { Assert.False(FTPUtils.Open()); }
            finally { FTPUtils.FTP = portal; }
        }
    }
}
