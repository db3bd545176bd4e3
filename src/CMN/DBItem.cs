/*
 * Turns query results into lists of Record-derived items, one new T per row keyed by column name.
 * The string overload gets a command from DB.QueryCommand on the database's shared connection and
 * passes it to the reader overload.
 */
using System.Collections.Generic;
using System.Data;

namespace CMN
{
    public class DBItem<T> where T : Record, new()
    {
        public class List_t : List<T>
        {
        }

        // one T a row, column name to value, NULL as null
        public static void LoadList(IDbCommand command, List_t list)
        {
            using (IDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    T item = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                        item[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    // Rows are appended, so entries already in list are kept.
                    list.Add(item);
                }
            }
        }

        public static void LoadList(sql.database db, string query, List_t list)
        {
            LoadList(DB.QueryCommand(query, db.Open), list);
        }
    }
}
