using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace kdcdata.Tests
{
    // the servers and the office machines, as the README's commands start them
    static class Office
    {
        /// <summary>
        /// Walks up from the build output to the folder holding kdcdata.csproj. With none above,
        /// GetDirectoryName gives null at the root and Path.Combine throws.
        /// </summary>
        public static readonly string Top = FindTop(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// One connection is opened once and shared by every test, which is one reason the assembly
        /// turns off parallel tests.
        /// </summary>
        public static readonly IDbConnection Db = new sql.MySqlDatabase("telbelia_server", "personal", "root", "<db-password>").Open;

        static string FindTop(string folder)
        {
            return File.Exists(Path.Combine(folder, "kdcdata.csproj")) ? folder : FindTop(Path.GetDirectoryName(folder));
        }

        // stubs/office OFFICE MACHINE [info]: its exit code, and what it printed
        public static int Run(out string output, string office, string machine, string extra = "")
        {
            // Arguments are joined with spaces and not quoted, so none of them may contain a
            // space.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Top, "stubs", "office"), office + " " + machine + " " + extra);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // stderr is drained asynchronously while stdout is read, so a child that fills the
                // stderr pipe cannot stall both processes.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The output is stdout followed by stderr, not interleaved.
                output += error.Result;
                return process.ExitCode;
            }
        }

        public static void Run(string office, string machine)
        {
            string output;
            Assert.True(Run(out output, office, machine) == 0, output);
        }

        // a machine's working folder, where its c:\... paths land
        public static string Folder(string machine)
        {
            string folder = Path.Combine(Top, ".run", machine);
            Directory.CreateDirectory(folder);
            return folder;
        }

        // an item file (README): "FileNetworkItem", section, uid, content
        public static byte[] Item(string section, string uid, byte[] content)
        {
            return CMN.Utils.PackTypeObjectList(new object[] { "FileNetworkItem", section, uid, content });
        }

        public static IDbConnection Connect(string server, string database)
        {
            return new sql.MySqlDatabase(server, database, "root", "<db-password>").Open;
        }

        public static void Sql(string query)
        {
            CMN.DB.QueryCommand(query, Db).ExecuteNonQuery();
        }

        public static object Scalar(string query)
        {
            return CMN.DB.QueryCommand(query, Db).ExecuteScalar();
        }

        // an empty Web Portal, empty message boxes and machine folders (the main office's with its
        // document folder, as the README sets it up), no registered pipes
        public static void Reset()
        {
            foreach (string folder in new string[] { "ftp", "DEVELOP", "PSS_SERVER", "FOOD_SERVER" })
            {
                string path = Path.Combine(Top, ".run", folder);
                if (Directory.Exists(path)) Directory.Delete(path, true);
                Directory.CreateDirectory(path);
            }
            // On this machine the c:\ path is a single folder name inside DEVELOP.
            Directory.CreateDirectory(Path.Combine(Top, ".run", "DEVELOP", "c:\\kdcenter\\Employees\\photo"));
            foreach (string box in new string[] { "telbelia", "personal", "pss", "mow", "hdm", "hdm_ah" })
                Sql("delete from " + box + ".outbox");
            // The list is static, so pipes from an earlier test would otherwise run in this test's
            // DoAll.
            FTPPipe.List.Clear();
        }

        // this test process as the office on its machine, in the machine's folder
        // (the tests run in a UTS namespace of their own)
        public static void Be(string office, string machine)
        {
            // Machine names resolve through the stub hosts file; a different file would send the
            // jobs elsewhere.
            Assert.Equal(File.ReadAllText(Path.Combine(Top, "stubs", "hosts")), File.ReadAllText("/etc/hosts"));
            // Writing the host name needs the UTS namespace the tests run in.
            File.WriteAllText("/proc/sys/kernel/hostname", machine);
            // Relative paths and c:\ names from here on land in the machine's folder.
            Directory.SetCurrentDirectory(Folder(machine));
            FTPData.UserName = office;
        }

        // FTPPipe.DoAll as a caller runs it: on a thread of its own, its mutex freed after it
        public static void DoAll()
        {
            // A thread that ends after DoAll holds none of its mutexes on the test thread. The
            // forced collection then runs pending finalizers before the test goes on.
            Thread thread = new Thread(() => FTPPipe.DoAll(true));
            thread.Start();
            thread.Join();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
