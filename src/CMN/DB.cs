/*
 * Static helpers run SQL over any IDbConnection. QueryCommand builds each command, which may be
 * bound to a transaction, and Command adds @-named parameters from name/value pairs or from a
 * Record. ExecuteOnRow and InsertRow catch any exception and report it as false plus the message.
 * ExecuteInTran runs a list of commands in one transaction. Format writes values as SQL literals,
 * so InsertQuery and InsertPlain give INSERT text with the values inline, while InsertCommand puts
 * @key placeholders in the same INSERT shape.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;

namespace CMN
{
    public static class DB
    {
        public static IDbTransaction BeginTransaction(IDbConnection conn)
        {
            return conn.BeginTransaction();
        }

        public static bool ExecuteOnRow(IDbConnection conn, IDbTransaction tran, string query, ref string err)
        {
            try
            {
                // The using disposes the command even when ExecuteNonQuery throws; any exception
                // then becomes false with its message in err.
                using (IDbCommand command = QueryCommand(query, conn, tran))
                    command.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        public static bool ExecuteOnRow(string query, ref string err)
        {
            // Runs on the connection that sql.database.General.Open gives, with no transaction.
            return ExecuteOnRow(sql.database.General.Open, null, query, ref err);
        }

        public static void ExecuteOnRowMessage(IDbConnection conn, string query)
        {
            string err = "";
            // A failure is only logged, so the caller never sees an exception or a result.
            if (!ExecuteOnRow(conn, null, query, ref err))
                global::Utils.Logger.Log(err);
        }

        public static IDbCommand QueryCommand(string query, IDbConnection conn, IDbTransaction tran = null)
        {
            IDbCommand command = conn.CreateCommand();
            command.CommandText = query;
            command.Transaction = tran;
            return command;
        }

        public static IDbCommand Select(string query, IDbConnection conn)
        {
            return QueryCommand(query, conn);
        }

        // parameters @name, given as name, value, name, value...
        public static IDbCommand Command(string query, IDbConnection conn, IDbTransaction tran = null, params object[] values)
        {
            IDbCommand command = QueryCommand(query, conn, tran);
            // Values are read as name, value pairs; an odd count leaves the last name unused, so
            // {"id", 5, "x"} adds only @id = 5.
            for (int i = 0; i + 1 < values.Length; i += 2)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@" + values[i];
                // A DTime is unwrapped to its Value; a null that is not a DTime becomes
                // DBNull.Value.
                parameter.Value = values[i + 1] is DTime ? ((DTime)values[i + 1]).Value : values[i + 1] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        // one parameter @key for each key of the record
        public static IDbCommand Command(string query, Record record, IDbConnection conn)
        {
            // Each record entry becomes a name followed by its value, so a record {name: "ann"}
            // gives one parameter @name = "ann".
            return Command(query, conn, null, record.SelectMany(p => new object[] { p.Key, p.Value }).ToArray());
        }

        public static IDbCommand InsertCommand(IDbConnection conn, IDbTransaction tran, string table, Record record)
        {
            // For keys a and b this gives "insert into table(`a`,`b`) values(@a,@b)"; the
            // transaction is set afterwards because the Record overload of Command takes none.
            IDbCommand command = Command(Format.Insert(table, record, record.Keys.Select(k => "@" + k)), record, conn);
            command.Transaction = tran;
            return command;
        }

        public static bool InsertRow(IDbCommand command, ref long id, ref string err)
        {
            try
            {
                command.ExecuteNonQuery();
                // LastInsertedId is read from a MySqlCommand, so the cast must hold; a failed cast
                // is caught like any other error.
                id = ((MySqlCommand)command).LastInsertedId;
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        // all commands in one transaction on conn
        public static bool ExecuteInTran(IDbConnection conn, List<IDbCommand> commands, ref string err)
        {
            IDbTransaction tran = conn.BeginTransaction();
            try
            {
                foreach (IDbCommand command in commands)
                {
                    // Every command is rebound to conn and to the new transaction, whatever
                    // connection it was created on.
                    command.Connection = conn;
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }
                tran.Commit();
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                // The first failure rolls back the commands already run, and the ones after it are
                // not run.
                tran.Rollback();
                return false;
            }
        }

        // SQL literals
        public static class Format
        {
            public static string Value(object value, Dictionary<string, string> subs = null)
            {
                if (value is DTime) value = ((DTime)value).Value;
                if (value == null || value is DBNull) return "NULL";
                // A DateTime is written with the invariant culture, for example '2026-12-24
                // 09:30:00'.
                if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                if (value is bool) return (bool)value ? "1" : "0";
                if (value is byte[]) return "'" + Convert.ToBase64String((byte[])value) + "'";
                string text = value as string;
                // Any other value that is not a string, such as a number, is written bare with the
                // invariant culture, so 1.5 gives 1.5.
                if (text == null) return Convert.ToString(value, CultureInfo.InvariantCulture);
                if (subs != null)
                    foreach (KeyValuePair<string, string> sub in subs)
                        text = text.Replace(sub.Key, sub.Value);
                // The subs are replaced first. Backslashes are doubled before quotes are escaped,
                // so the backslash added for a quote is not doubled again: it's gives 'it\'s'.
                return "'" + text.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            }

            public static string InsertQuery(string table, Record record, string extra)
            {
                // Byte arrays become hex blob literals here, not the quoted base64 that Value
                // gives them; extra is appended unchanged after the closing parenthesis.
                return Insert(table, record, record.Values.Select(v => v is byte[] ? Blob((byte[])v) : Value(v))) + extra;
            }

            // values that already are literals, as FTPData.RecordFromString gives them
            public static string InsertPlain(string table, Record record)
            {
                // Each value's ToString is used as it stands, with no quoting or escaping; only
                // null and byte arrays are converted.
                return Insert(table, record, record.Values.Select(v => v == null ? "NULL"
                    : v is byte[] ? Blob((byte[])v) : v.ToString()));
            }

            private static string Blob(byte[] value)
            {
                // The hex has its dashes removed, so bytes 00 FF 27 give x'00FF27'.
                return "x'" + BitConverter.ToString(value).Replace("-", "") + "'";
            }

            internal static string Insert(string table, Record record, IEnumerable<string> values)
            {
                // Column names are backquoted, and the values are joined in the order given; they
                // must line up with the order of record.Keys.
                return string.Format("insert into {0}({1}) values({2})", table,
                    string.Join(",", record.Keys.Select(k => "`" + k + "`")), string.Join(",", values));
            }
        }
    }
}
