/*
 * Copies query results from one office's database into tables at another. Each registered entry
 * holds a source query, a destination table and a clear flag. The sender packs each query result
 * either into one combined message, as a flat list of data, table and clear triples under version
 * 1, or into one message per entry. The receiver turns each packet into an optional delete
 * followed by one insert per record. It appends these to the base class's commands_ list instead
 * of executing them directly.
 */
using System;
using System.Collections.Generic;

using CMN;
using sql;
using Utils;

public class TransferTables : FTPPipe
{
	/// <summary>
	/// When true, all entries travel in one message; set it before PrepareOutbox1 runs.
	/// </summary>
	public bool CombinedPackets = false;

	public TransferTables(OfficeInfo.IDs from, OfficeInfo.IDs to, string key, string title,
		string query = null, string destTable = null, bool clear = true)
		: base(from, to, key, title)
	{
		// The constructor registers an entry only when both the query and the table are given;
		// otherwise entries are registered through Add.
		if (query != null && destTable != null)
		{
			Add(query, destTable, title, clear);
		}
	}

	public void Add(string query, string destTable, string title, bool clearBeforeUpdate = true)
	{
		Info info;
		info.query = query;
		info.destTable = destTable;
		info.clear = clearBeforeUpdate;
		info.title = title;

		list_.Add(info);
	}

	public override void PrepareOutbox1()
	{
		FTPPipe.Message msg;

		if (CombinedPackets)
		{
			msg = new FTPPipe.Message();
			msg.Type = msgTypeCombined;
			msg.Data["version"] = 1;

			// Each table adds three items in a fixed order, and the receiver depends on this
			// stride. For example, two tables give six items: data1, table1, clear1, data2,
			// table2, clear2.
			List<object> push = new List<object>();
			foreach (Info info in list_)
			{
				push.Add(FTPData.PackQuery(database.General.Open, info.query));
				push.Add(info.destTable);
				push.Add(info.clear);
			}

			msg.Data["data"] = CMN.Utils.PackTypeObjectList(push.ToArray());
			msg.Headers["gzip"] = "yes";
			PutInOutbox(msg);
		}
		else
		{
			foreach (Info info in list_)
			{
				msg = new FTPPipe.Message();
				msg.Type = msgTypeSeparate;
				msg.Data["data"] = FTPData.PackQuery(database.General.Open, info.query);
				msg.Data["table"] = info.destTable;
				msg.Data["clear"] = info.clear;
				msg.Headers["gzip"] = "yes";
				PutInOutbox(msg);
			}
		}
	}

	protected override void ProcessMessage(Message msg)
	{
		if (msg.Type == msgTypeCombined)
		{
			byte[] data = msg.Value("data") as byte[];
			object[] arr = CMN.Utils.UnpackTypeObjectList(data);
			int v = Convert.ToInt32(msg.Value("version"));
			// Any version other than 1 queues no commands at all.
			if (v == 1)
			{
				// A list whose length is not a multiple of three is rejected whole, because its
				// triples could not be aligned.
				if (arr != null && arr.Length > 0 && arr.Length % 3 == 0)
				{
					for (int i = 0; i < arr.Length; i += 3)
					{
						byte[] pdata = arr[i] as byte[];
						string destTable = arr[i + 1] as string;
						bool clear = Convert.ToBoolean(arr[i + 2]);

						if (pdata != null && pdata.Length > 0 && destTable != null && destTable.Length > 0)
						{
							// The delete is queued before the inserts, so in list order the table
							// is emptied and then refilled.
							if (clear)
							{
								this.commands_.Add(CMN.DB.Command("delete from " + destTable,
										database.General.Open, null));
							}

							List<CMN.Record> records = FTPData.UnPackRecords(pdata);
							if (records != null && records.Count > 0)
							{
								foreach (CMN.Record record in records)
								{
									this.commands_.Add(CMN.DB.InsertCommand(database.General.Open, null,
											destTable, record));
								}
							}
						}
					}
				}
			}
		}
		else if (msg.Type == msgTypeSeparate)
		{
			Logger.Trace("Transfer Table");
			byte[] data = msg.Value("data") as byte[];
			string destTable = msg.Value("table") as string;
			Logger.Trace("Table:" + destTable);
			Logger.Trace("Database:" + (database.General as MySqlDatabase).DataBase);
			Logger.Trace("clear: " + Convert.ToString(msg.Value("clear")));
			bool clear = Convert.ToBoolean(msg.Value("clear"));

			// Empty data or a missing table name adds no commands, even when clear is set.
			if (data != null && data.Length > 0 && destTable != null && destTable.Length > 0)
			{
				if (clear)
				{
					Logger.Trace("clear table " + destTable);
					this.commands_.Add(CMN.DB.Command("delete from " + destTable, database.General.Open, null));
				}

				Logger.Trace("trace1");
				List<CMN.Record> records = FTPData.UnPackRecords(data);
				Logger.Trace("trace2");
				if (records != null && records.Count > 0)
				{
					Logger.Trace("trace3");
					foreach (CMN.Record record in records)
					{
						Logger.Trace("trace4");
						this.commands_.Add(CMN.DB.InsertCommand(database.General.Open, null, destTable, record));
						Logger.Trace("trace5");
					}
				}
			}

			Logger.Trace("trace6");

			Logger.Trace("Commands: " + commands_.Count);
		}
	}

	private struct Info
	{
		public string query;
		public string destTable;
		public bool clear;
		public string title;
	};

	//constants
	private const string msgTypeSeparate = "transfer_table";
	private const string msgTypeCombined = "transfer_table_combined";

	//fields
	private List<Info> list_ = new List<Info>();

}
