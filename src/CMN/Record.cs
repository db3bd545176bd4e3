/*
 * Typed getters read through the null-tolerant indexer and convert what they find. User and
 * DBRecord.Item are Records with at most an id property added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CMN
{
    // a row of named values; a missing name reads as null
    public class Record : Dictionary<string, object>
    {
        /// <summary>
        /// Hides the Dictionary indexer; calls through a Dictionary-typed reference still throw on
        /// a missing key.
        /// </summary>
        public new object this[string name]
        {
            get
            {
                object value;
                return TryGetValue(name, out value) ? value : null;
            }
            set { base[name] = value; }
        }

        public string getString(string name)
        {
            object value = this[name];
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public byte[] getBlob(string name)
        {
            return this[name] as byte[];
        }

        public DateTime getDate(string name)
        {
            object value = this[name];
            // A DTime is unwrapped; anything else goes to Convert.ToDateTime, which gives
            // DateTime.MinValue for null.
            return value is DTime ? ((DTime)value).Value : Convert.ToDateTime(value);
        }

        public uint getUInt(string name)
        {
            // A missing or null value reads as 0; a negative or too-large number throws
            // OverflowException.
            return Convert.ToUInt32(this[name]);
        }
    }

    public class User : Record
    {
        public uint Id
        {
            get { return getUInt("id"); }
            set { this["id"] = value; }
        }
    }

    public class DBRecord
    {
        // a row read from the database
        public class Item : Record
        {
        }
    }
}
