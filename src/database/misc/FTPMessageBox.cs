/*
 * Passes text messages between offices through files on the FTP store. Send reads unsent rows from
 * each outbox table listed in the task settings. It writes each message encrypted under a fresh
 * GUID, appends that GUID to the recipient's index file while holding its lock, and then marks the
 * row sent. Receive reads the index for the current user and decrypts each message. It dispatches
 * each message by key prefix and removes it from the index and the store once a handler accepts
 * it.
 */
using System;
using System.Data;

using CMN;
using sql;
using Utils;


public class FTPMessageBox
{
	public FTPMessageBox()
	{
	}

	//used by office
	public void Send()
	{
		string[] settings = Task.Settings(FTPData.UserName);
		// The fifth setting holds the list of outbox schemas. With fewer settings, or a null
		// entry, nothing is sent.
		if (settings.Length < 5 || settings[4] == null)
			return;

		string[] offices = settings[4].Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string ofc in offices)
		{
			DBItem<DBRecord.Item>.List_t recs = new DBItem<DBRecord.Item>.List_t();
			DBItem<DBRecord.Item>.LoadList(
				CMN.DB.QueryCommand("select * from " + ofc + ".outbox where sent is null order by daterec",
				database.General.Open), recs);

            if (recs.Count > 0)
            {
				foreach (CMN.DBRecord.Item item in recs)
				{
					string msg = item.getString("msg");
					string to = item.getString("to");
					uint id = item.getUInt("id");

					// A row is marked sent only after PutMessage succeeds. On failure, sent stays
					// null and the row is picked up again by the next Send.
					if (PutMessage(msg, to))
					{
						CMN.DB.ExecuteOnRowMessage(database.General.Open,
								"update " + ofc + ".outbox set sent = CURRENT_TIMESTAMP where id = " + id);
					}
				}
            }
		}
    }

	private string MessagePath(string to)
	{
		return "messagebox." + to;
	}

	private bool PutMessage(string txt, string to)
	{
		try
		{
			string msgUID = Guid.NewGuid().ToString();
			byte[] msg = System.Text.Encoding.UTF8.GetBytes(txt);
			msg = CMN.Utils.Encrypt(msg, FTPUtils.Key16, FTPUtils.Key32);
			// The body is written before its index entry, so any GUID found in the index already
			// has a file behind it.
			FTPUtils.write(msg, msgUID, false);

			string msgPath = MessagePath(to);
			// If the lock is not obtained, false is returned and the body file stays without an
			// index entry.
			if (FTPUtils.WaitLock(msgPath, 30))
			{
				try
				{
					FTPUtils.write(System.Text.Encoding.UTF8.GetBytes("\n" + msgUID),
						MessagePath(to), true);
				}
				finally
				{
					FTPUtils.UnLock(msgPath);
				}

				// Any exception ends as false, so callers see only success or failure.
				return true;
			}
		}
		catch (Exception)
		{
		}

		return false;
	}

	//used by office
	public string ReadMessage(string uid)
	{
		byte[] data = FTPUtils.read(uid);
		data = data == null ? null : CMN.Utils.Decrypt(data, FTPUtils.Key16, FTPUtils.Key32);
		// A missing file gives an empty string rather than null.
		string msg = data == null ? "" : System.Text.Encoding.UTF8.GetString(data);
		return msg;
	}

	//used by central
	public void Receive()
	{
		Logger.Trace("in ReceiveOutboxMessages");
		string[] uids = NewMessages();
		if (uids.Length > 0)
		{
			Logger.Trace("msg: " + uids.Length);
			int i = 0;
			foreach (string uid in uids)
			{
				Logger.Trace(i.ToString());
				string txt = ReadMessage(uid);
				FTPData.OutboxMessage msg = FTPData.OutboxMessage.FromString(txt);
				Logger.Trace(txt);
				if (ProcessMessage(msg))
				{
					Logger.Trace("processed");
					// A message whose handler returns false stays in the index and is read again
					// on the next Receive.
					RemoveMessage(FTPData.UserName, uid);
				}

				i++;
			}
		}
	}

	//used by central
	public void RemoveMessage(string username, string uid)
	{
		if (FTPUtils.WaitLock(MessagePath(username), 30))
		{
			try
			{
				byte[] uids = FTPUtils.read(MessagePath(username));
				if (uids != null && uids.Length > 0)
				{
					string u = System.Text.Encoding.UTF8.GetString(uids);
					// For example, removing A from the index "\nA\nB" gives "\n\nB", then "\nB",
					// then "B" after trimming. When nothing is left, the index file itself is
					// deleted.
					u = u.Replace(uid, "").Replace("\n\n", "\n");
					u = u.Trim(new char[] { '\n' });
					if (u.Length > 0)
					{
						FTPUtils.write(System.Text.Encoding.UTF8.GetBytes(u), MessagePath(username), false);
					}
					else
					{
						FTPUtils.delete(MessagePath(username));
					}

					FTPUtils.delete(uid);
				}
			}
			catch (Exception e)
			{
				Logger.Log(e.Message);
			}

			// The unlock comes after the catch, so it runs even when reading or writing fails.
			FTPUtils.UnLock(MessagePath(username));
		}
	}

	//used by central
	public string[] NewMessages()
	{
		if (FTPData.UserName != null)
		{
			try
			{
				byte[] newMessageData = FTPUtils.read(MessagePath(FTPData.UserName));
				if (newMessageData != null && newMessageData.Length > 0)
				{
					string txt = System.Text.Encoding.UTF8.GetString(newMessageData);
					// Trimming newlines first stops the leading newline that PutMessage adds from
					// creating an empty first entry.
					txt = txt.Trim(new char[] { '\n' });
					return txt.Split(new char[] { '\n' });
				}
			}
			catch (Exception e)
			{
				Logger.Log(e.Message);
			}
		}


		return new string[0];
	}

	//used by central
	private bool ProcessMessage(FTPData.OutboxMessage mes)
	{
		if (mes == null)
			return false;

		// Keys starting with pss_ or employee_ go to their handlers. Any other key returns false,
		// and the message stays queued.
		if (mes.Key.StartsWith("pss_"))
		{
			return PSSRemote.ProcessPSSMessage(mes);
		}

		if (mes.Key.StartsWith("employee_"))
		{
			return EmployeesRemote.ProcessMessage(mes);
		}

		return false;
	}
}
