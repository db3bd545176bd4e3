/*
 * Resolves a data directory on first read of Path and caches it in path_, so later reads return
 * the same string without touching the disk.
 */
using System;
using System.Windows.Forms;
using System.IO;
using sql;
using MySql.Data.MySqlClient;

public class TELBELIAData
{
    static string path_ = null;
    public static string Path 
    { 
        get 
        {
            if (path_ == null)
            {
                path_ = @"c:\kdcdata";
                if (!Directory.Exists(path_))
                {
                    // Unlike the first choice, this fallback path ends with a backslash.
                    path_ = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\kdcdata\";
                }
                if (!Directory.Exists(path_))
                {
                    Directory.CreateDirectory(path_);
                }
            }
            return path_;
        } 
    }
}
