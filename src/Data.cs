/*
 * Moves data between installations through a shared FTP area reached via FTPUtils, and applies
 * what arrives to MySQL or to local folders. Outgoing payloads are packed as typed object lists or
 * records, optionally GZip-compressed and encrypted with FTPUtils.Key16/Key32. Several writes go
 * to a .tmp name first and are then renamed, so a listing filtered by the final suffix does not
 * pick up a half-written file. Receivers list a folder, read, decrypt, decompress and unpack, then
 * hand the payload to a Receive method. Flag files under /msg/ hold a per-sender time that lets
 * CheckAndStart rerun its scheduled sends and skip the ones still inside their interval. UserName
 * must be set before sending or receiving, because its setter reloads Task.Settings and rebuilds
 * sql.database.General.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CMN;
using sql;
using Common.UI;
using Utils;
using Common;
using FTP;


public partial class FTPData
{
    /// <summary>
    /// Remote folder with one '&lt;id&gt;.user' file per user plus the 'users' lock file that
    /// SaveUser takes.
    /// </summary>
    const string usersdir = "/users";

    /// <summary>
    /// In-memory cache of users keyed by Id; LoadUsers fills it and SaveUser reads it to choose a
    /// free id. SaveUser does not add to it, so LoadUsers has to run again before a newly saved
    /// user shows up in Users.
    /// </summary>
    static Dictionary<uint, CMN.User> users_ = new Dictionary<uint, CMN.User>();

    /// <summary>
    /// Counts the files in /prefixe whose names end in '.'+ext. With newconnect it opens and closes
    /// its own FTP session; otherwise the caller must already hold an open session, as SendPackage
    /// does when it calls this.
    /// </summary>
    public static int ExistingPackagesCount(string prefixe, string ext, bool newconnect = false)
    {
        if (newconnect) FTPUtils.Open();

        string[] list = FTPUtils.Dir("/" + prefixe);
        List<string> result = new List<string>();

        foreach (string s in list)
        {
            if (s.EndsWith("." + ext))
                result.Add("/" + prefixe + "/" + s);
        }
        if (newconnect) FTPUtils.Close();
        return result.Count;
    }

    /// <summary>
    /// Downloads each '.ext' file in /prefixe and stores its decrypted, decompressed object list in
    /// data under the full remote path, so an existing entry for the same path is overwritten. A
    /// failing file does not stop the loop: msg keeps only the last error and the result becomes
    /// false. Files are not deleted from the server here, so they keep counting toward
    /// SendPackage's checkExistingPackages limit.
    /// </summary>
    public static bool DownloadPackages(
            string prefixe,
            string ext,
            ref string msg,
            Dictionary<string, object[]> data,
            bool ui = true,
            bool newconnect = false
        )
    {

        // Saved so the caller's cursor can be put back after the wait cursor.
        Cursor prev = Cursor.Current;
        ProgressForm p = null;
        if (ui)
        {
            Cursor.Current = Cursors.WaitCursor;
            p = new ProgressForm();
            p.SetTitle("Receiving Data from another facility...");
            p.Show();
            // DoEvents pumps pending window messages so the progress form repaints between the
            // blocking FTP calls.
            Application.DoEvents();
        }
        if (newconnect)
        {
            if (ui)
            {
                p.SetText("Connecting to Web Portal...");
                Application.DoEvents();
            }
            FTPUtils.Open();
        }
        if (ui)
        {
            p.SetText("Check for incoming packages...");
            Application.DoEvents();
        }
        string[] list = FTPUtils.Dir("/" + prefixe);
        List<string> result = new List<string>();

        foreach (string s in list)
        {
            if (s.EndsWith("." + ext))
            {
                result.Add("/" + prefixe + "/" + s);
            }
        }
        if (ui)
        {
            p.SetText("Found " + result.Count + " package(s).");
            p.SetRange(0, result.Count);
            p.SetProgress(0);
        }
        // Zero-based index of the current file, used both for the progress bar and for the '(i +
        // 1) from N' text.
        int i = 0;
        bool ok = true;

        foreach (string fn in result)
        {
            if (ui)
            {
                p.SetProgress(i);
                p.SetText("Downloading " + (i + 1) + " from " + result.Count);
            }
            try
            {
                byte[] bb = FTPUtils.read(fn);
                // Undoes SendPackage's steps in reverse: decrypt, then decompress, then unpack,
                // mirroring pack, compress, encrypt on the sending side.
                bb = CMN.Utils.Decrypt(bb, FTPUtils.Key16, FTPUtils.Key32);
                bb = CMN.Utils.GZipDecompress(bb);
                data[fn] = CMN.Utils.UnpackTypeObjectList(bb);
            }
            catch (Exception e)
            {
                // Only the last failure's message survives in msg.
                msg = e.Message;
                ok = false;
            }
            i++;
        }
        if (ui) p.Stop();
        if (newconnect) FTPUtils.Close();
        if (ui) Cursor.Current = prev;
        return ok;
    }

    /// <summary>
    /// Wraps the record's packed bytes as the single element of the object list and sends it
    /// through the array overload.
    /// </summary>
    static public bool SendPackage(
            string prefixe,
            string ext,
            Record record,
            ref string msg,
            bool ui = true,
            int checkExistingPackages = 0
        )
    {
        return SendPackage(prefixe, ext, new Object[]{
            CMN.Utils.PackRecord(record), 
        }, ref msg, ui, checkExistingPackages);
    }

    /// <summary>
    /// Packs, compresses and encrypts data before touching FTP, then opens its own session. When
    /// checkExistingPackages is positive and at least that many '.ext' files still wait in
    /// /prefixe, nothing is sent: e.g. limit 3 with 3 pending files gives false and a message in
    /// msg, while 2 pending files lets the send go on. Otherwise the bytes are uploaded under a new
    /// GUID name. Exceptions during packing or encryption are outside the try and reach the caller.
    /// </summary>
    static public bool SendPackage(
            string prefixe,
            string ext,
            Object[] data,
            ref string msg,
            bool ui = true,
            int checkExistingPackages = 0
        )
    {

        Cursor prev = Cursor.Current;
        ProgressForm p = null;
        if (ui) Cursor.Current = Cursors.WaitCursor;
        if (ui)
        {
            p = new ProgressForm();
            p.SetTitle("Send data to another facility...");
            p.SetText("Prepare Data to sending...");
            p.Show();
            Application.DoEvents();
        }
        byte[] bb = CMN.Utils.PackTypeObjectList(data);
        bb = CMN.Utils.GZipCompress(bb);
        bb = CMN.Utils.Encrypt(bb, FTPUtils.Key16, FTPUtils.Key32);
        Application.DoEvents();
        if (ui)
        {
            p.SetText("Connecting to Web Portal...");
            Application.DoEvents();
        }
        FTPUtils.Open();
        bool ok = true;
        // ExistingPackagesCount is called without newconnect, so it reuses the session opened just
        // above.
        if (checkExistingPackages > 0 && 
            ExistingPackagesCount(prefixe, ext) >= checkExistingPackages)
        {
            msg = string.Format("Did not send because previous {0} packages not received yet", checkExistingPackages);
            ok = false;
        }
        else
        {
            // The .tmp and final names share one GUID, so the rename target matches; a receiver
            // that lists only '.ext' files does not see the upload until the rename.
            Guid uid = Guid.NewGuid();
            string fn = "/" + prefixe + "/" + uid.ToString() + "." + ext;
            string tmp = "/" + prefixe + "/" + uid.ToString() + ".tmp";
            try
            {
                if (ui) p.SetText("Sending Data...");
                Application.DoEvents();
                FTPUtils.write(bb, tmp, false);
                FTPUtils.rename(tmp, fn);
                if (ui) p.SetText("Sent Successfully!");
                Application.DoEvents();
            }
            catch (Exception e)
            {
                msg = e.Message;
                ok = false;
            }
        }
        FTPUtils.Close();
        if (ui)
        {
            Cursor.Current = prev;
            p.Stop();
            Application.DoEvents();
        }
        return ok;
    }

    /// <summary>
    /// Example: id 7 gives "/users/7.user".
    /// </summary>
    private static string user_path(uint id)
    {
        return usersdir + "/" + id + ".user";
    }
    /// <summary>
    /// Saves the user's packed record to its .user file while holding the users lock. A user with
    /// Id 0 first gets the lowest id missing from the users_ cache, e.g. cached ids 1, 2 and 4 give
    /// 3. Returns false when the lock is not obtained or the chosen id's file already exists; err
    /// is not set by this method.
    /// </summary>
    public static bool SaveUser(CMN.User us, ref string err)
    {
        bool ok = true;

        string lock_file = usersdir + "/users";

        if (FTPUtils.TryLock(lock_file, 2))
        {
            if (us.Id == 0)
            {
                uint id = 1;
                while (users_.ContainsKey(id)) id++;
                // A non-null read means that path is already in use even though the cache did not
                // list it, so Id stays 0 and nothing is written.
                ok = FTPUtils.read(user_path(id)) == null;
                if (ok) us.Id = id;
            }

            try
            {
                if (ok)
                {
                    FTPUtils.write(
                        CMN.Utils.PackRecord(us),
                        user_path(us.Id)
                    );

                }
            }
            finally
            {
                // Runs even when the write throws, so the lock is released while the exception
                // still propagates.
                FTPUtils.UnLock(lock_file);
            }
        }
        else
            ok = false;
        return ok;
    }

    /// <summary>
    /// Returns a new array of the cached users each call; changing the array does not touch the
    /// cache.
    /// </summary>
    public static CMN.User[] Users
    {
        get
        {
            return users_.Values.ToArray();
        }
    }

    /// <summary>
    /// Rebuilds users_ from the .user files in /users; files that fail to unpack are skipped. Two
    /// files with the same Id make Add throw, leaving the cache partly filled.
    /// </summary>
    public static void LoadUsers()
    {
        users_.Clear();
        string[] list = FTPUtils.Dir(usersdir);
        foreach (string s in list)
        {
            if (s.EndsWith(".user"))
            {
                CMN.User u = new CMN.User();
                if (CMN.Utils.UnpackRecord(u, FTPUtils.read(usersdir + "/" + s)))
                {
                    users_.Add(u.Id, u);
                }
            }
        }
    }

    /// <summary>
    /// Dispatches one decoded message by its 'type' field. 'database' runs the SQL text on this
    /// installation's server with Task.Settings fields 0, 2 and 3 as server, user and password; the
    /// other three known types go to their Receive methods. The remote file at path is deleted only
    /// when the handler returns true, so an unknown type or a failed handler leaves the file for
    /// the next ReadMessages.
    /// </summary>
    public static bool ProcessMessage(string path, Record msg)
    {
        bool ok = false;
        string type = msg.getString("type");
        if (type == "database")
        {
            string[] st = Task.Settings(UserName);
            ok = ReceiveDatabase(st[0], st[2], st[3], msg.getBlob("data"));
        }
        else if (type == "eligibility_files")
        {
            ok = ReceiveEligibility(msg.getBlob("data"));
        }
        else if (type == "folder_transfer")
        {
            ok = ReceiveFolderUpdate(
                msg.getBlob("data"),
                msg.getString("destination")
            );
        }
        else if (type == "tables_transfer")
        {
            ok = ReceiveQuery(msg.getBlob("data"));
        }
        if(ok)
            FTPUtils.delete(path);
        return ok;
    }

    /// <summary>
    /// Does nothing and returns true unless 'to' equals UserName ignoring case, and also when
    /// settings are missing or have fewer than six fields. Field 5 must match this machine's name,
    /// so only the configured machine drains the mailbox. Files in /msg/ ending in '.'+to are
    /// unpacked into Records, their 'data' decrypted and, when 'gzip' is 'yes', decompressed. A
    /// SortedList keyed by path processes them in name order, which follows time because PutMessage
    /// starts each name with a sortable timestamp.
    /// </summary>
    public static bool ReadMessages(string to, ref string err)
    {
        bool ok = true;

        if (UserName.ToUpper() != to.ToUpper())
            return true;

        string[] st = Task.Settings(UserName);
        if (st != null && st.Length >= 6)
        {
            string machine = st[5];
            if (machine.ToUpper() != Environment.MachineName.ToUpper())
                return true;

            string path = "/msg/";
            string[] names = FTPUtils.Dir(path);
            SortedList<string, Record> msgs = new SortedList<string, Record>();
            foreach (string s in names)
            {
                if (s.EndsWith("." + to))
                {
                    byte[] data = FTPUtils.read(path + s);
                    // A null read is skipped rather than treated as an error.
                    if (data == null) continue;

                    Record b = null;
                    // ok is reassigned here for each file and again for each processed message, so
                    // the return value reflects only the last of these steps.
                    ok = CMN.Utils.UnpackRecord<Record>(out b, data);
                    if (ok)
                    {
                        data = CMN.Utils.Decrypt(b["data"] as byte[], FTPUtils.Key16, FTPUtils.Key32);
                        if (b.ContainsKey("gzip") && b.getString("gzip") == "yes")
                        {
                            data = CMN.Utils.GZipDecompress(data);
                        }
                        b["data"] = data;
                        msgs[path + s] = b;
                    }
                }
            }
            for (int i = 0; i < msgs.Count; i++)
            {
                string k = msgs.Keys[i];
                ok = ProcessMessage(k, msgs[k]);
            }
        }

        return ok;
    }

    /// <summary>
    /// Reads '/msg/&lt;keyname&gt;__&lt;name&gt;.flag'; any exception while reading is turned into
    /// null.
    /// </summary>
    public static byte[] GetFlag(string keyname, string name)
    {
        string path = "/msg/";
        string id = keyname + "__" + name;
        string fn = path + id + ".flag";
        try
        {
            return FTPUtils.read(fn);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the flag as a .tmp file and renames it over the old name, so a reader gets either the
    /// old or the new flag. Example: keyname "tables_transfer__x" and name "A" give
    /// "/msg/tables_transfer__x__A.flag".
    /// </summary>
    public static bool PutFlag(string keyname, string name, byte[] data, ref string err)
    {
        string path = "/msg/";
        string id = keyname + "__" + name;
        string fn = path + id + ".flag";
        string tmp = path + id + ".flag.tmp";
        try
        {
            FTPUtils.write(data, tmp);
            FTPUtils.rename(tmp, fn);
            return true;
        }
        catch (Exception e)
        {
            err = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns null when the flag's unpacked object is not a DTime.
    /// </summary>
    public static DTime GetDateFlag(string keyname, string name)
    {
        byte[] f = FTPData.GetFlag(keyname, name);
        return CMN.Utils.UnpackTypeObject(f) as DTime;
    }

    /// <summary>
    /// Needs a 'data' byte array. Compresses it when 'gzip' is 'yes', encrypts it and writes the
    /// result back into the caller's record, so that record is changed after the call. The whole
    /// record is then packed and passed to the byte overload; its other fields such as type, gzip
    /// and destination stay unencrypted, which lets ReadMessages check 'gzip' before decompressing.
    /// </summary>
    public static bool PutMessage
            (string to, string keyname, Record data, ref string err)
    {
        bool ok;
        if (!data.ContainsKey("data"))
            return false;

        try
        {
            byte[] bb;

            byte[] bb1 = data["data"] as byte[];
            if (data.ContainsKey("gzip") && data["gzip"] == "yes")
            {
                bb1 = CMN.Utils.GZipCompress(bb1);
            }
            bb1 = CMN.Utils.Encrypt(bb1, FTPUtils.Key16, FTPUtils.Key32);
            data["data"] = bb1;

            bb = CMN.Utils.PackRecord(data);
            ok = FTPData.PutMessage(to, keyname, bb, ref err);

        }
        catch (Exception e)
        {
            err = e.Message;
            return false;
        }
        return ok;
    }

    /// <summary>
    /// Names the file '&lt;sortable timestamp&gt;_&lt;keyname&gt;_&lt;guid&gt;.&lt;to&gt;' in
    /// /msg/: the suffix is what ReadMessages filters on, the leading timestamp gives the
    /// processing order, and the GUID keeps two messages from the same moment apart. The .tmp
    /// upload is renamed afterwards, so the '.'+to filter does not match a partial file.
    /// </summary>
    public static bool PutMessage(
                string to,
                string keyname,
                byte[] data,
                ref string err
            )
    {
        string path = "/msg/";
        string unique = DTime.ToSortUID(DTime.Now) + "_" + keyname + "_" + Guid.NewGuid().ToString();
        string fn = path + unique + "." + to;
        string tmp = path + unique + ".tmp";
        try
        {
            FTPUtils.write(data, tmp);
            FTPUtils.rename(tmp, fn);
            return true;
        }
        catch (Exception e)
        {
            err = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads '&lt;keyname&gt;.&lt;extension&gt;' while holding the lock named keyname. On a read
    /// failure the lock is released and the exception rethrown to the outer catch, which fills err.
    /// Returns the UnLock result on success; when the lock is refused it returns false with data
    /// null and err untouched.
    /// </summary>
    public static bool GetWithLock(string keyname, string extension, out byte[] data, ref string err)
    {
        data = null;
        string fn = keyname + "." + extension;
        try
        {
            if (FTPUtils.TryLock(keyname))
            {
                try
                {
                    data = FTPUtils.read(fn);
                }
                catch
                {
                    FTPUtils.UnLock(keyname);
                    throw;
                }
                return FTPUtils.UnLock(keyname);
            }
        }
        catch (Exception e)
        {
            err = e.Message;
            return false;
        }
        return false;
    }

    /// <summary>
    /// Uploads to '&lt;keyname&gt;.tmp' before taking the lock, so the transfer runs unlocked and
    /// only the rename is guarded. If the lock is refused the .tmp file stays behind and false is
    /// returned without setting err.
    /// </summary>
    public static bool PutWithLock(string keyname, string extension, byte[] data, ref string err)
    {
        string fn = keyname + "." + extension;
        string tmp = keyname + ".tmp";

        try
        {
            FTPUtils.write(data, tmp);
            if (FTPUtils.TryLock(keyname))
            {
                FTPUtils.rename(tmp, fn);
                return FTPUtils.UnLock(keyname);
            }
        }
        catch (Exception e)
        {
            err = e.Message;
            return false;
        }
        return false;
    }

    /// <summary>
    /// Treats data as UTF-8 SQL text, the dump SendDatabase sends, and runs it through
    /// FTPUtils.MySqlExec. It returns true after the call, so ProcessMessage deletes the message
    /// unless an exception escapes.
    /// </summary>
    public static bool ReceiveDatabase(string server, string user, string password, byte[] data)
    {
        string text = Encoding.UTF8.GetString(data);
        FTPUtils.MySqlExec(server, user, password, text);
        return true;
    }

    /// <summary>
    /// Dumps a whole database and sends it to 'to' as a gzip 'database' message, at most once per
    /// 'hours'. It does nothing and returns true unless the sender matches UserName and
    /// Task.Settings field 5 matches this machine. It returns false when settings are missing or
    /// shorter than six fields. The last send time lives in the flag
    /// '&lt;keyname&gt;__&lt;from&gt;' with keyname 'database__&lt;database&gt;'.
    /// </summary>
    public static bool SendDatabase(
            OfficeInfo.IDs oFrom,
            OfficeInfo.IDs oTo,
            string database,
            int hours,
            ref string err
        )
    {

        string from = oFrom.ToString();
        string to = oTo.ToString();

        Logger.Trace("send database: " + database + " from  " + from + " to " + to + " every " + hours);
        if (from.ToUpper() != UserName.ToUpper()) return true;


        string[] st = Task.Settings(UserName);
        if (st != null && st.Length >= 6)
        {
            string server = st[0];
            string user = st[2];
            string password = st[3];
            string machine = st[5];
            if (machine.ToUpper() != Environment.MachineName.ToUpper())
                return true;

            if (from == UserName)
            {
                Logger.Trace("Begin");
                string keyname = "database__" + database;
                byte[] bb = FTPData.GetFlag(keyname, from);
                DTime time = CMN.Utils.UnpackTypeObject(bb) as DTime;
                Logger.Trace("Last Time: " + DTime.ToMMddyyyyHHmmSS(time, "/"));
                // Example: hours 4 and a flag time of 08:00 return true without sending until the
                // clock passes 12:00; a missing flag sends at once.
                if (time != null && time.Value.AddHours(hours) > DateTime.Now)
                    return true;
                Logger.Trace("sending");
                string dump = FTPUtils.MySqlDump(server, database, user, password);
                bb = System.Text.Encoding.UTF8.GetBytes(dump);
                Record rr = new Record();
                rr["data"] = bb;
                rr["gzip"] = "yes";
                rr["type"] = "database";
                bool ok = FTPData.PutMessage(to, keyname, rr, ref err);
                if (ok)
                {
                    // The flag is written only after the message is stored, so a failed put is
                    // retried on the next call; it records the current time, not the dump's.
                    ok = FTPData.PutFlag(keyname, from, CMN.Utils.PackTypedObject(DTime.Now), ref err);
                }
                Logger.Trace("End");
                return ok;
            }
        }
        return false;
    }


    /// <summary>
    /// True only when name equals UserName ignoring case and Task.Settings(UserName) has at least
    /// six fields whose field 5 equals this machine's name ignoring case. The send methods use it
    /// to run only on the machine configured for the sending office.
    /// </summary>
    public static bool CheckMachine(string name)
    {
        if (name.ToUpper() != UserName.ToUpper())
            return false;
        string[] st = Task.Settings(UserName);
        string machine;
        if (st == null || st.Length < 6)
            return false;

        machine = st[5];
        if (machine.ToUpper() != Environment.MachineName.ToUpper())
            return false;
        return true;
    }

    /// <summary>
    /// Sets the process-wide FileNetworkItem.Path to a fixed local folder and writes each received
    /// file there at FilePath(section, uid), both taken from the file as parsed by Read. Returns
    /// false when the folder is missing or data is null. A file that fails to parse throws, so
    /// files written before it stay and the message is not deleted.
    /// </summary>
    static public bool ReceiveEligibility(byte[] data)
    {
        FileNetworkItem.Path = "c:\\kdcdata\\docs";

        if (!System.IO.Directory.Exists(FileNetworkItem.Path))
            return false;

        if (data == null)
            return false;
        object[] oo = CMN.Utils.UnpackTypeObjectList(data);

        foreach (object o in oo)
        {
            byte[] bb = o as byte[];
            FileNetworkItem f = new FileNetworkItem();
            if (!f.Read(bb, true, true))
                throw new Exception("Wrong Eligibility File Received");
            System.IO.File.WriteAllBytes(FileNetworkItem.FilePath(f.Section, f.UID), bb);
        }

        return true;
    }

    /// <summary>
    /// Runs only on the machine configured for the fixed sending office. It lists eligibility rows
    /// of members who are clients in the given database, builds each file's uid with
    /// MakeUID(member, date), and keeps the files whose FileNetworkItem modification time is after
    /// the flag. The flag then stores the newest modification time sent, not the clock time.
    /// Returns true with nothing sent when no file is newer.
    /// </summary>
    static public bool SendEligibility(OfficeInfo.IDs to, string database, ref string err)
    {
        OfficeInfo.IDs oFrom = OfficeInfo.IDs.TELBELIA;
        string from = oFrom.ToString();

        if (!CheckMachine(from))
            return true;

        string keyname = "eligibility_files__" + database;

        // Path is static state shared with other FileNetworkItem users; Modified and FilePath
        // below resolve against it.
        Common.FileNetworkItem.Path = "c:\\kdcenter\\Employees\\photo";

        if (!System.IO.Directory.Exists(Common.FileNetworkItem.Path))
            return false;

        byte[] bb = FTPData.GetFlag(keyname, from);
        DTime time = CMN.Utils.UnpackTypeObject(bb) as DTime;
        DTime newtime = null;
        string sql =
            "select e.member, e.date from billing.eligibility_page  e " +
            "inner join {0}.clients c on c.medicaid=e.member";
        // The database name becomes the schema of the clients table in the join.
        sql = String.Format(sql, database);
        CMN.DBItem<CMN.DBRecord.Item>.List_t l = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
        CMN.DBItem<CMN.DBRecord.Item>.LoadList(
                global::sql.database.General,
                sql,
                l
            );

        List<string> files = new List<string>();

        foreach (CMN.DBRecord.Item i in l)
        {
            string m = i.getString("member");
            DateTime d = i.getDate("date").Date;
            string uid = Billing.MedicaidEligibility.MakeUID(m, d);
            DTime modified = FileNetworkItem.Modified("eligibility", uid);
            if (modified == null)
                continue;
            // Example: with a flag of 10:00, a file modified at 10:00 is skipped because of <=,
            // while one modified at 10:05 is sent and raises newtime to 10:05 if it is the latest.
            if (time != null && modified.Value <= time.Value)
                continue;
            files.Add(uid);
            if(newtime==null || newtime.Value<modified.Value)
                newtime = modified;
        }
        bool ok = true;
        if (files.Count > 0)
        {
            byte[] data = null;
            List<byte[]> ff = new List<byte[]>();
            foreach (string s in files)
            {
                byte[] tt = System.IO.File.ReadAllBytes(FileNetworkItem.FilePath("eligibility", s));
                ff.Add(tt);
            }
            data = CMN.Utils.PackTypeObjectList(ff.ToArray());
            if (data != null)
            {
                Record d = new Record();
                d["data"] = data;
                d["type"] = "eligibility_files";
                ok = FTPData.PutMessage(to.ToString(), keyname, d, ref err);
                if (ok)
                {
                    ok = FTPData.PutFlag(keyname, from, CMN.Utils.PackTypedObject(newtime), ref err);
                }
            }
        }
        return ok;
    }

    /// <summary>
    /// Expects alternating relative name and bytes, e.g. ["a\\b.txt", bytes, "c.txt", bytes]; a
    /// null unpack or an odd count returns false before anything is written. Names containing '..'
    /// are skipped, the others are written under destFolder after their directories are created. A
    /// failure midway is logged and returns false, leaving files written earlier in place.
    /// </summary>
    public static bool ReceiveFolderUpdate(byte[] data, string destFolder)
    {
        object[] oo = CMN.Utils.UnpackTypeObjectList(data);
        if (oo == null || oo.Length % 2 != 0)
            return false;
        try
        {
            for (int i = 0; i < oo.Length; i += 2)
            {
                string fn = oo[i] as string;
                byte[] bb = (byte[])oo[i + 1];
                if (fn.Contains(".."))
                    continue;
                fn = destFolder + "\\" + fn;
                System.IO.FileInfo fi = new System.IO.FileInfo(fn);
                System.IO.Directory.CreateDirectory(fi.Directory.FullName);
                System.IO.File.WriteAllBytes(fn, bb);
            }
            return true;
        }
        catch (Exception e)
        {
            Logger.Log(e.Message);
            return false;
        }
    }

    public static bool DownloadFolder(string keyname, string destination, ref string err, out bool updated)
    {
        updated = false;
        bool ok = true;

        try
        {
            string[] l = FTPUtils.Dir(keyname);
            string logdir = destination + "\\updatelog";
            System.IO.Directory.CreateDirectory(logdir);
            SortedList<DateTime, byte[]> ll =
                new SortedList<DateTime, byte[]>();
            foreach (string f in l)
            {
                if (f.EndsWith(".pck") && f.Length == 18)
                {
                    if (System.IO.File.Exists(logdir + "\\" + f))
                        continue;
                    DTime t = DTime.FromSortUID(f.Substring(0, 14));
                    byte[] bb = FTPUtils.read(keyname + "/" + f);
                    ll[t.Value] = bb;
                }
            }
            if (ll.Count > 0)
            {
                foreach (DateTime dt in ll.Keys)
                {
                    byte[] bb = CMN.Utils.Decrypt(ll[dt], FTPUtils.Key16, FTPUtils.Key32);
                    bb = CMN.Utils.GZipDecompress(bb);
                    object[] oo = CMN.Utils.UnpackTypeObjectList(bb);
                    if (!(oo != null && oo.Length % 2 == 2))
                    {
                        for (int i = 0; i < oo.Length; i += 2)
                        {
                            string fn = oo[i] as string;
                            fn = destination + "\\" + fn;
                            System.IO.FileInfo fi = new System.IO.FileInfo(fn);
                            System.IO.Directory.CreateDirectory(fi.Directory.FullName);
                            System.IO.File.WriteAllBytes(fn, oo[i + 1] as byte[]);
                        }
                        
                        // The log copy is written after the files, so if writing stops before this
                        // line the package is applied again next time.
                        System.IO.File.WriteAllBytes(logdir + "\\" + DTime.ToSortUID(new DTime(dt)) + ".pck", ll[dt]);
                    }
                }
                updated = true;
            }

        }
        catch (Exception e)
        {
            err = e.Message;
            ok = false;
        }
        return ok;
    }

    /// <summary>
    /// Publishes the files under sourceFolder changed since the time in
    /// '&lt;keyname&gt;/update.time' as one encrypted .pck named after the newest LastWriteTime
    /// among them, then moves update.time up to that value. extensions is a comma- or
    /// space-separated list where '!' marks an exclusion; paths lists relative lowercase paths that
    /// bypass the extension filters. Returns false without err when sourceFolder is missing.
    /// </summary>
    public static bool UploadFolder(
            string keyname,
            string sourceFolder,
            string extensions,
            ref string err,
            string [] paths = null,
            bool gzip = true
        )
    {
        bool ok = true;
        try
        {
            extensions = extensions.Trim();
            string[] exts = (extensions == null || extensions == "") ? null : extensions.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries);
            if (!System.IO.Directory.Exists(sourceFolder))
                return false;
            string timeKey = keyname + "/update.time";
            // When nothing here unpacks to a DTime, lastUpdateTime is null and GetFilesNewerThan
            // returns each file that passes the filters.
            DTime lastUpdateTime = CMN.Utils.UnpackTypeObject(FTPUtils.read(timeKey)) as DTime;
            Dictionary<string, System.IO.FileInfo> ff = FTPData.GetFilesNewerThan(lastUpdateTime, sourceFolder, exts, paths);
            if (ff.Count > 0)
            {
                List<object> cc = new List<object>();
                DTime newUpdateTime = null;
                foreach (string fn in ff.Keys)
                {
                    cc.Add(fn);
                    cc.Add(System.IO.File.ReadAllBytes(ff[fn].FullName));
                    // Only file write times count here, not the directory creation times that
                    // GetFilesNewerThan also compares.
                    if (newUpdateTime == null || ff[fn].LastWriteTime > newUpdateTime.Value)
                        newUpdateTime = new DTime(ff[fn].LastWriteTime);
                }
                byte[] bb = CMN.Utils.PackTypeObjectList(cc.ToArray());
                bb = CMN.Utils.GZipCompress(bb);
                bb = CMN.Utils.Encrypt(bb, FTPUtils.Key16, FTPUtils.Key32);
                // Naming the package after the newest write time gives DownloadFolder its
                // 14-character sort key and its apply order.
                string unique = DTime.ToSortUID(newUpdateTime);
                string fn2 = keyname + "/" + unique + ".pck";
                string tmp = keyname + "/" + unique + ".tmp";
                FTPUtils.write(bb, tmp, false);
                FTPUtils.rename(tmp, fn2);
                FTPUtils.write(CMN.Utils.PackTypedObject(newUpdateTime), timeKey, false);
                FTPUtils.UnLock(keyname);
            }
        }
        catch (Exception e)
        {
            err = e.Message;
            ok = false;
        }
        return ok;
    }

    /// <summary>
    /// Sends the files under source that changed since the last send as a gzip 'folder_transfer'
    /// message carrying dest, where ReceiveFolderUpdate writes them. It does nothing and returns
    /// true off the sender's configured machine, and returns false when source is missing. The flag
    /// records DTime.Now after a successful put, and the next run compares file times with it.
    /// </summary>
    public static bool SendFolderUpdate(OfficeInfo.IDs from, string source, string extensions, OfficeInfo.IDs to, string dest, string key, ref string err, string title=null)
    {
        if (!CheckMachine(from.ToString()))
            return true;
        extensions = extensions.Trim();
        string[] exts = (extensions == null || extensions == "") ? null : extensions.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries);
        if (!System.IO.Directory.Exists(source))
            return false;

        string keyname = "folder_transfer__" + key;
        DTime lastUpdateTime = GetDateFlag(keyname, from.ToString());
        byte[] bb = null;

        bool ok = true;
        
            Dictionary<string, System.IO.FileInfo> ff = FTPData.GetFilesNewerThan(lastUpdateTime, source, exts);
            if (ff.Count > 0)
            {
                List<object> cc = new List<object> ();
                foreach (string fn in ff.Keys)
                {
                    cc.Add(fn);
                    cc.Add(System.IO.File.ReadAllBytes(ff[fn].FullName));
                }
                bb = CMN.Utils.PackTypeObjectList(cc.ToArray());
            }
            if (bb != null)
            {
                Record d = new Record();
                d["data"] = bb;
                d["type"] = "folder_transfer";
                d["gzip"] = "yes";
                d["destination"] = dest;
                ok = FTPData.PutMessage(to.ToString(), keyname, d, ref err);
                if (ok)
                {
                    ok = FTPData.PutFlag(keyname, from.ToString(), CMN.Utils.PackTypedObject(DTime.Now), ref err);
                }
            }
        return ok;
    }

    /// <summary>
    /// Expects triples of (PackRecords bytes, destination table, clear flag), e.g. two tables give
    /// six elements; another count returns false. It first builds each command, an optional 'delete
    /// from &lt;table&gt;' and one insert per record, then runs them in one transaction, so either
    /// all tables change or none. A triple whose bytes are null or empty or whose table name is
    /// empty is skipped whole, delete included.
    /// </summary>
    static public bool ReceiveQuery(byte[] data)
    {
        object[] oo = CMN.Utils.UnpackTypeObjectList(data);
        if (oo==null || (oo.Length % 3)!=0)
            return false;

        List<System.Data.IDbCommand> ll = new List<System.Data.IDbCommand>();
        for (int i = 0; i < oo.Length; i += 3)
        {
            byte[] b1 = oo[i] as byte[];
            string t1 = oo[i + 1] as string;
            bool clear = Convert.ToBoolean(oo[i + 2]);
            if (b1 != null && b1.Length > 0 && t1 != null && t1.Length > 0)
            {
                if (clear)
                    ll.Add(CMN.DB.Command("delete from " + t1, sql.database.General.Open));
                List<Record> rr = UnPackRecords(b1);
                if (rr != null && rr.Count > 0)
                {
                    foreach (Record r in rr)
                    {
                        ll.Add(CMN.DB.InsertCommand(sql.database.General.Open, null, t1, r));
                    }
                }
            }
        }
        if (ll.Count > 0)
        {
            System.Data.IDbConnection conn = sql.database.General.Open;
            System.Data.IDbTransaction tran = CMN.DB.BeginTransaction(conn);
            bool ok = true;
            foreach (System.Data.IDbCommand command in ll)
            {
                command.Connection = conn;
                command.Transaction = tran;
                // A negative affected-row count stops the loop and the transaction is rolled back.
                ok = command.ExecuteNonQuery() >= 0;
                if (!ok)
                    break;
            }
            if (ok)
            {
                tran.Commit();
            }
            else
            {
                tran.Rollback();
            }
            return ok;
        }
        return true;
    }

    /// <summary>
    /// Wraps one query and destination table into a TransferTables and sends it through the list
    /// overload.
    /// </summary>
    public static bool SendQuery(OfficeInfo.IDs oFrom, OfficeInfo.IDs oTo,
            string keyname, int hours, string query, string destTable,
            string title,
            ref string err, bool clearBeforeInsert = true)
    {
        TransferTables tt = new TransferTables();
        tt.Add(query, destTable, title, clearBeforeInsert);
        return SendQuery(oFrom, oTo, keyname, hours, tt, ref err);
    }

    /// <summary>
    /// Runs only on the sender's configured machine, at most once per 'hours'. Each TransferTables
    /// entry becomes a triple of PackQuery bytes, destination table and clear flag, the layout
    /// ReceiveQuery reads. The prefixed keyname names both the message and the flag. Exceptions set
    /// err and give false.
    /// </summary>
    public static bool SendQuery(OfficeInfo.IDs oFrom, OfficeInfo.IDs oTo,
            string keyname, int hours, TransferTables tt, ref string err)
    {
        string from = oFrom.ToString();
        string to = oTo.ToString();

        if (!CheckMachine(from))
            return true;

        keyname = "tables_transfer__" + keyname;

        DTime date = FTPData.GetDateFlag(keyname, from);
        // Example: a flag at 08:00 with hours 4 returns true without sending until 12:00; a
        // missing flag sends at once.
        if (!(date == null || date.Value.AddHours(hours) <= System.DateTime.Now))
            return true;

        try
        {
            List<object> t2 = new List<object>();
            foreach (TransferTables.Info t in tt.List)
            {
                t2.Add(FTPData.PackQuery(sql.database.General.Open, t.query));
                t2.Add(t.destTable);
                t2.Add(t.clear);
            }
            byte[] bb = CMN.Utils.PackTypeObjectList(t2.ToArray());
            if (bb != null)
            {
                Record d = new Record();
                d["data"] = bb;
                d["type"] = "tables_transfer";
                d["gzip"] = "yes";
                bool ok = FTPData.PutMessage(to, keyname, d, ref err);
                if (ok)
                {
                    ok = FTPData.PutFlag(keyname, from, CMN.Utils.PackTypedObject(DTime.Now), ref err);
                }
                return ok;
            }

        }
        catch (Exception e)
        {
            err = e.Message;
        }

        return false;
    }

    /// <summary>
    /// Scans sourceFolder recursively and returns files keyed by lowercase path relative to it with
    /// leading backslashes trimmed, e.g. root\Sub\A.TXT under root gives "sub\a.txt". A file is
    /// kept when it passes the filters and its LastWriteTime or its directory's CreationTime is
    /// after time; a null time keeps each file that passes. Filters compare against
    /// FileInfo.Extension, which keeps the leading dot and letter case, so entries must look like
    /// ".txt" or "!.txt".
    /// </summary>
    public static Dictionary<string, System.IO.FileInfo> GetFilesNewerThan(DTime time, string sourceFolder, 
            string[] extensions, string[] paths = null)
    {
        System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(sourceFolder);

        System.IO.FileInfo[] ff = di.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
        List<string> excludes = new List<string>();
        List<string> includes = new List<string>();
        if (extensions != null)
            foreach (string s in extensions)
            {
                if (s.StartsWith("!"))
                    excludes.Add(s.Substring(1));
                else
                    includes.Add(s);
            }
        Dictionary<string, System.IO.FileInfo> result = new Dictionary<string, System.IO.FileInfo>();

        foreach (System.IO.FileInfo f in ff)
        {
            DateTime tm = f.Directory.CreationTime;
            string pp = f.FullName.Substring(di.FullName.Length).Trim(new char[]{'\\'}).ToLower();
            bool isPath = false;
            // pp is lowercase, so entries in paths must be lowercase relative paths to match.
            if (paths != null && paths.Contains(pp))
                isPath = true;

            if (!isPath && includes.Count > 0 && !includes.Contains(f.Extension))
                continue;
            if (!isPath && excludes.Count > 0 && excludes.Contains(f.Extension))
                continue;

            if (time == null || time.Value < f.LastWriteTime || time.Value < tm)
            {
                result[pp] = f;
            }

        }
        return result;
    }

    /// <summary>
    /// Sends the photo files (FileNetworkItem section "emppic", keyed by SSN) of employees enrolled
    /// in or applying to department 3 whose modification time is after the flag, as one packed
    /// list. The flag stores the newest modification time sent.
    /// </summary>
    public static bool SendEmployeesPhotoTOPCS(ref string err)
    {
        string from = OfficeInfo.IDs.TELBELIA.ToString();
        string to = OfficeInfo.IDs.PSS.ToString();
        string keyname = "pcs_employees_photo";

        if (!CheckMachine(from))
            return true;

        keyname = "tables_transfer__" + keyname;
        DTime oldDate = GetDateFlag(keyname, from);

        DTime newDate=null;

        Common.FileNetworkItem.Path = "c:\\kdcenter\\Employees\\photo";

        if (!System.IO.Directory.Exists(Common.FileNetworkItem.Path))
            return false;

        try
        {
            string sql = 
            "select ssn from personal.employees "+
            " where id in (select employee from personal.dep_enroll where department=3 "+
            "union select employee from personal.dep_application where department=3)";
            CMN.DBItem<CMN.DBRecord.Item>.List_t l = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
            CMN.DBItem<CMN.DBRecord.Item>.LoadList(
                    global::sql.database.General,
                    sql,
                    l
                );

            List<string> files = new List<string>();

            foreach (CMN.DBRecord.Item i in l)
            {
                string m = i.getString("ssn");
                DTime modified = FileNetworkItem.Modified("emppic", m);
                if (modified == null)
                    continue;
                if (oldDate!=null && modified.Value <= oldDate.Value)
                    continue;
                files.Add(m);
                if (newDate == null || newDate.Value < modified.Value)
                    newDate = modified;
            }
            byte[] data=null;
            if (files.Count > 0)
            {
                List<byte[]> ff = new List<byte[]>();
                foreach (string s in files)
                {
                    byte[] tt = System.IO.File.ReadAllBytes(
                        Common.FileNetworkItem.FilePath("emppic", s)
                        );
                    ff.Add(tt);
                }

                data = CMN.Utils.PackTypeObjectList(ff.ToArray());
            }
            // With no newer photos data stays null and the method falls through to return false.
            if (data != null)
            {
                Record d = new Record();
                d["data"] = data;
                d["type"] = "pcs_employees";
                bool ok = FTPData.PutMessage(to, keyname, d, ref err);
                if (ok)
                {
                    ok = FTPData.PutFlag(keyname, from, CMN.Utils.PackTypedObject(newDate), ref err);
                }
                return ok;
            }

        }
        catch (Exception e)
        {
            err = e.Message;
        }

        return false;
    }

    /// <summary>
    /// Runs one full cycle: opens FTP when newconnect, sets UserName so settings reload, rebuilds
    /// sql.database.General, reads this user's messages, then runs the fixed list of scheduled
    /// sends. Each 'ok = ok ? X : ok' step is skipped once an earlier one returned false; sends
    /// meant for another machine return true so the chain goes on.
    /// </summary>
    public static bool CheckAndStart(ref string err, string user, bool newconnect = true)
    {
        Logger.Trace("Check And Start...");

        // If Open fails, ok is false and the message reading and sends below are skipped.
        bool ok = 
            newconnect ? FTPUtils.Open() :true;

        UserName = user;
        string[] st = Task.Settings(UserName);
        if (st == null)
            return false;

        // Settings fields 0 to 3 are the MySQL connection values, as in init.
        sql.database.General = new MySqlDatabase(st[0], st[1], st[2], st[3]);

        Logger.Trace("read messages");

        ok = ok ? ReadMessages(UserName, ref err) : ok;

        Logger.Trace("before send");

        ok = ok ? SendEligibility(
                OfficeInfo.IDs.HDM_AH,
                "telbelia_ah",
                ref err
                ) : ok;

        ok = ok ? SendQuery(
                    OfficeInfo.IDs.TELBELIA,
                    OfficeInfo.IDs.HDM_AH,
                    "eligibility_for_valnedex",
                    4,
                    "select e.* from billing.eligibility_page e inner join "+
                        "telbelia_ah.clients c on c.medicaid= e.member",
                    "billing__eligibility",
                    "Members Eligibility Information for ValneDex",
                    ref err
                ) : ok;
        ok = ok ? SendQuery(
                    OfficeInfo.IDs.TELBELIA,
                    OfficeInfo.IDs.HDM_AH,
                    "billing_to_valnedex",
                    4,
                    "select * from billing.medicaid_providers",
                    "billing__medicaid_providers",
                    "List Of Medicaid Providers for ValneDex",
                    ref err
                ) : ok;


        TransferTables tt1;

        ok = ok ? SendEligibility(
                OfficeInfo.IDs.PSS,
                "hdm",
                ref err
                ) : ok;

        ok = ok ? SendEligibility(
                OfficeInfo.IDs.PSS,
                "hdm_ah",
                ref err
                ) : ok;

        // A new TransferTables per call keeps the previous message's entries out of this one.
        tt1 = new TransferTables();

        tt1.Add(
            "select e.* from billing.eligibility_page e inner join hdm.clients c on c.medicaid= e.member",
            "hdm.billing__eligibility",
            "Members Eligibility Information"
        );
        ok = ok ? SendQuery(
                    OfficeInfo.IDs.TELBELIA,
                    OfficeInfo.IDs.PSS,
                    "eligibility_to_hdm",
                    4,
                    tt1,
                    ref err
                ) : ok;

        tt1 = new TransferTables();

        tt1.Add(
            "select e.* from billing.eligibility_page e inner join hdm_ah.clients c on c.medicaid= e.member",
            "hdm_ah.billing__eligibility",
            "Members Eligibility Information"
        );
        ok = ok ? SendQuery(
                    OfficeInfo.IDs.TELBELIA,
                    OfficeInfo.IDs.PSS,
                    "eligibility_to_hdm_ah",
                    4,
                    tt1,
                    ref err
                ) : ok;

        ok = ok ? SendEligibility(
                OfficeInfo.IDs.PSS,
                "pss",
                ref err
                ) : ok;

        ok = ok ? SendQuery(
                    OfficeInfo.IDs.TELBELIA,
                    OfficeInfo.IDs.PSS,
                    "billing_to_pss",
                    4,
                    "select * from billing.medicaid_providers",
                    "billing__medicaid_providers",
                    "List Of Medicaid Providers for PCS",
                    ref err
                ) : ok;

        string query;

        // These tables share one message and one flag, so they are sent together and applied by
        // ReceiveQuery in one transaction.
        TransferTables tt = new TransferTables();
        tt.Add(
            "select * from personal.employees "
            + " where id in (select employee from personal.dep_enroll where department=3 "
            + "union select employee from personal.dep_application where department=3)",
            "personal__employees",
            "List of Employees");
        tt.Add(
            "select * from personal.chart_items where employee in " +
            "(select employee from personal.dep_enroll where department=3 " +
            "union select employee from personal.dep_application where department=3)",
            "personal__chart_items",
            "Chart Check List for Employees"
            );
        tt.Add(
            "select * from personal.chart_types",
            "personal__chart_types",
            "Outline of all Chart Check List Items"
            );
        tt.Add(
            "select * from personal.dep_enroll where department = 3",
            "personal__dep_enroll",
            "Enrollment information"
        );
        tt.Add(
            "select * from personal.dep_application where department=3",
            "personal__dep_application",
            "Applicants information"
        );
        tt.Add(
            "select * from personal.trainings where employee in " +
            "(select employee from personal.dep_enroll where department=3 " +
            "union select employee from personal.dep_application where department=3)",
            "personal__trainings",
            "Trainings information"
        );
        tt.Add(
            "select * from personal.languages",
            "personal__languages",
            "Outline of employees Languages"
        );
        tt.Add(
            "select * from personal.marital",
            "personal__marital",
            "Outline of employees marital statuses"
        );
        tt.Add(
            "select * from personal.cultures",
            "personal__cultures",
            "Outline of employees cultures"
        );
        tt.Add(
            "select * from personal.races",
            "personal__races",
            "Outline of employees races"
        );

        query = 
            "select cv.date,c.medicaid from telbelia.client_visits cv "+
            "inner join telbelia.clients c on c.id=cv.client "+
            " where cv.status <> 2 and cv.date >={0} and length(c.medicaid)=12 "+
            " union "+
            "select cv.date,c.medicaid from telbelia_ah.client_visits cv "+
            "inner join telbelia_ah.clients c on c.id=cv.client "+
            " where cv.status <> 2  and cv.date >={0}  and length(c.medicaid)=12";
        query += " union "+
            "select cv.date,c.medicaid from telbelia_cl.client_visits cv " +
            "inner join telbelia_cl.clients c on c.id=cv.client " +
            " where cv.status <> 2  and cv.date >={0}  and length(c.medicaid)=12";

        // The one formatted value, yesterday's date, replaces each {0} in the three union
        // branches, so visits from yesterday onward are sent.
        query = String.Format(
                query,
                CMN.DB.Format.Value(DateTime.Now.Date.AddDays(-1))
            );

        tt.Add(
            query,
            "adh__visits",
            "Information about ADH visits"
        );
        tt.Add(
            "select e.* from billing.eligibility_page e inner join pss.clients c on c.medicaid= e.member",
            "billing__eligibility",
            "Members Eligibility Information"
        );

        ok = ok ? SendQuery(
                    OfficeInfo.IDs.TELBELIA,
                    OfficeInfo.IDs.PSS,
                    "personal_to_pcs",
                    4,
                    tt,
                    ref err
                ) : ok;

        // Runs whether or not the steps above succeeded.
        FTPPipe.DoAll(false);

        Logger.Trace("a3");

        if (newconnect) FTPUtils.Close();
        Logger.Trace("a4");
        
        return ok;
    }


    static string username_ = null;
    /// <summary>
    /// Loads Task.Settings for the current user: fields 0 to 3 build the MySQL database and field 4
    /// is split on commas, spaces or semicolons into Boxes, with null giving none. When settings
    /// are null, General and Boxes keep their previous values.
    /// </summary>
    static void init()
    {
        string[] st = Task.Settings(username_);
        if (st != null)
        {
            sql.database.General = 
                new MySqlDatabase(st[0], st[1], st[2], st[3]);
            string[] bb;
            if (st[4] != null)
                bb = st[4].Split(new string[] { ",", " ", ";" }, StringSplitOptions.RemoveEmptyEntries);
            else
                bb = new string[0];
            Boxes = bb;
        }
    }
    static public string UserName
    {
        get
        {
            return username_;
        }
        // Setting the name reloads settings through init, so changing users switches the database
        // connection too.
        set
        {
            username_ = value;
            init();
        }
    }
    /// <summary>
    /// Schema names whose outbox tables SendOutboxMessages drains.
    /// </summary>
    static public string[] Boxes = new string[0];

    /// <summary>
    /// Queues a message by inserting its serialized text and recipient into the 'outbox' table
    /// inside the caller's transaction; SendOutboxMessages later delivers rows whose sent is null.
    /// </summary>
    static public bool CreateOutboxMessage(
            System.Data.IDbConnection conn,
            System.Data.IDbTransaction tran,
            string to,
            OutboxMessage mes,
            ref string err)
    {
        Record r = new Record();
        r["msg"] = mes.ToString();
        r["to"] = to;
        string query = CMN.DB.Format.InsertQuery("outbox", r, "");
        long id = 0;
        return CMN.DB.InsertRow(CMN.DB.QueryCommand(query,conn, tran), ref id, ref err);
    }

    /// <summary>
    /// For each schema in boxes, sends the unsent outbox rows in daterec order through SendMessage
    /// and stamps each one's sent column right after. Rows already stamped stay sent if a later row
    /// fails; if the stamp fails after a send, that message goes out again next run.
    /// </summary>
    static public void SendOutboxMessages(System.Data.IDbConnection conn, string [] boxes)
    {
        foreach (string box in boxes)
        {
            List<Record> packages = new List<Record>();

            CMN.DBItem<CMN.DBRecord.Item>.List_t l = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
            CMN.DBItem<CMN.DBRecord.Item>.LoadList(
                        CMN.DB.QueryCommand
                            (
                            "select * from " + box + ".outbox where sent is null order by daterec", 
                            conn
                            ), 
                        l
                    );
            if (l.Count > 0)
            {
                foreach (CMN.DBRecord.Item r in l)
                {
                    string msg = r.getString("msg");
                    string to = r.getString("to");
                    uint id = r.getUInt("id");
                    SendMessage(msg, to, false);
                    CMN.DB.ExecuteOnRowMessage(
                        conn, 
                        "update "+box+".outbox set sent = CURRENT_TIMESTAMP where id = "+id
                    );
                }
            }
        }
    }

    public delegate void LogFunction(string s);
    static public LogFunction WriteLog = null;

    /// <summary>
    /// Forwards to WriteLog when a handler is set; otherwise the text is dropped.
    /// </summary>
    static void Log(string s)
    {
        if (WriteLog != null)
            WriteLog(s);
    }

    /// <summary>
    /// Fetches url with GET and reads the body as UTF-8 into txt; errors set err, are logged and
    /// return false.
    /// </summary>
    static bool GetWebPage(string url, ref string txt, ref string err)
    {
        bool ok = false;
        try
        {
            System.Net.HttpWebRequest webrequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            webrequest.Method = "GET";
            System.Net.HttpWebResponse webresponse =
                (System.Net.HttpWebResponse)webrequest.GetResponse();
            System.IO.Stream rstr = webresponse.GetResponseStream();
            Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
            System.IO.StreamReader loResponseStream =
                new System.IO.StreamReader(rstr,enc);
            txt = loResponseStream.ReadToEnd();
            
            webresponse.Close();
            ok = true;
        }
        catch (Exception e)
        {
            err = e.Message;
            Logger.Log(e.Message);
        }
        return ok;
    }


    static public void write_file(string txt, string keyname)
    {
        write_file(txt, keyname, true);
    }

    /// <summary>
    /// Stores text under a versioned key: the body goes to '&lt;keyname&gt;.&lt;n+1&gt;', then the
    /// key file is rewritten to n+1, then the old version file is deleted. Example: a key at
    /// version 3 uploads "k.4", rewrites the key to "4" and deletes "k.3". Rewriting the key also
    /// drops the receiver names that WriteUsedFlag appended.
    /// </summary>
    static public void write_file(string txt, string keyname, bool zip)
    {
        byte[] bb = Encoding.UTF8.GetBytes(txt);
        if (zip) bb = CMN.Utils.GZipCompress(bb);
        bb = Utils.Pack.Encrypt(
            bb,
            FTPUtils.Key16,
            FTPUtils.Key32,
            System.Security.Cryptography.PaddingMode.PKCS7
        );
        // A missing key reads as version 0, so the first write makes version 1 and deletes
        // nothing.
        KeyInfo ki = ReadKey(keyname);
        uint v = ki.Version + 1;
        FTPUtils.FTP.Put(bb, file_path(keyname, v));
        WriteKey(keyname, v);
        if (ki.Version != 0)
        {
            FTPUtils.delete(FTPData.file_path(keyname, ki.Version));
        }
    }

    /// <summary>
    /// Follows ReadKey to the current version and returns its decrypted, optionally decompressed
    /// UTF-8 text, or "" when there is no version or any step fails. With setasused, a UserName not
    /// yet in the key's receiver list is appended to the key file.
    /// </summary>
    static public string read_file(string keyname, bool zip, bool setasused)
    {
        string rez = "";
        KeyInfo ki = ReadKey(keyname);
        if (ki.Version != 0)
        {
            try
            {
                byte[] bb = FTPUtils.FTP.Get(file_path(keyname, ki.Version));
                byte[] bb1 = CMN.Utils.Decrypt(bb, FTPUtils.Key16, FTPUtils.Key32);
                if (zip)
                {
                    bb1 = CMN.Utils.GZipDecompress(bb1);
                }
                rez = Encoding.UTF8.GetString(bb1);
                if (UserName != null && !ki.Used && setasused)
                {
                    WriteUsedFlag(keyname);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                Logger.Log(e.Message);
            }
        }
        return rez;
    }

    static string file_path(string keyname, uint version)
    {
        return keyname + "." + version;
    }

    /// <summary>
    /// Per-user index file listing message uids separated by newlines.
    /// </summary>
    static string message_news_path(string username)
    {
        return username + ".msg";
    }

    /// <summary>
    /// Returns the uids in this user's index with leading and trailing newlines trimmed; an empty
    /// array when UserName is null, the file is empty or reading fails.
    /// </summary>
    static public string[] NewMessages()
    {
        if (UserName != null)
        {
            try
            {
                byte[] bb = FTPUtils.FTP.Get(message_news_path(UserName));
                if (bb.Length > 0)
                {
                    string txt = Encoding.UTF8.GetString(bb);
                    txt = txt.Trim('\n');

                    return txt.Split('\n');
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
        }
        return new string[0];
    }

    /// <summary>
    /// Removes uid from the index and then deletes the message file itself. Example: "\nA\nB\nC"
    /// minus B becomes "\nA\n\nC", the "\n\n" collapse makes "\nA\nC" and trimming gives "A\nC".
    /// When the index is empty nothing is deleted.
    /// </summary>
    static public void RemoveMessage(string username, string uid)
    {
        try
        {
            byte[] bb = FTPUtils.FTP.Get(message_news_path(username));
            if (bb.Length > 0)
            {
                string txt = Encoding.UTF8.GetString(bb);
                txt = txt.Replace(uid, "").Replace("\n\n", "\n");
                txt = txt.Trim('\n');
                FTPUtils.FTP.Put(Encoding.UTF8.GetBytes(txt), message_news_path(username));
                FTPUtils.FTP.Delete(uid);
            }
        }
        catch (Exception e)
        {
            Logger.Log(e.Message);
        }
    }

    /// <summary>
    /// The encrypted body is uploaded under a new GUID before '\n'+uid is appended to the
    /// recipient's index, so the index entry does not point to a missing file.
    /// </summary>
    static private void SendMessage(string txt, string to, bool compress)
    {
        string uid = Guid.NewGuid().ToString();

        byte[] bb = System.Text.Encoding.UTF8.GetBytes(txt);
        bb = CMN.Utils.Encrypt(bb, FTPUtils.Key16, FTPUtils.Key32);
        FTPUtils.FTP.Put(bb, uid);

        FTPUtils.FTP.Put(Encoding.UTF8.GetBytes("\n" + uid), message_news_path(to), true);
    }

    /// <summary>
    /// Only decrypts, matching SendMessage, which does not compress.
    /// </summary>
    static public string ReadMessage(string uid)
    {
        byte[] bb = FTPUtils.FTP.Get(uid);

        bb = CMN.Utils.Decrypt(bb, FTPUtils.Key16, FTPUtils.Key32);
        string txt = Encoding.UTF8.GetString(bb);
        return txt;
    }

    static public byte[] Md5Hash(byte[] bb)
    {
        System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
        return md5.ComputeHash(bb);
    }

    /// <summary>
    /// MD5 over the packed alternating key/value list in the dictionary's enumeration order,
    /// Base64-encoded with '=' padding turned into '0'. Equal entries in a different order can give
    /// a different hash.
    /// </summary>
    static public string CalculateHash(Dictionary<string, object> data)
    {
        List<object> l = new List<object>();
        foreach (string s in data.Keys)
        {
            l.Add(s);
            l.Add(data[s]);
        }
        byte[] bb = CMN.Utils.PackTypeObjectList(l.ToArray());
        System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
        bb = md5.ComputeHash(bb);
        return Convert.ToBase64String(bb).Replace("=", "0");
    }

    /// <summary>
    /// Dumps the database and stores the text through write_file, which compresses and versions it.
    /// </summary>
    static public void PutDatabase(string server, string database, string user, string password, string keyname)
    {
        string txt;
        txt = FTPUtils.MySqlDump(server, database, user, password);
        write_file(txt, keyname);
    }

    /// <summary>
    /// Reads the current version without marking it, runs the SQL, and marks it used only after the
    /// run returned; any exception is logged and gives false.
    /// </summary>
    static public bool GetDatabase(string keyname, string server, string user, string password)
    {
        try
        {
            string txt;
            Logger.Trace("Read File of " + keyname);
            txt = read_file(keyname, true, false);
            Logger.Trace("exec sql of " + keyname);
            FTPUtils.MySqlExec(server, user, password, txt);
            if (UserName != null)
            {
                Logger.Trace("Mark as used by " + UserName);
                WriteUsedFlag(keyname);
            }
            return true;
        }
        catch (Exception e)
        {
            System.Console.WriteLine(e.Message);
            Logger.Log(e.Message);
        }
        return false;

    }

    /// <summary>
    /// Loads the query's rows and packs them with PackRecords, which gives null when there are no
    /// rows.
    /// </summary>
    static public byte[] PackQuery(System.Data.IDbConnection conn, string query)
    {
        CMN.DBItem<CMN.DBRecord.Item>.List_t l = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
        CMN.DBItem<CMN.DBRecord.Item>.LoadList(
                    CMN.DB.QueryCommand( query, conn ), 
                    l
                );
        List<Record> rr = new List<Record>();
        foreach (CMN.DBRecord.Item i in l)
        {
            rr.Add(i);
        }
        return PackRecords(rr);
    }

    /// <summary>
    /// Flattens records into [n, name1..namen, values of row 1, values of row 2, ...], taking the
    /// names from the first record. Example: two records with keys id and name give [2, "id",
    /// "name", 1, "a", 2, "b"]. Values follow each record's own key order, and a count mismatch is
    /// only logged. Returns null for an empty list.
    /// </summary>
    static public byte[] PackRecords(List<Record> records)
    {
        if (records.Count == 0)
            return null;
        string[] names = records[0].Keys.ToArray();
        List<object> oo = new List<object>();
        oo.Add(names.Length);
        oo.AddRange(names);
        foreach (Record r in records)
        {
            oo.AddRange(r.Values.ToArray());
            if ((oo.Count - 1) % names.Length != 0)
            {
                Logger.Log("Error: wrong package");
            }
        }
        Logger.Trace("PackRecord: "+string.Join(", ",names));
        Logger.Trace("PackRecord: " + oo.Count);
        return CMN.Utils.PackTypeObjectList(oo.ToArray());
    }

    /// <summary>
    /// Rebuilds records from PackRecords' layout: element 0 is the column count n, the next n are
    /// names, the rest are rows of n values. Example: 7 elements with n 2 give two records. If the
    /// value count is not a multiple of n, or oo is null, the list comes back empty.
    /// </summary>
    static public List<Record> UnPackRecords(byte[] bb)
    {
        List<Record> rr = new List<Record>();
        object [] oo = CMN.Utils.UnpackTypeObjectList(bb); 
        if (oo != null)
        {
            int n = (int)oo[0];
            if ((oo.Length - 1) % n == 0)
            {
                string[] names = new string[n];
                for (int i = 0; i < n; i++)
                    names[i] = oo[i + 1] as string;
                for (int i = n + 1; i < oo.Length; i += n)
                {
                    Record r = new Record();
                    for (int j = 0; j < n; j++)
                    {
                        r[names[j]] = oo[i + j];
                    }
                    rr.Add(r);
                }
            }
        }
        return rr;
    }

    /// <summary>
    /// Loads the query's rows and stores them as tab-separated text under keyname through
    /// write_file.
    /// </summary>
    static public void PutTable(System.Data.IDbConnection conn, string query, string keyname)
    {
        CMN.DBItem<CMN.DBRecord.Item>.List_t l = new CMN.DBItem<CMN.DBRecord.Item>.List_t();
        CMN.DBItem<CMN.DBRecord.Item>.LoadList(
                    CMN.DB.QueryCommand( query, conn ), 
                    l
                );
        List<Record> rr = new List<Record>();
        foreach (CMN.DBRecord.Item i in l)
        {
            rr.Add(i);
        }
        PutTable(rr, keyname);
    }

    static void PutTable(List<Record> list, string keyname)
    {
        string txt = RecordsToString(list);
        write_file(txt, keyname);
    }

    /// <summary>
    /// Writes the rows stored under keyname into table in one transaction, marking the key used,
    /// optionally deleting first. On failure it rolls back and shows the error in a message box, so
    /// it needs a UI context. A missing key yields no rows, so ClearBeforeUpdate then only empties
    /// the table.
    /// </summary>
    static public bool GetTable(
            string keyname,
            string table,
            System.Data.IDbConnection conn,
            bool ClearBeforeUpdate
        )
    {
        List<Record> list = GetTable(keyname);

        List<string> list1 = new List<string>();

        if (ClearBeforeUpdate)
            list1.Add("delete from " + table);
        foreach (Record r in list)
        {
            list1.Add(CMN.DB.Format.InsertPlain(table, r));
        }

        System.Data.IDbTransaction trans = CMN.DB.BeginTransaction(conn);
        bool ok = true;
        string err="";
        foreach(string q in list1){
            ok = CMN.DB.ExecuteOnRow(conn, trans, q, ref err);
            if (!ok)
                break;
        }
        if (ok)
        {
            trans.Commit();
        }
        else
        {
            trans.Rollback();
            MessageBox.Show(err);
        }

        return ok;
    }

    static public List<Record> GetTable(string keyname)
    {
        string txt = read_file(keyname, true, true);
        return RecordFromString(txt);
    }

    /// <summary>
    /// Overwrites the key file with the version alone, clearing any receiver list.
    /// </summary>
    static bool WriteKey(string keyname, uint version)
    {
        try
        {
            byte[] bb = Encoding.UTF8.GetBytes(version.ToString());
            FTPUtils.FTP.Put(bb, keyname);
            return true;
        }
        catch (Exception e)
        {
            System.Console.WriteLine(e.Message);
            Logger.Log(e.Message);
        }
        return false;
    }

    /// <summary>
    /// Appends ',UserName' to the key file without checking, so repeated calls add repeated names;
    /// returns true without writing when UserName is null.
    /// </summary>
    static public bool WriteUsedFlag(string keyname)
    {
        try
        {
            if (UserName != null)
            {
                byte[] bb = Encoding.UTF8.GetBytes("," + UserName);
                FTPUtils.FTP.Put(bb, keyname, true);
                return true;
            }
            return true;
        }
        catch (Exception e)
        {
            System.Console.WriteLine(e.Message);
            Logger.Log(e.Message);
        }
        return false;
    }

    static public DTime ModifiedFile(string path)
    {
        DTime rr = null;
        try
        {
            // Shifts the server time back four hours; any failure leaves null.
            rr = new DTime(FTPUtils.FTP.ModTime(path).AddHours(-4));
        }
        catch (Exception)
        {
        }
        return rr;
    }

    /// <summary>
    /// Parses a key file such as "3,u1,u2" into Version 3, Receivers ["u1","u2"] and Used when
    /// UserName is listed. Modified comes from the version file's server time. A missing key leaves
    /// the defaults, Version 0. If the version file's time cannot be read, Version is already set
    /// but Receivers and Used keep their defaults.
    /// </summary>
    static public KeyInfo ReadKey(string keyname)
    {
        KeyInfo ki = new KeyInfo();
        try
        {
            byte[] bb = FTPUtils.FTP.Get(keyname);
            string txt = Encoding.UTF8.GetString(bb);
            string [] tt;
            if (txt != null)
            {
                tt = txt.Split(',');
                if (tt.Length > 0)
                {
                    ki.Version = System.Convert.ToUInt32(tt[0]);
                    ki.Modified = new DTime(FTPUtils.FTP.ModTime(file_path(keyname, ki.Version)).AddHours(-4));
                    if (tt.Length > 1)
                    {
                        ki.Receivers = new List<string>(tt).GetRange(1, tt.Length - 1).ToArray();
                    }
                    if (tt.Length > 1 && UserName != null)
                    {
                        // The search runs over the whole split line, version included, and matches
                        // case-sensitively.
                        ki.Used = (new List<string>(tt)).Contains(UserName);
                    }
                }
            }
        }
        catch (Exception e)
        {
            System.Console.WriteLine(e.Message);
            Logger.Log(e.Message);
        }
        return ki;
    }

    /// <summary>
    /// Wraps the SSN on both sides with the constant in the format string and hashes it with the
    /// database's sha2, so the result comes from the server.
    /// </summary>
    static public string SSNCode(string ssn, System.Data.IDbConnection conn)
    {
        return DBSha256(string.Format("{0}SSN_SALT_PLACEHOLDER{0}", ssn), conn);
    }

    /// <summary>
    /// Passes v as a parameter rather than in the SQL text; returns the scalar as string, or null.
    /// </summary>
    static public string DBSha256(string v, System.Data.IDbConnection conn)
    {
        System.Data.IDbCommand command = CMN.DB.QueryCommand("select sha2(@v,256)", conn);
        System.Data.IDbDataParameter parameter = command.CreateParameter();
        parameter.ParameterName = "@v";
        parameter.Value = v;
        command.Parameters.Add(parameter);
        object o = command.ExecuteScalar();
        return o != null ? (o as string) : null;
    }


    /// <summary>
    /// Parses RecordsToString's text: the first line holds comma-separated column names with an
    /// optional ':string' or ':blob' suffix, then one tab-separated line per record. String columns
    /// turn &lt;tab&gt; and &lt;cln&gt; back into tab and newline, blob columns are decoded from
    /// Base64 after trimming single quotes, and other columns stay as raw text. Empty text gives no
    /// records.
    /// </summary>
    static public List<Record> RecordFromString(string text)
    {
        List<Record> rr = new List<Record>();
        string[] tt = text.Split('\n');
        if (tt.Length > 0)
        {
            string[] t = tt[0].Split(',');
            Dictionary<int, bool> string_type = new Dictionary<int, bool>();
            Dictionary<int, bool> blob_type = new Dictionary<int, bool>();
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i].EndsWith(":string"))
                {
                    string_type.Add(i, true);
                    // Cuts at the first colon, so a column name that itself contains ':' is
                    // shortened.
                    t[i] = t[i].Substring(0, t[i].IndexOf(":"));
                }
                else if (t[i].EndsWith(":blob"))
                {
                    blob_type.Add(i, true);
                    t[i] = t[i].Substring(0, t[i].IndexOf(":"));
                }
            }
            for (int row = 1; row < tt.Length; row++)
            {
                string line = tt[row];
                Record rec = new Record();
                string[] line1 = line.Split('\t');
                System.Diagnostics.Debug.Print(line);
                for (int nn = 0; nn < line1.Length; nn++)
                {
                    string value = line1[nn];
                    if (string_type.ContainsKey(nn))
                    {
                        value = value.Replace("<tab>", "\t");
                        value = value.Replace("<cln>", "\n");
                        rec[t[nn]] = value;
                    }
                    else if (blob_type.ContainsKey(nn))
                    {
                        rec[t[nn]] = System.Convert.FromBase64String(value.Trim('\''));
                    }
                    else
                    {
                        rec[t[nn]] = value;
                    }
                }
                rr.Add(rec);
            }
        }
        return rr;
    }

    /// <summary>
    /// Header columns come from the first record's keys; a column gets ':string' if any record
    /// holds a string in it, otherwise ':blob' if any holds byte[]. Values are formatted by
    /// DB.Format.Value with subs mapping tab and newline to &lt;tab&gt; and &lt;cln&gt;, and follow
    /// each record's own key order. Returns "" for an empty list.
    /// </summary>
    static public string RecordsToString(List<Record> list)
    {
        Dictionary<string, string> subs = new Dictionary<string, string>();
        subs["\t"] = "<tab>";
        subs["\n"] = "<cln>";
        string line = "";
        if (list.Count > 0)
        {
            Dictionary<string, bool> blob_type = new Dictionary<string, bool>();
            Dictionary<string, bool> string_type = new Dictionary<string, bool>();
            foreach (string s in list[0].Keys)
            {
                string_type[s] = false;
                blob_type[s] = false;
            }
            foreach (Record r in list)
            {
                string l = "";
                foreach (string s in r.Keys)
                {
                    if (r[s] != null && r[s].GetType() == typeof(string))
                    {
                        string_type[s] = true;
                    }
                    else if (r[s] != null && r[s].GetType() == typeof(byte[]))
                    {
                        blob_type[s] = true;
                    }
                    if (l.Length > 0) l = l + '\t';
                    string v = CMN.DB.Format.Value(r[s], subs);
                    l += v;
                }
                // Each row starts with "\n", so prepending the header below gives
                // "header\nrow1\nrow2".
                line = line + "\n" + l;
            }
            string l1 = "";
            foreach (string s in string_type.Keys)
            {
                if (l1.Length > 0) l1 += ",";
                l1 += s;
                if (string_type[s])
                {
                    l1 += ":string";
                }
                else if (blob_type[s])
                {
                    l1 += ":blob";
                }
            }
            line = l1 + line;
        }
        return line;
    }
}
