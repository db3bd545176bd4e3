/*
 * Collects the tables one SendQuery message carries: each entry pairs a query with its destination
 * table, clear-before-insert flag and title, kept in insertion order.
 */
using System.Collections.Generic;

public partial class FTPData{
    public class TransferTables
    {
        public struct Info
        {
            public string query;
            public string destTable;
            public bool clear;
            public string title;
        }
        public List<Info> List = new List<Info>();
        public void Add(string query, string destTable, string title, bool clearBeforeInsert = true)
        {
            Info i;
            i.query = query;
            i.destTable = destTable;
            i.clear = clearBeforeInsert;
            i.title = title;
            List.Add(i);
        }
    }
}
