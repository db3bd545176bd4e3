/*
 * Copies a whole database from one office to another. The sender dumps it to text, encodes the
 * text as UTF-8 bytes and queues it with the gzip flag. The receiver decodes the bytes and runs
 * the dump text against its own server. Connection details come from the task settings for the FTP
 * user and are read once in the constructor.
 */
using System;
using System.Data;
using System.Text;

using CMN;
using sql;
using Utils;

public class TransferDatabasePipe: FTPPipe
{
    public TransferDatabasePipe(OfficeInfo.IDs from, OfficeInfo.IDs to, string database, int hours)
        :base(from, to, from.ToString() + "_db_" + database + "_db_", "Send Database " + database +
                    " from " + from.ToString() + " to " + to.ToString())
    {
        database_ = database;
        sendInterval_ = TimeSpan.FromHours(hours);

        string[] connection_info = Task.Settings(FTPData.UserName);
        // The settings must have at least four entries: index 0 is the server, 2 the user and 3
        // the password, while index 1 is not read. With fewer entries, all three stay null.
        if(!(connection_info == null || connection_info.Length < 4))
        {
            server_ = connection_info[0];
            user_ = connection_info[2];
            password_ = connection_info[3];
        }
    }

    public override void PrepareOutbox1()
    {
        FTPPipe.Message msg = new FTPPipe.Message();
        msg.Type = msgType;
        string data = FTPUtils.MySqlDump(server_, database_, user_, password_);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
        msg.Data["dbdata"] = bytes;
        msg.Headers["gzip"] = "yes";
        PutInOutbox(msg);
    }

    protected override void ProcessMessage(Message msg)
    {
        if (msg.Type != msgType)
            return;

        byte[] bytes = msg.Value("dbdata") as byte[];
        // A missing or empty payload is ignored, so nothing is executed.
        if(bytes != null && bytes.Length > 0)
        {
            string data = System.Text.Encoding.UTF8.GetString(bytes);
            FTPUtils.MySqlExec(server_, user_, password_, data);
        }
    }

    //constants
    private const string msgType = "transfer_database";

    private string database_;
    private string server_ = null;
    private string user_ = null;
    private string password_ = null;
}
