/*
 * Xunit tests call the FTPData, FTPUtils, transfer classes and PSSRemote directly, the way other
 * programs call them. The tests call Office.Be to act as one office and machine, then as another,
 * and pass data between them through the shared ftp folder under Office.Top. Constructing a
 * transfer class is enough for Office.DoAll to carry its data. Most tests drop or clear the source
 * data after sending, so its reappearance on the receiving side proves it travelled. The
 * constructor resets the stub before each test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace kdcdata.Tests
{
    // what the maker's other programs call, as they call it
    public class LibraryTests
    {
        public LibraryTests()
        {
            Office.Reset();
        }

        static string Ftp(string path)
        {
            // Gives a path inside the shared ftp folder that the senders and receivers both use.
            return Path.Combine(Office.Top, ".run", "ftp", path);
        }

        [Fact]
        public void PipesThatACallerRegistersCarryTheirData()
        {
            // PSS has a client only for MC0000000001, while eligibility pages exist for both
            // members.
            Office.Sql("drop database if exists kdc_transfer; create database kdc_transfer; create table kdc_transfer.t (id int); insert into kdc_transfer.t values (7);"
                + "delete from billing.medicaid_providers; delete from billing.eligibility_page; delete from pss.clients;"
                + "delete from pss.billing__medicaid_providers; delete from pss.billing__eligibility;"
                + "insert into billing.medicaid_providers values (1,'North'),(2,'South');"
                + "insert into pss.clients(medicaid) values ('MC0000000001'); insert into billing.eligibility_page values ('MC0000000001','2026-11-01','active'),('MC0000000002','2026-11-01','active');");
            Office.Be("TELBELIA", "DEVELOP");
            string photo = "c:\\kdcenter\\Employees\\photo";
            Directory.CreateDirectory(photo);
            // The uid follows MedicaidEligibility.MakeUID: member MC0000000001 and 1 November 2026
            // give MC0000000001_20261101. The content is itself a packed list, which
            // FileNetworkItem.Read requires of eligibility pages.
            File.WriteAllBytes(photo + "\\eligibility\\MC0000000001_20261101", Office.Item("eligibility", "MC0000000001_20261101", CMN.Utils.PackTypeObjectList(new object[] { "active" })));
            // The b.log file is there to show that the .txt filter of the folder update leaves it
            // behind.
            Directory.CreateDirectory("out/sub");
            File.WriteAllText("out/sub/a.txt", "A");
            File.WriteAllText("out/b.log", "B");
            new TransferDatabasePipe(OfficeInfo.IDs.TELBELIA, OfficeInfo.IDs.PSS, "kdc_transfer", 1);
            new TransferTables(OfficeInfo.IDs.TELBELIA, OfficeInfo.IDs.PSS, "kdc_providers", "Providers", "select * from billing.medicaid_providers", "billing__medicaid_providers");
            // With CombinedPackets set, the tables added with Add go as one combined transfer.
            TransferTables combined = new TransferTables(OfficeInfo.IDs.TELBELIA, OfficeInfo.IDs.PSS, "kdc_combined", "Combined");
            combined.CombinedPackets = true;
            combined.Add("select * from billing.eligibility_page", "billing__eligibility", "Eligibility");
            new TransferUpdate(OfficeInfo.IDs.TELBELIA, Path.GetFullPath("out"), ".txt", OfficeInfo.IDs.PSS, "in", "kdc_update");
            new TransferEligibility(OfficeInfo.IDs.PSS, "pss");
            // Running as the main office sends every pipe constructed above.
            Office.DoAll();

            // Dropped after sending, so seeing it again at PSS proves the database transfer
            // recreated it.
            Office.Sql("drop database kdc_transfer");
            Office.Be("PSS", "PSS_SERVER");
            // The docs folder must exist before PSS receives, because the eligibility items are
            // written under it.
            Directory.CreateDirectory("c:\\kdcdata\\docs");
            Office.DoAll();
            Assert.Equal(7, Office.Scalar("select id from kdc_transfer.t"));
            Assert.Equal("North,South", Office.Scalar("select group_concat(name order by id) from pss.billing__medicaid_providers"));
            // Both eligibility rows arrive, including the one for a member who is not a PSS
            // client.
            Assert.Equal(2L, Office.Scalar("select count(*) from pss.billing__eligibility"));
            Assert.Equal("A", File.ReadAllText(Path.Combine("in\\", "sub", "a.txt")));
            // A recursive search from the current folder finds no b.log after PSS's run.
            Assert.False(Directory.EnumerateFiles(".", "b.log", SearchOption.AllDirectories).Any());
            // The eligibility item arrives under docs with the same section and uid.
            Assert.True(File.Exists("c:\\kdcdata\\docs\\eligibility\\MC0000000001_20261101"));
        }

        [Fact]
        public void PackagesAreSentAndDownloadedUpToTheLimit()
        {
            string msg = "";
            CMN.Record record = new CMN.Record();
            record["name"] = "ann";
            Assert.True(FTPData.SendPackage("kdc_pkg", "pck", record, ref msg, false), msg);
            // The same key and extension carry a Record in one package and an object array in
            // another.
            Assert.True(FTPData.SendPackage("kdc_pkg", "pck", new object[] { 1, "two" }, ref msg, true), msg);
            Assert.Equal(2, FTPData.ExistingPackagesCount("kdc_pkg", "pck", true));
            // With a limit of 2 and two packages still unreceived, the third is refused with this
            // message.
            Assert.False(FTPData.SendPackage("kdc_pkg", "pck", record, ref msg, false, 2));
            Assert.Equal("Did not send because previous 2 packages not received yet", msg);

            Dictionary<string, object[]> data = new Dictionary<string, object[]>();
            // Each downloaded package is an object array. The Record comes back as one packed byte
            // array that UnpackRecord restores, and the object array comes back with its two
            // elements.
            Assert.True(FTPData.DownloadPackages("kdc_pkg", "pck", ref msg, data, true, true), msg);
            CMN.Record back = new CMN.Record();
            Assert.True(CMN.Utils.UnpackRecord(back, data.Values.Single(v => v.Length == 1)[0] as byte[]));
            Assert.Equal("ann", back["name"]);
            Assert.Equal(new object[] { 1, "two" }, data.Values.Single(v => v.Length == 2));
        }

        [Fact]
        public void UsersAreSavedAndLoaded()
        {
            string err = "";
            CMN.User ann = new CMN.User();
            ann["name"] = "ann";
            Assert.True(FTPData.SaveUser(ann, ref err));
            // After loading, the next saved user takes the id after ann's, so bob gets 2.
            FTPData.LoadUsers();
            CMN.User bob = new CMN.User();
            bob["name"] = "bob";
            Assert.True(FTPData.SaveUser(bob, ref err));
            Assert.Equal(2u, bob.Id);
            // With the users file locked, SaveUser fails, and the later load shows that nothing
            // was added.
            Assert.True(FTPUtils.TryLock("/users/users"));
            Assert.False(FTPData.SaveUser(new CMN.User(), ref err));
            FTPUtils.UnLock("/users/users");
            FTPData.LoadUsers();
            Assert.Equal("ann,bob", string.Join(",", FTPData.Users.OrderBy(u => u.Id).Select(u => u.getString("name"))));
        }

        [Fact]
        public void KeyedFilesKeepVersionsReceiversTablesAndDatabases()
        {
            Office.Be("PSS", "DEVELOP");
            // Writing twice to one key keeps a version number in the key info instead of making a
            // numbered file.
            FTPData.write_file("first", "kdc_key");
            FTPData.write_file("second", "kdc_key");
            Assert.False(File.Exists(Ftp("kdc_key.1")));
            Assert.Equal("second", FTPData.read_file("kdc_key", true, true));
            // After PSS reads it, the key shows version 2, marked used, with PSS as its only
            // receiver.
            FTPData.KeyInfo key = FTPData.ReadKey("kdc_key");
            Assert.Equal(2u, key.Version);
            Assert.True(key.Used);
            Assert.Equal(new string[] { "PSS" }, key.Receivers);

            // every kind of literal, read back by MariaDB
            Office.Sql("drop database if exists kdc_table; create database kdc_table;"
                + "create table kdc_table.t (id int, s text, d datetime, b blob, n varchar(5) null);"
                + "insert into kdc_table.t values (1, 'it''s a \\\\ back\\tslash\\nline', '2026-12-24 09:30:00', x'00FF27', NULL);"
                + "create table kdc_table.copy like kdc_table.t;");
            // The row holds a doubled quote, escaped backslash, tab and newline, a blob with a
            // zero byte and a quote byte, and a NULL; all must survive as literals.
            FTPData.PutTable(Office.Db, "select * from kdc_table.t", "kdc_table_key");
            Assert.True(FTPData.GetTable("kdc_table_key", "kdc_table.copy", Office.Db, true));
            // The <=> operator compares NULLs as equal, so the single match shows every column
            // came back the same, the NULL included.
            Assert.Equal(1L, Office.Scalar("select count(*) from kdc_table.t t inner join kdc_table.copy c on c.id <=> t.id and c.s <=> t.s and c.d <=> t.d and c.b <=> t.b and c.n <=> t.n"));
            CMN.DBItem<CMN.DBRecord.Item>.List_t rows = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
            CMN.DBItem<CMN.DBRecord.Item>.LoadList(CMN.DB.QueryCommand("select n from kdc_table.copy", Office.Db), rows);
            // n is loaded through DBItem to show it came back as NULL, not as text.
            Assert.Null(rows.Single()["n"]);

            // a database dumped, dropped, and brought back whole
            FTPData.PutDatabase("telbelia_server", "kdc_table", "root", "<db-password>", "kdc_db_key");
            // The database is dropped so that GetDatabase must recreate it from the dump.
            Office.Sql("drop database kdc_table");
            Assert.True(FTPData.GetDatabase("kdc_db_key", "telbelia_server", "root", "<db-password>"));
            // The escaped string comes back with a real backslash, tab and newline.
            Assert.Equal("it's a \\ back\tslash\nline", Office.Scalar("select s from kdc_table.t"));
        }

        [Fact]
        public void MessagesAreSentIntoMsgAndAppliedByReadMessages()
        {
            // Only MC0000000001 is a PSS client with an eligibility page. kdc_msg starts with v =
            // 1.
            Office.Sql("delete from billing.medicaid_providers; delete from pss.billing__medicaid_providers; insert into billing.medicaid_providers values (1,'North');"
                + "delete from billing.eligibility_page; delete from pss.clients; insert into pss.clients(medicaid) values ('MC0000000001');"
                + "insert into billing.eligibility_page values ('MC0000000001','2026-11-01','active');"
                + "drop database if exists kdc_msg; create database kdc_msg; create table kdc_msg.t (v int); insert into kdc_msg.t values (1);");
            string err = "";
            Office.Be("TELBELIA", "DEVELOP");
            CMN.Record message = new CMN.Record();
            // A message of a type that PSS does not know, with a one-byte payload.
            message["type"] = "kdc_unknown";
            message["data"] = new byte[] { 1 };
            Assert.True(FTPData.PutMessage("PSS", "kdc_unknown", message, ref err), err);
            Directory.CreateDirectory("c:\\kdcenter\\Employees\\photo");
            File.WriteAllBytes("c:\\kdcenter\\Employees\\photo\\eligibility\\MC0000000001_20261101", Office.Item("eligibility", "MC0000000001_20261101", CMN.Utils.PackTypeObjectList(new object[] { "active" })));
            Directory.CreateDirectory("src");
            File.WriteAllText("src/a.txt", "A");
            Assert.True(FTPData.SendQuery(OfficeInfo.IDs.TELBELIA, OfficeInfo.IDs.PSS, "kdc_q", 4, "select * from billing.medicaid_providers", "pss.billing__medicaid_providers", "Providers", ref err), err);
            // The first send records a date flag for the sending office under the pipe's name.
            Assert.NotNull(FTPData.GetDateFlag("tables_transfer__kdc_q", "TELBELIA"));
            Assert.True(FTPData.SendQuery(OfficeInfo.IDs.TELBELIA, OfficeInfo.IDs.PSS, "kdc_q", 4, "select * from billing.medicaid_providers", "pss.billing__medicaid_providers", "Providers", ref err));
            Assert.True(FTPData.SendEligibility(OfficeInfo.IDs.PSS, "pss", ref err), err);
            Assert.True(FTPData.SendFolderUpdate(OfficeInfo.IDs.TELBELIA, Path.GetFullPath("src"), ".txt", OfficeInfo.IDs.PSS, "dest", "kdc_f", ref err), err);
            // a database, then a later change to it: applied in the order they were sent
            Assert.True(FTPData.SendDatabase(OfficeInfo.IDs.TELBELIA, OfficeInfo.IDs.PSS, "kdc_msg", 1, ref err), err);
            // A database-type message whose data is an SQL update, sent after the database itself
            // so that order matters.
            message["type"] = "database";
            message["gzip"] = "yes";
            message["data"] = Encoding.UTF8.GetBytes("update kdc_msg.t set v = 2;");
            Assert.True(FTPData.PutMessage("PSS", "kdc_update", message, ref err), err);
            // Six message files addressed to PSS wait in the msg folder.
            Assert.Equal(6, Directory.GetFiles(Ftp("msg"), "*.PSS").Length);
            // Dropped so that only the messages can bring kdc_msg back at PSS.
            Office.Sql("drop database kdc_msg");

            Office.Be("PSS", "PSS_SERVER");
            Directory.CreateDirectory("c:\\kdcdata\\docs");
            Assert.True(FTPData.ReadMessages("PSS", ref err), err);
            Assert.Equal("North", Office.Scalar("select name from pss.billing__medicaid_providers"));
            Assert.True(File.Exists("c:\\kdcdata\\docs\\eligibility\\MC0000000001_20261101"));
            Assert.Equal("A", File.ReadAllText(Path.Combine("dest\\", "a.txt")));
            // v = 2 shows the update ran after the database was restored, in the order sent.
            Assert.Equal(2, Office.Scalar("select v from kdc_msg.t"));
            // Only the unknown message is left, and its file name holds its type.
            Assert.Contains("_kdc_unknown_", Directory.GetFiles(Ftp("msg"), "*.PSS").Single());
        }

        [Fact]
        public void LockedFilesAndFolderUpdates()
        {
            string err = "";
            byte[] data;
            Assert.True(FTPData.PutWithLock("kdc_locked", "dat", new byte[] { 1, 2 }, ref err), err);
            Assert.True(FTPData.GetWithLock("kdc_locked", "dat", out data, ref err));
            Assert.Equal(new byte[] { 1, 2 }, data);
            Assert.True(FTPUtils.TryLock("kdc_locked"));
            // While the test holds the lock, GetWithLock fails.
            Assert.False(FTPData.GetWithLock("kdc_locked", "dat", out data, ref err));
            FTPUtils.UnLock("kdc_locked");

            Office.Be("PSS", "DEVELOP");
            Directory.CreateDirectory("up/sub");
            File.WriteAllText("up/sub/a.txt", "A");
            // The whole tree under up is uploaded, subfolder included.
            Assert.True(FTPData.UploadFolder("kdc_up", Path.GetFullPath("up"), "", ref err), err);
            bool updated;
            Assert.True(FTPData.DownloadFolder("kdc_up", "down", ref err, out updated), err);
            // The first download reports a change; the second, with nothing new, reports none.
            Assert.True(updated);
            Assert.Equal("A", File.ReadAllText(Path.Combine("down\\", "sub", "a.txt")));
            Assert.True(FTPData.DownloadFolder("kdc_up", "down", ref err, out updated), err);
            Assert.False(updated);
        }

        [Fact]
        public void TheOlderMailboxCarriesOutboxRows()
        {
            string err = "";
            IDbConnection pss = Office.Connect("pss_server", "pss");
            Assert.True(FTPData.CreateOutboxMessage(pss, null, "TELBELIA", new FTPData.OutboxMessage("pss_test", "n", 1), ref err), err);
            // Sending marks the outbox row sent, and the main office then sees it as exactly one
            // new message.
            FTPData.SendOutboxMessages(pss, new string[] { "pss" });
            Assert.Equal(0L, Office.Scalar("select count(*) from pss.outbox where sent is null"));
            Office.Be("TELBELIA", "DEVELOP");
            string uid = FTPData.NewMessages().Single();
            Assert.Equal("pss_test", FTPData.OutboxMessage.FromString(FTPData.ReadMessage(uid)).Key);
            // Removing the message by its uid leaves the main office's list of new messages empty.
            FTPData.RemoveMessage("TELBELIA", uid);
            Assert.Empty(FTPData.NewMessages());
        }

        [Fact]
        public void EmployeePhotoAndSsnCode()
        {
            Office.Be("TELBELIA", "DEVELOP");
            Office.Sql("delete from docs.emp_photo");
            Assert.True(PSSRemote.ChangeEmployeePhoto("111-11-1111", Convert.ToBase64String(new byte[] { 1 })));
            // The second photo for the same empcode replaces the first, so 0203 is read back.
            Assert.True(PSSRemote.ChangeEmployeePhoto("111-11-1111", Convert.ToBase64String(new byte[] { 2, 3 })));
            Assert.Equal("0203", Office.Scalar("select hex(photo) from docs.emp_photo where empcode='111-11-1111'"));

            // The expected code is the lowercase hex SHA-256, without dashes, of a fixed UTF-8
            // string that begins and ends with the input "1".
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("1SSN_SALT_PLACEHOLDER1"));
            Assert.Equal(BitConverter.ToString(hash).Replace("-", "").ToLower(), FTPData.SSNCode("1", Office.Db));
        }
    }
}
