/*
 * Applies PSS outbox messages to the database. ProcessPSSMessage switches on the message key,
 * reads typed fields by name and calls one of the static writers. Each writer builds SQL text and
 * returns the success flag from DB.ExecuteOnRow. Unknown keys return false, and so does the photo
 * key, which breaks out of the switch without calling anything. ChangeEmployeePhoto decodes base64
 * bytes, binds them as a blob parameter, and commits or rolls back depending on whether any
 * exception was thrown.
 */
using System;
using System.Linq;
using CMN;
using System.Data;
using sql;
using MySql.Data.MySqlClient;

public class PSSRemote
{
    public static bool ProcessPSSMessage(FTPData.OutboxMessage mes)
    {
        switch (mes.Key)
        {
            case "pss_change_employee_photo": break;
            case "pss_create_initial": return CreateInitialTraining(mes["date"] as DTime, Convert.ToUInt32(mes["employee"]));
            // Each cast with as DTime yields null when the stored field is not a DTime.
            case "pss_enroll": return Enroll(mes["from"] as DTime, Convert.ToUInt32(mes["employee"]), mes["current"] as DTime);
            case "pss_set_training_date": return ScheduleTraining(mes["date"] as DTime, Convert.ToUInt32(mes["employee"]));
            case "pss_local_clientnote": return CreateClientNote(Convert.ToUInt32(mes["client"]), mes["date"] as DTime, Convert.ToInt32(mes["uid"]), mes["text"] as string);
        }
        return false;
    }

    public static bool ChangeEmployeePhoto(string ssn, string photo64)
    {
        IDbConnection con = database.General.Open;
        IDbTransaction tr = DB.BeginTransaction(con);
        bool Ok = true;

        try
        {
            // A malformed base64 string throws here and is caught below, which leads to a rollback
            // and a false result.
            byte[] data = Convert.FromBase64String(photo64);

            // When the insert hits a duplicate key, the existing row's photo is overwritten
            // instead.
            string query = @"insert into docs.emp_photo(empcode,photo) values(@ssn,@data) on duplicate key update photo=@data";

            MySqlCommand cmd = new MySqlCommand();
            cmd.CommandText = query;
            cmd.Connection = con as MySqlConnection;
            cmd.CommandType = CommandType.Text;
            // The bytes are bound as a typed MediumBlob parameter, so the binary data is never
            // formatted into the query text.
            MySqlParameter param = new MySqlParameter("@data", MySqlDbType.MediumBlob);
            param.Value = data;

            cmd.Parameters.AddWithValue("@ssn", ssn);
            cmd.Parameters.Add(param);
            cmd.ExecuteNonQuery();
        }
        catch (Exception)
        {
            Ok = false;
        }

        // The commit happens only when every step above ran without throwing.
        if (Ok)            
        {
            tr.Commit();
        }
        else
        {
            tr.Rollback();
        }

        return Ok;       
    }

    public static bool CreateInitialTraining(DTime date, uint employee)
    {
        // LAST_INSERT_ID() points the department 3 application row at the training just inserted,
        // so the insert must run first in the same batch.
        string query =
            @"insert into personal.trainings (employee,date,title,initial) values({0},{1},'Initial Orientation Training',1);
              update personal.dep_application set training = LAST_INSERT_ID() where department=3 and employee = {0}; ";

        // {0} appears in both statements, so the same employee id goes into the insert and into
        // the update's filter.
        query = string.Format(query, employee, DB.Format.Value(date));

        string err = "";
        return DB.ExecuteOnRow(query, ref err);
    }

    public static bool Enroll(DTime from, uint employee, DTime recordtime)
    {
        // Removes the department 3 application, stamps app_changed with the from date, then
        // records the enrollment dated at recordtime.
        string query =
            @"delete from personal.dep_application where department = 3 and employee = {1};
              update personal.employees set app_changed = {0} where id = {1};
              insert into personal.dep_enroll(date,employee,department) values({2},{1},3);            
            ";

        // Argument order matters: {0} is the from date, {1} is the employee and {2} is the record
        // time.
        query = string.Format(query, DB.Format.Value(from), employee, DB.Format.Value(recordtime));

        string err = "";
        return DB.ExecuteOnRow(query, ref err);
    }

    public static bool ScheduleTraining(DTime date, uint employee)
    {
        string query = @"update personal.dep_application set training_date = {0} where department=3 and employee={1}";
        query = string.Format(query, DB.Format.Value(date), employee);

        string err = "";
        return DB.ExecuteOnRow(query, ref err);
    }

    public static bool CreateClientNote(uint client, DTime date, int uid, string text)
    {
        // On a duplicate key, the existing note's text is replaced rather than a second row being
        // added.
        string query = @" insert into pss.client_notes(client,date,uid,text) values({0},{1},{2},{3}) on duplicate key update text={3}";
        query = string.Format(query, client, DB.Format.Value(date), uid, DB.Format.Value(text));
        string err = "";
        return DB.ExecuteOnRow(query, ref err);
    }
}
