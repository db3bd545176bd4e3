/*
 * Synchronizes hand-punch data for one location between the main office and a remote site. It does
 * this by registering data blocks that the FTPPipe base fills when building messages and applies
 * when receiving them. Each block is tagged with a message type. PrepareOutbox1 and PrepareOutbox2
 * each build one gzip-flagged message of a single type and let SendBlocks fill it from the blocks
 * with that type. The remote side sends newly enrolled templates and punch records. The central
 * side sends the location's employee roster and the latest punch time it holds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CMN;
using sql;
using Utils;

public class HandPunchPipe : FTPPipe
{
	public HandPunchPipe(int location, OfficeInfo.IDs remote, string remoteMachine)
		: base(OfficeInfo.IDs.TELBELIA, "DEVELOP", remote, remoteMachine, "hand__" + location.ToString() + "__punch",
				"Data Exchange between Main Office and remote HandPunch System in " + remote)
	{
		loc_ = location;

		// send data from remote to central
		blocks_.Add(new TransferQuery(msgFromRemote, "users",
				"select ssn,template from handpunch.new_users",
			"update personal.handpunch set template = @template where ssn=@ssn and location = " + loc_));

		// The on duplicate key clause lets a punch that is already stored centrally arrive again
		// without failing; only its location column is rewritten.
		blocks_.Add(new TransferQuery(msgFromRemote, "records",
				"select ssn,tm from handpunch.signs where location = " + loc_, 
			"insert into personal.handpunch_signs(employee,daterec,location) select e.id,@tm," + loc_ 
				+ " from personal.employees e where e.ssn=@ssn on duplicate key update location=" + loc_));

		// send data from central to remote
		blocks_.Add(new TransferQuery(msgFromCentral, "employees",
				"select e.ssn, h.code, h.template,e.firstname,e.lastname from personal.handpunch h "
					+ "inner join personal.employees e on e.ssn = h.ssn where h.location = " + loc_, 
				"delete from handpunch.personal__employees", 
				"insert into handpunch.personal__employees(ssn,code,firstname,lastname,template) "
					+ "values(@ssn,@code,@firstname,@lastname,@template) ", "delete u from handpunch.new_users u "
					+ "inner join handpunch.personal__employees e on e.ssn = u.ssn and e.template = u.template"));

		// Pairs the central maximum punch time with the remote signs table: once that time
		// arrives, remote rows at or before it for this location are deleted.
		blocks_.Add(new LastTimeRecord(msgFromCentral, "select max(daterec) as tm from personal.handpunch_signs where location = " + loc_,
				"delete from handpunch.signs where tm <= @lasttime and location=" + loc_));
	}

	public override void PrepareOutbox2()
	{
		FTPPipe.Message msg = new FTPPipe.Message();
		msg.Data["type"] = msgFromRemote;
		SendBlocks(msg);
		msg.Headers["gzip"] = "yes";
		PutInOutbox(msg);
	}

	public override void PrepareOutbox1()
	{
		FTPPipe.Message msg = new FTPPipe.Message();
		msg.Data["type"] = msgFromCentral;
		SendBlocks(msg);
		msg.Headers["gzip"] = "yes";
		PutInOutbox(msg);
	}

	public class LastTimeRecord : FTPPipe.DataBlock
	{
		public LastTimeRecord(string type, string select, string receive)
			: base(type)
		{
			select_ = select;
			receive_ = receive;
		}

		public override void OnReceive(FTPPipe.Message msg, ref List<IDbCommand> commands)
		{
			Logger.Trace("LastTimeRecord block receive");
			DTime time = msg.Value(name) as DTime;
			if(time != null)
				commands.Add(CMN.DB.Command(receive_, sql.database.General.Open, null, name, time));
		}

		public override void OnSend(FTPPipe.Message msg)
		{
			Logger.Trace("LastTimeRecord block send");
			object obj = DB.Select(select_, sql.database.General.Open).ExecuteScalar();

			// Only a DateTime scalar is forwarded, wrapped in DTime. A null result or any other
			// type, such as the DBNull that max returns on an empty table, stores null, and
			// OnReceive then adds no command.
			msg.Data[name] = obj == null ? null : obj.GetType() == typeof(DateTime) ? new DTime((DateTime)obj) : null;
		}

		//constants
		private const string name = "lasttime";

		private string select_;
		private string receive_;
	}

	//constants
	private const string msgFromCentral = "from_central";
	private const string msgFromRemote = "from_remote";

	private int loc_;
}
