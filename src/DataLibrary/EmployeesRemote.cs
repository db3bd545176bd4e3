/*
 * Dispatches an incoming message by its key and, for an SSN-change message, rewrites the employee
 * SSN in two tables inside one transaction. Both updates are committed together or rolled back
 * together, and unknown keys return false.
 */
using System.Data;
using CMN;
using Utils;


using static FTPData;


//
//This class process all messages that may be sent by the other branches.
//

///HOW to use it?
///call ProcessMessage() directly.

public class EmployeesRemote
{
    //process any message.
    public static bool ProcessMessage(OutboxMessage mes)
    {
       string key = mes.Key;
        switch (key)
        {
            case "employee_change_ssn":
                // `as string` passes null when a value is missing or not a string.
                return ChangeSSN(mes["oldssn"] as string, mes["newssn"] as string);
        }
        return false;
    }



    //change employee ssn.
    public static bool ChangeSSN(string oldSSN, string newSSN)
    {
        string sql1 = "update personal__employees set ssn = {0} where ssn = {1};";
        string sql2 = "update employees set ssn={0} where ssn = {1} ;";

        // The new SSN fills {0}, the SET value, and the old SSN fills {1}, the WHERE match.
        sql1 = string.Format(sql1, CMN.DB.Format.Value(newSSN), CMN.DB.Format.Value(oldSSN));
        sql2 = string.Format(sql2, CMN.DB.Format.Value(newSSN), CMN.DB.Format.Value(oldSSN));
        Logger.Trace(sql1);
        Logger.Trace(sql2);

        string err = "";
        IDbConnection con = sql.database.General.Open;
        IDbTransaction tra = DB.BeginTransaction(con);
        bool ret = DB.ExecuteOnRow(con, tra, sql1, ref err);
        // The second update runs only if the first succeeded, so err keeps the first failure.
        ret = ret ? DB.ExecuteOnRow(con, tra, sql2, ref err) : ret;
        if (!ret)
        {
            tra.Rollback();
            Logger.Log(err);
        }
        else
        {
            tra.Commit();
        }
        return ret;
    }
}
