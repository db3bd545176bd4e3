/*
 * A Record subclass that carries a key and named values and serializes them to one line,
 * 'key:name,type,value,name,type,value,...', which CreateOutboxMessage stores in the outbox table.
 * FromString splits off the key at the first colon and Read turns the triples back into typed
 * values. Commas inside strings are written as <com> so the comma split stays aligned with the
 * triples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public partial class FTPData{
    public class OutboxMessage : CMN.Record
    {
        private string key_ = "";
        public string Key { get { return key_; } }
        public OutboxMessage()
        {
        }
        /// <summary>
        /// data alternates name and value, e.g. ("k", "id", 5, "note", "x") gives id 5 and note
        /// "x"; an odd length makes data[i + 1] throw.
        /// </summary>
        public OutboxMessage(string key, params object[] data)
        {
            key_ = key;
            for (int i = 0; i < data.Length; i += 2)
            {
                this[data[i] as string] = data[i + 1];
            }
        }
        /// <summary>
        /// The numeric value of each member is the type code written into the text, so Null 0, Int
        /// 1, Str 2, Date 3 and Float 4 must keep their order for stored rows to read back.
        /// </summary>
        private enum DataType
        {
            Null,
            Int,
            Str,
            Date,
            Float
        }

        /// <summary>
        /// Example: Write("n", "a,b") gives "n,2,a&lt;com&gt;b" and Write("x", 5) gives "x,1,5". A
        /// byte[] is accepted but written with the Null code and no value, so it reads back as
        /// null; other unlisted types throw. UInt32 goes through Convert.ToInt32, which throws
        /// above Int32.MaxValue.
        /// </summary>
        static public string Write(string name, object value)
        {

            DataType type = DataType.Null;
            string v = "";
            if (value == null)
            {
                type = DataType.Null;
                v = "";
            }
            else if (value.GetType() == typeof(string))
            {
                type = DataType.Str;
                v = value as string;
                v = v.Replace(",", "<com>");
            }
            else if (value.GetType() == typeof(DTime))
            {
                type = DataType.Date;
                v = DTime.ToTimeUID(value as DTime);
            }
            else if (value.GetType() == typeof(DateTime))
            {
                type = DataType.Date;
                v = DTime.ToTimeUID(new DTime((DateTime)value));
            }
            else if (value.GetType() == typeof(Int32) || value.GetType() == typeof(UInt32))
            {
                type = DataType.Int;
                v = Convert.ToInt32(value).ToString();
            }
            else if (value.GetType() == typeof(float))
            {
                type = DataType.Float;
                v = ((float)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (value.GetType() != typeof(byte[]))
            {
                throw new Exception("Wrong Data type");
            }
            return name + "," + ((int)type).ToString() + "," + v;
        }

        /// <summary>
        /// Declared with 'new', so it runs only through an OutboxMessage-typed reference; a call
        /// through Record or object gets the base ToString.
        /// </summary>
        public new string ToString()
        {
            List<string> l = new List<string>();
            foreach (string s in this.Keys)
            {
                l.Add(Write(s, this[s]));
            }
            string v = key_ + ":" + string.Join(",", l.ToArray());
            return v;
        }

        /// <summary>
        /// Expects the part after the key; a field count that is not a multiple of three is ignored
        /// whole. Example: "id,1,5,name,2,a&lt;com&gt;b" gives id 5 and name "a,b". Unknown type
        /// codes are skipped.
        /// </summary>
        public void Read(string v)
        {
            string[] t = v.Split(',');
            if (t.Length % 3 == 0)
            {
                for (int i = 0; i < t.Length; i += 3)
                {
                    string key = t[i];
                    switch ((DataType)Convert.ToInt32(t[i + 1]))
                    {
                        case DataType.Null:
                            this[key] = null;
                            break;
                        case DataType.Str:
                            this[key] = t[i + 2].Replace("<com>", ",");
                            break;
                        case DataType.Int:
                            this[key] = Convert.ToInt32(t[i + 2]);
                            break;
                        case DataType.Date:
                            this[key] = DTime.FromTimeUID(t[i + 2]);
                            break;
                        case DataType.Float:
                            this[key] = (float)Convert.ToDouble(t[i + 2], System.Globalization.CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Splits at the first ':', so values may contain colons but the key may not; no colon or
        /// an empty key gives null.
        /// </summary>
        static public OutboxMessage FromString(string value)
        {
            int n = value.IndexOf(":");
            if (n > 0)
            {
                OutboxMessage o = new OutboxMessage();
                o.key_ = value.Substring(0, n);
                o.Read(value.Substring(n + 1));
                return o;
            }
            return null;
        }
    }
}
