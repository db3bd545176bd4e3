/*
 * Moves employee pictures between two offices as a request and a reply. PrepareOutbox2 finds the
 * newest write time among the local picture files and sends it as a request. The other side
 * answers in sendPhotoAfter with every picture for employees of department 3 that is newer than
 * that time, packed into one message. When the reply arrives, each picture is checked and written
 * into the local documents folder. That advances the newest write time used by the next request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CMN;

public class TransferPSSPhoto : FTPPipe
{
    public TransferPSSPhoto()
        : base(OfficeInfo.IDs.TELBELIA, OfficeInfo.IDs.PSS, "_pss_employees_pictures_ ",
                "Update Employees Pictures in PCS")
    {
    }

    protected override void ProcessMessage(Message msg)
    {
        // Messages of any other type fall through both branches and are ignored.
        if (msg.Type == msgType)
        {
            //for central store pictures in this folder
            Common.FileNetworkItem.Path = "c:\\kdcdata\\docs";

            if (!Directory.Exists(Common.FileNetworkItem.Path))
                return;

            byte[] data = msg.Value("photo") as byte[];
            if (data != null)
            {
                object[] arr = CMN.Utils.UnpackTypeObjectList(data);
                foreach (object pict in arr)
                {
                    byte[] bytes = pict as byte[];
                    Common.FileNetworkItem file = new Common.FileNetworkItem();
                    // A picture that fails to read throws an exception. Pictures from the same
                    // message that were written before it remain.
                    if (!file.Read(bytes, false, true))
                        throw new Exception("Wrong Employee Picture File Received");

                    File.WriteAllBytes(Common.FileNetworkItem.FilePath(file.Section, file.UID), bytes);
                }
            }
        }
        else if (msg.Type == msgRequest)
        {
            // A request without a time key is ignored. One whose time is null, sent when the
            // requester's folder is empty, makes sendPhotoAfter send every picture it finds.
            if (msg.Data.ContainsKey("time"))
            {
                DTime time = msg.Value("time") as DTime;
                sendPhotoAfter(time);
            }
        }
    }

    public override void PrepareOutbox2()
    {
        Common.FileNetworkItem.Path = "c:\\kdcdata\\docs";
        string folder = Common.FileNetworkItem.Path + "\\emppic";

        if (!Directory.Exists(folder))
            return;

        DirectoryInfo info = new DirectoryInfo(folder);
        FileInfo[] files = info.GetFiles();

        DTime lastphoto = null;
        foreach (FileInfo file in files)
        {
            // For example, files written at 09:00 and 11:30 give 11:30. An empty folder leaves
            // null, and the request is still sent.
            if (lastphoto == null || lastphoto.Value < file.LastWriteTime)
                lastphoto = new DTime(file.LastWriteTime);
        }

        Message msg = new Message();
        msg.Type = msgRequest;
        msg.Data["time"] = lastphoto;
        PutInOutbox(msg);
    }

    private void sendPhotoAfter(DTime lastime)
    {
        //send files from the photo folder
        Common.FileNetworkItem.Path = "c:\\kdcenter\\Employees\\photo";

        if (!Directory.Exists(Common.FileNetworkItem.Path))
            return;

        FTPPipe.Message msg = new FTPPipe.Message();
        msg.Type = msgType;

        // Selects employees enrolled in or applying to department 3; the union removes duplicates,
        // so each SSN appears once.
        string query = "select ssn from personal.employees " +
                " where id in (select employee from personal.dep_enroll where department=3 union "
                    + "select employee from personal.dep_application where department=3)";
        CMN.DBItem<CMN.DBRecord.Item>.List_t list = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
        CMN.DBItem<CMN.DBRecord.Item>.LoadList(sql.database.General, query, list);

        List<string> uids = new List<string>();

        foreach (CMN.DBRecord.Item item in list)
        {
            string fileUid = item.getString("ssn");

            // An employee with no picture file gets a null time and is skipped.
            DTime fileTime = Common.FileNetworkItem.Modified("emppic", fileUid);

            if (fileTime == null)
                continue;

            //send photo file only if it is newer than last sent time
            bool newphoto = lastime == null || fileTime.Value > lastime.Value;
            if (newphoto)
                uids.Add(fileUid);
        }

        byte[] data = null;
        if (uids.Count > 0)
        {
            List<byte[]> loaded = new List<byte[]>();
            foreach (string uid in uids)
            {
                byte[] photo = File.ReadAllBytes(Common.FileNetworkItem.FilePath("emppic", uid));
                loaded.Add(photo);
            }
            data = CMN.Utils.PackTypeObjectList(loaded.ToArray());
        }

        // The reply is sent only when at least one picture qualifies, and it sets no gzip header.
        if (data != null)
        {
            msg.Data["photo"] = data;
            PutInOutbox(msg);
        }
    }

    //constants
    private const string msgType = "pss_photo";
    private const string msgRequest = "pss_photo_request";
}
