/*
 * Ships eligibility files from the central office to one target office. The sender joins billing
 * eligibility pages to the clients of the given database and maps each member and date to a file
 * UID. It packs only files modified after the last sent data, and msg.Last carries the newest
 * modification time among them. The receiver unpacks each file, checks it with
 * FileNetworkItem.Read and writes it under its own section and UID. Both sides first set the
 * shared static FileNetworkItem.Path, so the sending folder and the receiving folder differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CMN;
using Billing;

public class TransferEligibility : FTPPipe
{
	public TransferEligibility(OfficeInfo.IDs to, string db)
		: base(OfficeInfo.IDs.TELBELIA, to, "_eligibility_file_for_" + to.ToString(),
				"Update Eligibility Files on " + to.ToString())
	{
		db_ = db;
	}

	public override void PrepareOutbox1()
	{
		FTPPipe.Message msg = new FTPPipe.Message();
		msg.Type = msgType;

		//send files from the specified folder
		Common.FileNetworkItem.Path = "c:\\kdcenter\\Employees\\photo";

        if (!Directory.Exists(Common.FileNetworkItem.Path))
            return;

        DTime lastUpdate = null;
        DTime lastSentTime = FTPPipe.LastSentData(outbox1) as DTime;

        string query = "select e.member, e.date from billing.eligibility_page  e " +
                "inner join {0}.clients c on c.medicaid=e.member";

        // The database name fills the {0} placeholder, so only members that are clients in db_ are
        // considered.
        query = string.Format(query, db_);
        CMN.DBItem<CMN.DBRecord.Item>.List_t list = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
        CMN.DBItem<CMN.DBRecord.Item>.LoadList(sql.database.General, query, list);

        List<string> uids = new List<string>();

        foreach (CMN.DBRecord.Item item in list)
		{
            string member = item.getString("member");
            // Taking .Date drops the time of day, so the UID depends only on the member and the
            // day.
            DateTime date = item.getDate("date").Date;
            string fileUid = MedicaidEligibility.MakeUID(member, date);

            DTime fileTime = Common.FileNetworkItem.Modified(msgType, fileUid);

            if (fileTime == null)
                continue;

			//send file only if it is newer than last sent time
			bool newfile = lastSentTime == null || fileTime.Value > lastSentTime.Value;
			if (newfile)
			{
                uids.Add(fileUid);

                if (lastUpdate == null || lastUpdate.Value < fileTime.Value)
                    lastUpdate = fileTime;
            }
		}

        byte[] data = null;
        if (uids.Count > 0)
        {
            List<byte[]> loaded = new List<byte[]>();
            foreach (string uid in uids)
            {
                byte[] file = File.ReadAllBytes(Common.FileNetworkItem.FilePath(msgType, uid));
                loaded.Add(file);
            }
            data = CMN.Utils.PackTypeObjectList(loaded.ToArray());
		}

		// Nothing is queued when no file qualifies.
		if (data != null)
		{
            msg.Last = lastUpdate;
			msg.Data["files"] = data;
			msg.Headers["gzip"] = "yes";
			PutInOutbox(msg);
		}
    }

	protected override void ProcessMessage(Message msg)
	{
		if (msg.Type != msgType)
			return;

		//store received files in this folder
		Common.FileNetworkItem.Path = "c:\\kdcdata\\docs";

		if (!Directory.Exists(Common.FileNetworkItem.Path))
			return;

		byte[] data = msg.Value("files") as byte[];

		if (data == null)
			return;

		object[] arr = CMN.Utils.UnpackTypeObjectList(data);
		foreach (object item in arr)
		{
			byte[] bytes = item as byte[];
            Common.FileNetworkItem file = new Common.FileNetworkItem();
            // A file that fails to read stops processing with an exception. Files written earlier
            // from the same message stay on disk.
            if (!file.Read(bytes, true, true))
                throw new Exception("Wrong Eligibility File Received");

            //store file
            File.WriteAllBytes(Common.FileNetworkItem.FilePath(file.Section, file.UID), bytes);
		}
	}

	//constants
	private const string msgType = "eligibility";

	private string db_ = "";
}
