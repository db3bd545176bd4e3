/*
 * Xunit tests run whole office jobs through the Office stub. Each test seeds tables with
 * Office.Sql or writes files, then calls Office.Run with an office and a machine, and checks the
 * tables and files with Office.Scalar and file reads. Data that crosses from a remote office to
 * the main office and back needs several runs in turn, such as remote, main, remote, because each
 * run only sends what it has and applies what has already arrived. The constructor resets the
 * stub's state, so no test depends on another.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace kdcdata.Tests
{
    // the jobs of `kdcdata OFFICE`, through stubs/office
    public class JobTests
    {
        public JobTests()
        {
            // Xunit makes a new instance for each test, so this reset runs before every test.
            Office.Reset();
        }

        [Fact]
        public void HandPunchTravelsBetweenFoodAndTheMainOffice()
        {
            // Main holds codes and templates for both employees at location 2 and one at location
            // 3. FOOD holds a new template for 111-11-1111 and one sign for each employee.
            Office.Sql("delete from personal.employees; delete from personal.handpunch; delete from personal.handpunch_signs;"
                + "delete from handpunch.new_users; delete from handpunch.signs; delete from handpunch.personal__employees;"
                + "insert into personal.employees(id,ssn,firstname,lastname) values(1,'111-11-1111','Ann','Lee'),(2,'222-22-2222','Bob','Ray');"
                + "insert into personal.handpunch values('111-11-1111',2,'A1',NULL),('222-22-2222',2,'B2',x'0102'),('222-22-2222',3,'B3',NULL);"
                + "insert into handpunch.new_users values('111-11-1111',x'AABB');"
                + "insert into handpunch.signs values('111-11-1111','2026-12-01 08:00:00',2),('222-22-2222','2026-12-01 09:00:00',2);");
            // FOOD's run sends its new users and signs, and the main office's run applies them.
            Office.Run("FOOD", "FOOD_SERVER");
            Office.Run("TELBELIA", "DEVELOP");
            // The template from FOOD's new_users replaces the NULL that main held for this
            // employee at location 2.
            Assert.Equal("AABB", Office.Scalar("select hex(template) from personal.handpunch where ssn='111-11-1111' and location=2"));
            Assert.Equal(2L, Office.Scalar("select count(*) from personal.handpunch_signs where location=2"));
            // FOOD's copy of the employee table is still empty, because main's export only arrives
            // at FOOD's next run.
            Assert.Equal(0L, Office.Scalar("select count(*) from handpunch.personal__employees"));
            Office.Run("FOOD", "FOOD_SERVER");
            // Only location 2 rows arrive, so B3 at location 3 is missing. A1 carries the template
            // that main took from FOOD in the first round.
            Assert.Equal("A1,AABB;B2,0102", Office.Scalar("select group_concat(code,',',hex(template) order by code separator ';') from handpunch.personal__employees"));
            // Once sent, FOOD's new users and signs are removed.
            Assert.Equal(0L, Office.Scalar("select count(*) from handpunch.new_users"));
            Assert.Equal(0L, Office.Scalar("select count(*) from handpunch.signs"));
        }
    
        [Fact]
        public void PhotosOfPssEmployeesGoFromTheMainOfficeToPss()
        {
            // Employee 1 is enrolled in department 3 and employees 2 and 4 applied to it; employee
            // 3 is only in department 1, so its photo must not travel.
            Office.Sql("delete from personal.employees; delete from personal.dep_enroll; delete from personal.dep_application;"
                + "insert into personal.employees(id,ssn) values(1,'111-11-1111'),(2,'222-22-2222'),(3,'333-33-3333'),(4,'444-44-4444');"
                + "insert into personal.dep_enroll(date,employee,department) values('2026-01-01',1,3),('2026-01-01',3,1);"
                + "insert into personal.dep_application(employee,department) values(2,3),(4,3);");
            string photos = Path.Combine(Office.Folder("DEVELOP"), "c:\\kdcenter\\Employees\\photo");
            Directory.CreateDirectory(photos);
            // Each photo is written as an item file whose section is emppic and whose uid is the
            // SSN.
            foreach (string ssn in new string[] { "111-11-1111", "222-22-2222", "333-33-3333" })
                File.WriteAllBytes(photos + "\\emppic\\" + ssn, Office.Item("emppic", ssn, new byte[] { 1, 2 }));
            // the README's layout: the photo folder is the machine folder, where the photos land
            string docs = Path.Combine(Office.Folder("PSS_SERVER"), "c:\\kdcdata\\docs");
            Directory.CreateDirectory(docs);
            // The emppic entry is a symbolic link to the folder that holds it. The test waits for
            // ln to exit before any job runs.
            Process.Start(new ProcessStartInfo("ln", "-s . \"" + docs + "\\emppic\"") { UseShellExecute = false }).WaitForExit();

            // Three runs are needed: the second PSS run picks up what the main office's run
            // produced.
            Office.Run("PSS", "PSS_SERVER");
            Office.Run("TELBELIA", "DEVELOP");
            Office.Run("PSS", "PSS_SERVER");
            // The photo arrives byte for byte as the item file written on the main side.
            Assert.Equal(File.ReadAllBytes(photos + "\\emppic\\111-11-1111"), File.ReadAllBytes(docs + "\\emppic\\111-11-1111"));
            Assert.True(File.Exists(docs + "\\emppic\\222-22-2222"));
            Assert.False(File.Exists(docs + "\\emppic\\333-33-3333"));

            // a photo added after the first round arrives in the next one
            File.WriteAllBytes(photos + "\\emppic\\444-44-4444", Office.Item("emppic", "444-44-4444", new byte[] { 3 }));
            // Employee 4's photo is written only now, after the first round, and the same three
            // runs carry it.
            Office.Run("PSS", "PSS_SERVER");
            Office.Run("TELBELIA", "DEVELOP");
            Office.Run("PSS", "PSS_SERVER");
            Assert.True(File.Exists(docs + "\\emppic\\444-44-4444"));
        }

        [Fact]
        public void PssMessagesAreAppliedAtTheMainOffice()
        {
            // All three employees have applied to department 3. Trainings and client notes are
            // cleared so the asserts see only what the messages create.
            Office.Sql("delete from personal.employees; delete from personal.dep_enroll; delete from personal.dep_application;"
                + "delete from personal.trainings; delete from pss.client_notes;"
                + "insert into personal.employees(id,ssn) values(1,'111-11-1111'),(2,'222-22-2222'),(3,'333-33-3333');"
                + "insert into personal.dep_application(employee,department) values(1,3),(2,3),(3,3);");
            DTime date = new DTime(new DateTime(2026, 12, 24, 9, 30, 0));
            // The messages are written straight into the pss database on pss_server, as PSS's own
            // programs would write them.
            IDbConnection pss = Office.Connect("pss_server", "pss");
            string err = "";
            // Each message is a key followed by name, value pairs. The note text holds an
            // apostrophe and a comma so the test can check that both survive transport.
            foreach (FTPData.OutboxMessage message in new FTPData.OutboxMessage[] {
                new FTPData.OutboxMessage("pss_create_initial", "date", date, "employee", 1),
                new FTPData.OutboxMessage("pss_set_training_date", "date", date, "employee", 2),
                new FTPData.OutboxMessage("pss_enroll", "from", date, "employee", 3, "current", new DTime(date.Value.AddDays(1))),
                new FTPData.OutboxMessage("pss_local_clientnote", "client", 5, "date", date, "uid", 7, "text", "it's, a note") })
                Assert.True(FTPData.CreateOutboxMessage(pss, null, "TELBELIA", message, ref err), err);

            Office.Run("PSS", "PSS_SERVER");
            // After PSS's run every outbox row has a sent time.
            Assert.Equal(0L, Office.Scalar("select count(*) from pss.outbox where sent is null"));
            Office.Run("TELBELIA", "DEVELOP");
            // pss_create_initial makes an initial training at the given date and links its id into
            // employee 1's application.
            Assert.Equal(Office.Scalar("select id from personal.trainings where employee=1 and initial=1 and date='2026-12-24 09:30'"),
                Office.Scalar("select training from personal.dep_application where employee=1"));
            Assert.Equal(date.Value, Office.Scalar("select training_date from personal.dep_application where employee=2"));
            // pss_enroll removes employee 3's application, stamps app_changed with the from date,
            // and enrols at the current date, one day later.
            Assert.Equal(0L, Office.Scalar("select count(*) from personal.dep_application where employee=3"));
            Assert.Equal(date.Value, Office.Scalar("select app_changed from personal.employees where id=3"));
            Assert.Equal(date.Value.AddDays(1), Office.Scalar("select date from personal.dep_enroll where employee=3 and department=3"));
            Assert.Equal("it's, a note", Office.Scalar("select text from pss.client_notes where client=5 and uid=7"));
            // The main office's message index is gone once every message in it has been applied.
            Assert.False(File.Exists(Path.Combine(Office.Top, ".run", "ftp", "messagebox.TELBELIA")));
        }

        [Fact]
        public void TheEmployeesAndAnSsnChangeGoFromTheMainOfficeToPss()
        {
            // PSS has employee 1 with the old SSN. At main, employee 1 applied to department 3 and
            // employee 2 to department 1.
            Office.Sql("delete from pss.employees; delete from pss.personal__employees; delete from pss.personal__dep_application;"
                + "delete from personal.employees; delete from personal.dep_enroll; delete from personal.dep_application;"
                + "insert into pss.employees(id,ssn) values(1,'111-11-1111'); insert into personal.employees(id,ssn) values(1,'111-11-1111'),(2,'222-22-2222');"
                + "insert into personal.dep_application(employee,department) values(1,3),(2,1);");
            string err = "";
            Assert.True(FTPData.CreateOutboxMessage(Office.Connect("telbelia_server", "telbelia"), null, "PSS",
                new FTPData.OutboxMessage("employee_change_ssn", "oldssn", "111-11-1111", "newssn", "999-99-9999"), ref err), err);

            Office.Run("TELBELIA", "DEVELOP");
            Office.Run("PSS", "PSS_SERVER");
            // The SSN change message from main is applied to PSS's own employee row.
            Assert.Equal("999-99-9999", Office.Scalar("select ssn from pss.employees where id=1"));
            // the main office's tables of PSS's employees, applied before the office messages
            Assert.Equal("999-99-9999", Office.Scalar("select group_concat(ssn) from pss.personal__employees"));
            // Main's table export still brings employee 1's application to department 3 across.
            Assert.Equal(1L, Office.Scalar("select count(*) from pss.personal__dep_application where employee=1"));
        }

        [Fact]
        public void AnOfficeMessageStaysUnsentUntilItIsIndexed()
        {
            string err = "";
            // A PSS message for the main office is put in pss.outbox.
            Assert.True(FTPData.CreateOutboxMessage(Office.Connect("pss_server", "pss"), null, "TELBELIA",
                new FTPData.OutboxMessage("pss_create_initial", "employee", 1), ref err), err);
            // the main office's index held by another sender past the wait
            Assert.True(FTPUtils.TryLock("messagebox.TELBELIA"));
            // With the index lock held by the test, PSS's run leaves the row unsent.
            Office.Run("PSS", "PSS_SERVER");
            FTPUtils.UnLock("messagebox.TELBELIA");
            Assert.Equal(1L, Office.Scalar("select count(*) from pss.outbox where sent is null"));
            // an index that cannot be appended to: its lock is given back
            Directory.CreateDirectory(Path.Combine(Office.Top, ".run", "ftp", "messagebox.TELBELIA"));
            // A directory in the index's place makes appending fail, so the row again stays
            // unsent.
            Office.Run("PSS", "PSS_SERVER");
            Assert.Equal(1L, Office.Scalar("select count(*) from pss.outbox where sent is null"));
            // TryLock succeeds, which shows the job released the lock after its failed append.
            Assert.True(FTPUtils.TryLock("messagebox.TELBELIA"));
            FTPUtils.UnLock("messagebox.TELBELIA");
        }

        [Fact]
        public void APipeMessageThatCannotBeReadStaysInTheInbox()
        {
            string ftp = Path.Combine(Office.Top, ".run", "ftp");
            // one that does not decrypt, and one whose records do not unpack
            File.WriteAllBytes(Path.Combine(ftp, "kdc_bad.ms"), new byte[] { 1, 2, 3 });
            // This file decrypts with the FTPUtils keys, but its users payload is three arbitrary
            // bytes.
            File.WriteAllBytes(Path.Combine(ftp, "kdc_records.ms"), CMN.Utils.Encrypt(CMN.Utils.PackTypeObjectList(
                new object[] { "type", "from_remote", "users", new byte[] { 1, 2, 3 } }), FTPUtils.Key16, FTPUtils.Key32));
            // The pipe's index lists both files, one per line after a leading blank line, each
            // with a hash field.
            File.WriteAllText(Path.Combine(ftp, "TELBELIA_hand__2__punch.nmsg"), "\nkdc_bad.ms,hash=x\nkdc_records.ms,hash=y");
            Office.Run("TELBELIA", "DEVELOP");
            // After the main office's run both entries are still listed; Trim drops the leading
            // newline.
            Assert.Equal("kdc_bad.ms,hash=x\nkdc_records.ms,hash=y", File.ReadAllText(Path.Combine(ftp, "TELBELIA_hand__2__punch.nmsg")).Trim());
            // Neither message file is deleted.
            Assert.True(File.Exists(Path.Combine(ftp, "kdc_bad.ms")) && File.Exists(Path.Combine(ftp, "kdc_records.ms")));
        }

        [Fact]
        public void InfoCountsTheWaitingMessagesOfEachPipe()
        {
            // FOOD's run leaves one message for the main office in the hand punch pipe.
            Office.Run("FOOD", "FOOD_SERVER");
            string output;
            // The extra info argument makes the job report waiting messages per pipe, and it exits
            // with 0.
            Assert.Equal(0, Office.Run(out output, "TELBELIA", "DEVELOP", "info"));
            Assert.Contains("Data Exchange between Main Office and remote HandPunch System in FOOD | TELBELIA: 1 |", output);
            Assert.Contains("Update Employees Pictures in PCS | TELBELIA: 0 |", output);
        }

        [Fact]
        public void TheOfficesOnOtherServersRunToTheirEnd()
        {
            // The test has no asserts; it passes as long as both runs finish without an exception.
            Office.Run("Logistik", "lanvonix_server");
            Office.Run("Gstation", "gstation");
        }

        [Fact]
        public void AnUnknownMessageStaysAndAnUnknownOfficeIsRefused()
        {
            string err = "";
            // The message type is one the main office does not know.
            Assert.True(FTPData.CreateOutboxMessage(Office.Connect("pss_server", "pss"), null, "TELBELIA",
                new FTPData.OutboxMessage("pss_unknown", "employee", 1), ref err), err);
            Office.Run("PSS", "PSS_SERVER");
            Office.Run("TELBELIA", "DEVELOP");
            // The unknown message is not applied, so the main office's index still lists it.
            Assert.NotEmpty(File.ReadAllText(Path.Combine(Office.Top, ".run", "ftp", "messagebox.TELBELIA")).Trim());

            string output;
            // An office name outside the known ones gives a nonzero exit code and names the office
            // in the output.
            Assert.NotEqual(0, Office.Run(out output, "NOPE", "DEVELOP"));
            Assert.Contains("unknown office NOPE", output);
        }
    }
}
