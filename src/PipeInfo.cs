/*
 * Holds one row of pipe status for display and builds the rows. Refresh makes sure the pipe list
 * exists, optionally opens and closes the connection, and asks each pipe for its LoadInfo
 * snapshot. The *Info properties format the raw fields as display text.
 */
using System;
using System.Collections.Generic;
using FTP;

public class PipeInfo
{
    public string Title = "";
    public string Inbox1Info {get {return End1 + "\n" + Inbox1Count;}}
    public string SendEveryInfo {get {return Pipe.SendInterval == TimeSpan.Zero ? "" : DTime.ToTime(Pipe.SendInterval);}}
    public string NextSendInfo {get {return DTime.ToMMddyyyyHHmmSS(NextSend, "/");}}
    public string Inbox2Info {get {return End2 + "\n" + Inbox2Count;}}

    public DTime LastReceived1 = null;
    public DateTime NextSend;
    public DTime LastReceived2 = null;

    public int Inbox1Count = 0;
    public int Inbox2Count = 0;
    public FTPPipe Pipe = null;
    public string End1 = "";
    public string End2 = "";

    public static bool Refresh(List<PipeInfo> result, bool newconnect = true)
    {
        try
        {
            if(FTPPipe.List.Count == 0) FTPPipe.Create();
            result.Clear();
            bool connected = newconnect ? FTPUtils.Open() : true;
            if(connected)
            {
                foreach(FTPPipe pipe in FTPPipe.List)
                    result.Add(pipe.LoadInfo());
            }
            // With newconnect the result is whatever Close returns, otherwise true; an exception
            // is logged and gives false, and result may then be partly filled.
            return newconnect ? FTPUtils.Close() : connected;
        }
        catch(Exception er)
        {
            Utils.Logger.Log(er.Message);
        }
        return false;
    }
}
