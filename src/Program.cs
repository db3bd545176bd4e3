/*
 * Takes an office name and either runs that office's exchange through FTPData or, with info,
 * prints each pipe's status; it returns 0 on success, 1 on an error and 2 on missing arguments.
 */
using System;

static class Program
{
    // kdcdata OFFICE [info]: the office's exchange run, or one line for each of its pipes
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: kdcdata OFFICE [info]");
            return 2;
        }
        // err stays empty on success; any text in it is printed and gives exit code 1.
        string err = "";
        if (args.Length > 1 && args[1] == "info")
        {
            FTPData.UserName = args[0];
            if (!PipeInfo.Refresh(FTPInfo.Records))
                err = "cannot reach the Web Portal";
            foreach (PipeInfo info in FTPInfo.Records)
                Console.WriteLine(string.Join(" | ", info.Title, info.Inbox1Info, info.SendEveryInfo, info.NextSendInfo, info.Inbox2Info).Replace("\n", ": "));
        }
        else if (!FTPData.CheckAndStart(ref err, args[0]) && err == "")
            err = Task.Settings(args[0]) == null ? "unknown office " + args[0] : "the exchange run of " + args[0] + " failed";
        if (err == "")
            return 0;
        Console.Error.WriteLine("kdcdata: " + err);
        return 1;
    }
}
