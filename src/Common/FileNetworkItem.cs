using System;
using System.IO;

namespace Common
{
    // a document stored as one item file under a folder: a CMN.Utils packed list of
    // "FileNetworkItem", its section, its uid and its content (bytes)
    public class FileNetworkItem
    {
        public static string Path = "";

        public string Section = null;
        public string UID = null;

        public static string FilePath(string section, string uid)
        {
            return Path + "\\" + section + "\\" + uid;
        }

        public static DTime Modified(string section, string uid)
        {
            string path = FilePath(section, uid);
            return File.Exists(path) ? new DTime(File.GetLastWriteTime(path)) : null;
        }

        // true when data is an item file; content: its content must itself be a packed list
        // (eligibility pages), header: set Section and UID
        public bool Read(byte[] data, bool content, bool header)
        {
            try
            {
                object[] item = CMN.Utils.UnpackTypeObjectList(data);
                if (item == null || item.Length != 4 || item[0] as string != "FileNetworkItem" || !(item[3] is byte[]))
                    return false;
                if (content && CMN.Utils.UnpackTypeObjectList((byte[])item[3]) == null)
                    return false;
                if (header)
                {
                    Section = item[1] as string;
                    UID = item[2] as string;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
