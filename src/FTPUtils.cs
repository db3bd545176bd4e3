/*
 * Holds one FtpClient built from the executable's appSettings and adds the error handling callers
 * rely on: reads and listings give null or empty on WebException, and writes retry once after
 * creating parent folders. Locks are folders made with MKD and removed with RMD. Also runs
 * mysqldump and mysql, passing the password through the environment.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;

// the shared FTP server (the "Web Portal") and the database dumps that pass through it
public static class FTPUtils
{
    /// <summary>
    /// Read when the class is first used; a missing key makes Value throw and the type fails to
    /// initialise.
    /// </summary>
    private static KeyValueConfigurationCollection settings_ =
        ConfigurationManager.OpenExeConfiguration(typeof(FTPUtils).Assembly.Location).AppSettings.Settings;

    public static global::FTP.FtpClient FTP = new global::FTP.FtpClient(
        settings_["FtpServer"].Value, settings_["FtpUser"].Value, settings_["FtpPassword"].Value);
    public static byte[] Key16 = Encoding.ASCII.GetBytes(settings_["Key16"].Value);
    public static byte[] Key32 = Encoding.ASCII.GetBytes(settings_["Key32"].Value);

    public static bool Open()
    {
        try
        {
            FTP.List("/");
            return true;
        }
        catch (Exception e)
        {
            Utils.Logger.Log(e.Message);
            return false;
        }
    }

    public static bool Close()
    {
        return true;
    }

    public static string[] Dir(string folder)
    {
        try
        {
            return FTP.List(folder);
        }
        catch (WebException)
        {
            return new string[0];
        }
    }

    public static byte[] read(string path)
    {
        try
        {
            return FTP.Get(path);
        }
        catch (WebException)
        {
            return null;
        }
    }

    public static void write(byte[] data, string path, bool append = false)
    {
        try
        {
            FTP.Put(data, path, append);
        }
        catch (WebException)
        {
            // The first failure is taken as a missing folder; if the second attempt also fails,
            // its WebException reaches the caller.
            MakeParents(path);
            FTP.Put(data, path, append);
        }
    }

    private static void MakeParents(string path)
    {
        string[] parts = path.Trim('/').Split('/');
        string folder = "";
        // The last part is the file name, so /a/b/c.txt creates /a, then /a/b; MKD failing on an
        // existing folder is ignored.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            folder += "/" + parts[i];
            try { FTP.MakeDir(folder); } catch (WebException) { }
        }
    }

    public static void rename(string from, string to)
    {
        FTP.Rename(from, to);
    }

    public static bool delete(string path)
    {
        try
        {
            FTP.Delete(path);
            return true;
        }
        catch (WebException)
        {
            return false;
        }
    }

    // a lock is the folder name.lock: MKD fails while another holds it
    public static bool TryLock(string name, int seconds = 0)
    {
        // With the default of 0 seconds this is a single attempt.
        return WaitLock(name, seconds);
    }

    public static bool WaitLock(string name, int seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // Parent folders must exist, or every MKD would fail for a reason other than a held lock.
        MakeParents(name);
        while (true)
        {
            try
            {
                FTP.MakeDir(name + ".lock");
                return true;
            }
            catch (WebException)
            {
                // Retries every 250 ms until the deadline; 5 seconds allows about 20 attempts.
                if (DateTime.Now >= end) return false;
                Thread.Sleep(250);
            }
        }
    }

    public static bool UnLock(string name)
    {
        try
        {
            FTP.RemoveDir(name + ".lock");
            return true;
        }
        catch (WebException)
        {
            return false;
        }
    }

    public static string MySqlDump(string server, string database, string user, string password)
    {
        return Run("mysqldump", "--databases " + database, server, user, password, null);
    }

    public static void MySqlExec(string server, string user, string password, string text)
    {
        Run("mysql", "", server, user, password, text);
    }

    private static string Run(string program, string args, string server, string user, string password, string input)
    {
        // The password goes in MYSQL_PWD rather than among the arguments.
        ProcessStartInfo info = new ProcessStartInfo(program, string.Format("-h {0} -u {1} {2}", server, user, args));
        info.UseShellExecute = false;
        info.RedirectStandardInput = input != null;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.EnvironmentVariables["MYSQL_PWD"] = password;
        using (Process process = Process.Start(info))
        {
            if (input != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                process.StandardInput.Close();
            }
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill and block the child.
            System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit is only logged; the caller still gets whatever output was produced.
            if (process.ExitCode != 0)
                Utils.Logger.Log(program + ": " + error.Result);
            return output;
        }
    }
}
