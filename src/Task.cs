/*
 * Base for transfer tasks with overridable Send, Receive and Key, plus static helpers. Settings
 * returns a lazily built table of six strings per office, which FTPPipe uses to check the current
 * user and to find each office's machine name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CMN;

public class Task
{
    public enum Type {
        SendDB,
        SendTBL,
        SendUpdate,
        UpdateTBL,
        Custom
    };
    /// <summary>
    /// Without an explicit title the key is shown; Key returns null in this base class.
    /// </summary>
    public string Title {get {return title_ == null ? Key() : title_;}}
    private string title_ = null;

    public virtual void Send()
    {
    }
    public virtual void Receive()
    {
    }
    public virtual string Key()
    {
        return null;
    }

    public static string[] TaskFilter = null;
    /// <summary>
    /// Matches when the text before the first colon names this task's type, ignoring case; for
    /// example 'senddb:x' matches type SendDB.
    /// </summary>
    protected virtual bool InFilter(string filter)
    {
        string[] parts = filter.Split(':');
        if(parts.Length < 1 || parts[0].ToUpper() != type_.ToString().ToUpper()) return false;
        return true;
    }
    private OfficeInfo.IDs from_;
    private Type type_;
    private OfficeInfo.IDs[] to_ = new OfficeInfo.IDs[0];

    private static Dictionary<string, string[]> settings_ = null;
    public static string[] Settings(string o)
    {
        // Built once on the first call and reused; the lookup key is the office ID's enum name,
        // and FTPPipe.ServerName reads index 5 of each entry as the machine name.
        if(settings_ == null) 
        {
            settings_ = new Dictionary<string, string[]>();
            settings_[OfficeInfo.IDs.TELBELIA.ToString()] = new string[] {"telbelia_server", "telbelia", "root", "<db-password>", "telbelia,personal,pss,mow", "DEVELOP"};
            settings_[OfficeInfo.IDs.AH.ToString()] = new string[] {"lanvonix_server", "telbelia_ah", "root", "<ah-db-password>", "telbelia_ah,mow_ah", "lanvonix_server"};
            settings_[OfficeInfo.IDs.PSS.ToString()] = new string[] {"pss_server", "pss", "root", "<db-password>", "pss,hdm,hdm_ah", "PSS_SERVER"};
            settings_[OfficeInfo.IDs.Logistik.ToString()] = new string[] {"lanvonix_server", "telbelia_cl", "root", "<db-password>", "telbelia_cl", "lanvonix_server"};
            settings_[OfficeInfo.IDs.FOOD.ToString()] = new string[] {"food_server", "handpunch", "root", "<db-password>", null, "FOOD_SERVER"};
            settings_[OfficeInfo.IDs.Gstation.ToString()] = new string[] {"localhost", "telbelia", "root", "<db-password>", null, "gstation"};
        }
        // Unknown names return null, which makes DoAll return before connecting.
        return settings_.ContainsKey(o) ? settings_[o] : null;
    }
    public static Dictionary<Type, List<Task>> Tasks = new Dictionary<Task.Type, List<Task>>();
    public static void FromFile(string username)
    {
        // The relative path resolves against the process's current directory.
        string path = username + ".task";
        if(File.Exists(path))
        {
            string[] lines = File.ReadAllLines(path);
        }
    }
}
