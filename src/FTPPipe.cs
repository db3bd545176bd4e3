/*
 * Moves data between two offices through a shared file store reached via FTPUtils, where each pipe
 * has two ends and the running machine acts as an end when its user and machine name match one. On
 * each run DoAll reads the local end's inbox index and decrypts each listed message file. Matching
 * DataBlocks turn each message into SQL commands, which run in one transaction before the message
 * is deleted. Subclasses then fill outbox_, and SendOutbox writes encrypted messages into the
 * other end's inbox. Per-key index (.nmsg), hash (.hash) and last-sent (.last) files sit beside
 * the message files, guarded by FTPUtils locks on the key.
 */
using CMN;
using sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utils;
using System.Security.Cryptography;
using System.Text;
using FTP;

public class FTPPipe 
{
    /// <summary>
    /// Base for the units a pipe runs on each message: CheckType selects blocks whose type is null
    /// (matching every message) or equal to Message.Type, OnSend fills outgoing data and OnReceive
    /// appends SQL commands for a received message.
    /// </summary>
    public class DataBlock 
    {
        private string type_;

        public DataBlock(string type = null)
        {
            type_ = type;
        }
        public bool CheckType(Message msg)
        {
            return type_ == null || type_ == msg.Type;
        }
        // transfer data to receiver - packtypes
        public virtual void OnSend(FTPPipe.Message msg)
        {

        }
        // receive transfered data and produce sql commands
        public virtual void OnReceive(Message msg, ref List<IDbCommand> commands)
        {

        }
    }
    /// <summary>
    /// Adds fixed SQL statements, independent of the message content, for each received message of
    /// its type; a null or empty argument leaves the statement list empty.
    /// </summary>
    public class ReceiveSql : DataBlock
    {
        private string [] receive_ = new string[0];
        public ReceiveSql(string type, string receive) : base(type)
        {
            if(receive != null && receive.Length > 0) receive_ = new string[] {receive};
        }
        public ReceiveSql(string type, string [] receive) : base(type)
        {
            if(receive != null && receive.Length > 0) receive_ = receive;
        }

        public override void OnReceive(Message msg, ref List<IDbCommand> commands)
        {
            foreach(string rec in receive_)
            {
                if(rec == null || rec.Length == 0) continue;
                // Each command gets database.General.Open as its connection; ExecuteCommands later
                // runs the whole list in one transaction.
                commands.Add(DB.Command(rec, database.General.Open));
            }
        }
        public override void OnSend(FTPPipe.Message msg)
        {
        }

    }

    /// <summary>
    /// Sends the rows of a select query under Data[name_] and, on the receiving side, replays them
    /// as one update per row, wrapped between optional before and after statements.
    /// </summary>
    public class TransferQuery : DataBlock
    {
        protected string select_;
        protected string update_;
        protected string name_;
        /// <summary>
        /// No before or after statements: empty arrays are passed, so only the per-row updates are
        /// produced.
        /// </summary>
        public TransferQuery(string type, string name, string select, string update) : this(type, name, select, new string[0], update, new string[0])
        {
            
        }
        protected string [] sqlBefore_ = null;
        protected string [] sqlAfter_ = null;
        /// <summary>
        /// Wraps each single statement in a one-element array.
        /// </summary>
        public TransferQuery(string type, string name, string select, string sqlBefore, string update, string sqlAfter) : this(type, name, select, new string[] {sqlBefore}, update, new string[] {sqlAfter})
        {
        }
        public TransferQuery(string type, string name, string select, string [] sqlBefore, string update, string [] sqlAfter) : base(type)
        {
            sqlBefore_ = sqlBefore;
            sqlAfter_ = sqlAfter;
            name_ = name;
            select_ = select;
            update_ = update;
        }
        public override void OnSend(FTPPipe.Message msg)
        {
            // Runs select_ on the local general database and stores the packed result under name_;
            // the receiver reads it back with UnPackRecords.
            msg.Data[name_] = FTPData.PackQuery(database.General.Open, select_);
        }
        public override void OnReceive(Message msg, ref List<IDbCommand> commands)
        {
            Utils.Logger.Trace("Transfer Query block receive");
            Utils.Logger.Trace("name:" + name_);
            // A message without name_ in its data produces no commands from this block.
            if(msg.Data.ContainsKey(name_))
            {
                Utils.Logger.Trace("found");
                List<Record> records = null;
                try
                {
                    records = FTPData.UnPackRecords(msg.Value(name_) as byte[]);
                }
                catch(Exception er){Logger.Log(er.Message); throw;}
                // When no rows arrive the before and after statements are not added either, so an
                // empty result yields no commands at all.
                if(records != null && records.Count > 0)
                {
                    Utils.Logger.Trace("" + records.Count);
                    // Commands are appended in a fixed order: before statements, then one update
                    // per record, then after statements.
                    if(sqlBefore_ != null && sqlBefore_.Length > 0)
                    {
                        Utils.Logger.Trace("sql before");
                        foreach(string sql in sqlBefore_)
                        {
                            MySqlDatabase db = database.General as MySqlDatabase;
                            Utils.Logger.Trace(db == null ? "db null " : " db ok ");
                            if(db != null) Utils.Logger.Trace(string.Format("server={0}, db={1}, user={2}",
                                db.Server, db.DataBase, db.User));
                            IDbConnection conn = database.General.Open;
                            Utils.Logger.Trace("create command:" + sql);
                            commands.Add(DB.Command(sql, conn));
                            Utils.Logger.Trace("ok");
                        }
                    }
                    foreach(Record record in records)
                    {
                        // update_ is combined with each record, so two received rows give two
                        // update commands.
                        commands.Add(DB.Command(update_, record, database.General.Open));
                    }
                    if(sqlAfter_ != null && sqlAfter_.Length > 0)
                    {
                        Utils.Logger.Trace("sql after:" + string.Join("\n", sqlAfter_));
                        foreach(string sql in sqlAfter_)
                        {
                            commands.Add(DB.Command(sql, database.General.Open));
                        }
                    }
                }
            }
        }

    }
    /// <summary>
    /// One message of a pipe: Data is what gets packed, encrypted and sent, Headers travel in the
    /// index line, and Received marks an inbox message whose body was read.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// The type lives inside Data, so it is sent with the payload and read back by ReadMessage;
        /// a missing key yields null.
        /// </summary>
        public string Type {get{return Value("type") as string;} set{Data["type"] = value;}}
        /// <summary>
        /// SendOutbox stores Last in the .last file after a successful send, and LastSentData reads
        /// it back.
        /// </summary>
        public object Last {get{return last_;} set{last_ = value;}}
        private object last_ = null;
        public string UID = "";
        public Dictionary<string, object> Data = new Dictionary<string, object>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public object Value(string name) {return Data.ContainsKey(name) ? Data[name] : null;}
        /// <summary>
        /// Missing headers read as an empty string, not null.
        /// </summary>
        public string Header(string name) {return Headers.ContainsKey(name) ? Headers[name] : "";}
        public bool Received = false;
    }
    /// <summary>
    /// Blocks run in list order for both sending and receiving.
    /// </summary>
    protected List<DataBlock> blocks_ = new List<DataBlock>();

    /// <summary>
    /// Registry of all pipes; each constructor adds its instance here, and Create fills it on first
    /// use.
    /// </summary>
    public static List<FTPPipe> List = new List<FTPPipe>();
    public TimeSpan SendInterval {get{return sendInterval_;}}
    /// <summary>
    /// Zero means no interval limit, so SendOutbox sends on every run.
    /// </summary>
    protected TimeSpan sendInterval_ = TimeSpan.Zero;

    public string Title {get{return title_;}}
    private OfficeInfo.IDs end1_, end2_;
    private string title_, key_;
    /// <summary>
    /// Compared with Environment.MachineName by IsEnd1 and IsEnd2.
    /// </summary>
    private string machine1_ = null;
    private string machine2_ = null;

    /// <summary>
    /// Machine names come from Task.Settings through ServerName; an office without settings gets an
    /// empty name and so matches no machine.
    /// </summary>
    public FTPPipe(OfficeInfo.IDs end1, OfficeInfo.IDs end2, string key, string title)
        : this(end1, ServerName(end1), end2, ServerName(end2), key, title)
    {

    }
    /// <summary>
    /// Per-session state keyed by message uid, shared by the end1 and end2 passes of DoAll and
    /// reset by ClearSession.
    /// </summary>
    protected Dictionary<string, Message> inbox_= new Dictionary<string, Message>();
    protected List<Message> outbox_ = new List<Message>();
    protected List<IDbCommand> commands_ = new List<IDbCommand>();
    public FTPPipe(
        OfficeInfo.IDs end1,
        string machine1,
        OfficeInfo.IDs end2,
        string machine2,
        string key,
        string title
    )
    {
        key_ = key;
        title_ = title;
        end1_ = end1;
        end2_ = end2;
        machine1_ = machine1;
        machine2_ = machine2;
        // Registering in the constructor is what makes the instances built in Create reachable
        // from DoAll and PipeInfo.Refresh.
        List.Add(this);
    }

    public static void Create()
    {
        new HandPunchPipe(2, OfficeInfo.IDs.FOOD, "FOOD_SERVER");
        new TransferPSSPhoto();
    }

    /// <summary>
    /// File times are read under the inbox lock, while counts are taken after unlocking because
    /// NewMessages takes the same lock itself; a lock not obtained leaves the time null or the
    /// count zero.
    /// </summary>
    public PipeInfo LoadInfo()
    {
        PipeInfo info = new PipeInfo();
        info.Pipe = this;
        info.Title = Title;
        info.End1 = end1_.ToString();
        info.End2 = end2_.ToString();
        if(FTPUtils.WaitLock(inbox1, 30))
        {
            info.LastReceived1 = LastSentTime(inbox1);
            // Example: a last receive at 10:00 with a one-hour interval gives a next send of
            // 11:15; with no last-sent time the base is now.
            info.NextSend = info.LastReceived1 == null ? DateTime.Now : info.LastReceived1.Value;
            info.NextSend += SendInterval + TimeSpan.FromMinutes(15);
            FTPUtils.UnLock(inbox1);
        }
        info.Inbox1Count = NewMessages(inbox1).Count;
        if(FTPUtils.WaitLock(inbox2, 30))
        {
            info.LastReceived2 = LastSentTime(inbox2);
            FTPUtils.UnLock(inbox2);
        }
        info.Inbox2Count = NewMessages(inbox2).Count;
        return info;
    }

    /// <summary>
    /// Example: end1 PSS, end2 AH and key PHOTO give key1 PSS_PHOTO and key2 PHOTO_AH.
    /// </summary>
    private string key1{get{return string.Format("{0}_{1}", end1_.ToString().ToUpper(), key_);}}
    private string key2{get{return string.Format("{0}_{1}", key_, end2_.ToString().ToUpper());}}

    /// <summary>
    /// End1 reads key1 and writes key2, and end2 reads key2 and writes key1, so each end's outbox
    /// is the other end's inbox.
    /// </summary>
    public string inbox1 {get{return key1;}}
    public string outbox1 {get{return key2;}}

    public string inbox2 {get{return key2;}}
    public string outbox2 {get{return key1;}}

    /// <summary>
    /// Both the FTP user and the machine name must match, case-insensitively; a machine matching
    /// both ends runs both passes.
    /// </summary>
    public bool IsEnd1 {get{return FTPData.UserName.ToUpper() == end1_.ToString().ToUpper() 
        && machine1_.ToUpper() == Environment.MachineName.ToUpper();}}

    public bool IsEnd2 {get{return FTPData.UserName.ToUpper() == end2_.ToString().ToUpper() 
        && machine2_.ToUpper() == Environment.MachineName.ToUpper();}}

    public static void DoAll(bool newconnect)
    {
        string mutexName = "kdcdataexe";

        Logger.Trace("DoAll");
        bool Once;
        // The named mutex is requested at creation; Once is false when another process already
        // owns it, and this run returns at once.
        System.Threading.Mutex processMutex = new System.Threading.Mutex (true, mutexName, out Once);

        if(!Once) 
        {
            Utils.Logger.Trace("Application already running");
            return;
        }
        Utils.Logger.Trace("continue...");
        if(List.Count == 0) Create();
        Logger.Trace("Tasks: " + List.Count);
        string[] login = Task.Settings(FTPData.UserName);
        // A user with no settings entry stops the run before any connection is opened.
        if(login == null) return;
        // With newconnect false, connected starts true and no Open or Close happens here.
        bool connected = newconnect ? FTPUtils.Open() : true;
        Logger.Trace("process mail box");
        FTPMessageBox mailbox = new FTPMessageBox();
        mailbox.Send();
        mailbox.Receive();
        Logger.Trace("done");
        foreach(FTPPipe pipe in List)
        {
            Logger.Trace(pipe.Title + "\n...");

            if(!(pipe.IsEnd1 || pipe.IsEnd2)) continue;

            Logger.Trace("This Machine: " + Environment.MachineName.ToUpper());
            Logger.Trace("First End: " + pipe.end1_.ToString() + ", " + pipe.machine1_);
            Logger.Trace("Second End: " + pipe.end2_.ToString() + ", " + pipe.machine2_);
            // Per end the order is fixed: clear, read the inbox into memory, apply it to the
            // database, let the subclass build the outbox, send, clear again.
            if(pipe.IsEnd1)
            {
                Logger.Trace("First end - " + pipe.end1_.ToString());
                pipe.ClearSession();
                pipe.CheckInbox(pipe.inbox1);
                connected = pipe.ProcessInbox(pipe.inbox1);
                pipe.PrepareOutbox1();
                pipe.SendOutbox(pipe.outbox1);
                pipe.ClearSession();
            }
            if(pipe.IsEnd2)
            {
                Logger.Trace("Second end - " + pipe.end2_.ToString());
                pipe.ClearSession();
                pipe.CheckInbox(pipe.inbox2);
                connected = pipe.ProcessInbox(pipe.inbox2);
                pipe.PrepareOutbox2();
                pipe.SendOutbox(pipe.outbox2);
                pipe.ClearSession();
            }
            // A failed transaction in ProcessInbox stops all remaining pipes for this run; the
            // failed message stays listed and is tried again next run.
            if(!connected) break;
        } 
        if(newconnect) FTPUtils.Close();
    }
    public void PutInOutbox(Message msg) 
    {
        outbox_.Add(msg);
    }
 
    /// <summary>
    /// Empty here; an end whose subclass adds nothing to outbox_ sends nothing.
    /// </summary>
    public virtual void PrepareOutbox1()
    {
    }
    public virtual void PrepareOutbox2()
    {
    }


    /// <summary>
    /// Lets each matching block write its part of msg.Data before sending.
    /// </summary>
    protected virtual void SendBlocks(Message msg)
    {
        foreach(DataBlock data in blocks_)
        {
            if(data.CheckType(msg))
            {
                data.OnSend(msg);
            }
        }
    }
    /// <summary>
    /// Every matching block appends to the same commands_ list, so all of a message's statements
    /// run in one transaction.
    /// </summary>
    protected virtual void ProcessMessage(Message msg)
    {
        Utils.Logger.Trace(msg.Type);
        foreach(DataBlock data in blocks_)
        {
            if(data.CheckType(msg))
            {
                Utils.Logger.Trace("block: on receive");
                data.OnReceive(msg, ref commands_);
            }
        }
    }

    protected virtual void ClearSession()
    {
        inbox_.Clear();
        outbox_.Clear();
        commands_.Clear();
    }

    /// <summary>
    /// An empty command list counts as success, so a message that yields no statements is still
    /// removed from the index; on failure the transaction error is logged and false is returned.
    /// </summary>
    protected virtual bool ExecuteCommands()
    {
        string error = "";
        bool ok = true;
        if(commands_.Count > 0)
        {
            ok = DB.ExecuteInTran(database.General.Open, commands_, ref error);
            if(!ok) 
            {
                Utils.Logger.Log(error);
            }
        }
        return ok;
    }
    /// <summary>
    /// Loads every listed message into inbox_; a body that fails to read keeps Received false, so
    /// ProcessInbox skips it and it remains in the index.
    /// </summary>
    public void CheckInbox(string key)
    {
        Dictionary<string, string> msgs = NewMessages(key);
        Logger.Trace("Found: " + msgs.Count);
        foreach(string uid in msgs.Keys)
        {
            inbox_[uid] = new Message();
            ParseHeaders(msgs[uid], ref inbox_[uid].Headers);
            if(ReadMessage(uid, ref inbox_[uid].Data, inbox_[uid].Headers))
            {
                inbox_[uid].Received = true;
            }
        }
        Logger.Trace("Saved: " + inbox_.Count);
    }
    public bool ProcessInbox(string key)
    {
        foreach(string uid in inbox_.Keys)
        {
            Message m = inbox_[uid];
            if(!m.Received) continue;
            // Clearing per message keeps one message's statements out of another's transaction.
            commands_.Clear();
            Logger.Trace("Process Message: " + uid);
            // An exception while building commands is logged and the message is skipped without
            // being removed.
            try { ProcessMessage(m); } catch(Exception er) { Logger.Log(er.Message); continue; }
            if(ExecuteCommands()) RemoveNewMessage(key, uid); else return false;
        }
        return true;
    }

    /// <summary>
    /// Per-key side files: key.last, whose modification time is the last send time; key.hash, the
    /// hash of the last sent data; and key.nmsg, the index of pending messages.
    /// </summary>
    private static string LastSentPath(string key) {return string.Format("{0}.{1}", key, "last");}
    private static string HashPath(string key) {return string.Format("{0}.{1}", key, "hash");}
    private static string MessagePath(string key) {return string.Format("{0}.{1}", key, "nmsg");}
    
    public static void ClearLastSentData(string key)
    {
        FTPUtils.delete(LastSentPath(key));
    }
    
    public static DTime LastSentTime(string key)
    {
        string lastsent = LastSentPath(key);
        Logger.Trace("path:" + lastsent);
        return FTPData.ModifiedFile(lastsent);        
    }

    /// <summary>
    /// Returns the object SetLastSentData stored; an empty file, written when packing gives null,
    /// reads back as null.
    /// </summary>
    public static object LastSentData(string key)
    {
        byte [] bytes = FTPUtils.read(LastSentPath(key));
        if(bytes == null || bytes.Length == 0) return null;
        return CMN.Utils.UnpackTypeObject(bytes);
    }
    
    private static void SetLastSentData(string key, object o)
    {
        byte[] bytes = CMN.Utils.PackTypedObject(o);
        FTPUtils.write(bytes == null ? new byte[0] : bytes, LastSentPath(key), false);
    }

    /// <summary>
    /// A missing, empty or unreadable hash file gives an empty string; surrounding newlines and
    /// spaces are trimmed before comparison.
    /// </summary>
    private static string LastHash(string key)
    {
        try
        {
            byte[] bytes = FTPUtils.read(HashPath(key));
            if(bytes != null && bytes.Length > 0)
            {
                return Encoding.UTF8.GetString(bytes).Trim(new char[] {'\n', ' '});
            }
        }
        catch(Exception er)
        {
            Utils.Logger.Log(er.Message);
        }
        return "";
    }

    /// <summary>
    /// Index format: one line per message, the uid, a comma, then ';'-separated name=value headers.
    /// Example: 'PHOTO_AH_x.ms,gzip=yes;hash=ab' maps 'PHOTO_AH_x.ms' to 'gzip=yes;hash=ab'. A line
    /// with no comma after its first character becomes a uid with empty headers, and a repeated uid
    /// keeps its last line.
    /// </summary>
    public static Dictionary<string, string> NewMessages(string key)
    {
        Dictionary<string, string> result = new Dictionary<string, string>();
        // If the lock is not obtained, the caller sees no messages for this run.
        if(!FTPUtils.WaitLock(key, 1)) 
        {
            return result;
        }
        try
        {
            byte[] bytes = FTPUtils.read(MessagePath(key));
            if(bytes != null && bytes.Length > 0)
            {
                string[] lines = Encoding.UTF8.GetString(bytes).Split(new char[]{'\n'});
                foreach(string line in lines)
                {
                    string trimmed = line.Trim();
                    if(trimmed.Length == 0) continue;
                    int n = trimmed.IndexOf(',');
                    if(n > 0) result[trimmed.Substring(0, n)] = trimmed.Substring(n + 1);
                    else result[trimmed] = "";
                }
            }
        }
        catch(Exception er)
        {
            Utils.Logger.Log(er.Message);
        }
        FTPUtils.UnLock(key);
        return result;
    }

    /// <summary>
    /// Writes the message body to its own file, then appends its index line and stores the hash
    /// under the key lock; it returns false only when that lock is not obtained.
    /// </summary>
    private static bool SendMessage(string hash, 
        Dictionary<string, object> data, 
        Dictionary<string, string> headers,
        string key)
    {
        headers["hash"] = hash;
        // The uid is the key plus a timestamp with up to seven fractional-second digits (FFFFFFF
        // drops trailing zeros) and '.ms'.
        string uid = key + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_FFFFFFF") + ".ms";
        List<string> headersList = new List<string>();
        foreach(string name in headers.Keys) headersList.Add(string.Format("{0}={1}", name, headers[name]));
        // Compression is chosen by the gzip=yes header, which also travels in the index line so
        // ReadMessage can undo it.
        bool compressEnable = headers.ContainsKey("gzip") && headers["gzip"] == "yes";
        List<object> objects = new List<object>();
        // Data is flattened into alternating name and value entries, and ReadMessage rebuilds
        // pairs from the same layout.
        foreach(string name in data.Keys)
        {
            objects.Add(name);
            objects.Add(data[name]);
        }
        byte [] encoded = CMN.Utils.PackTypeObjectList(objects.ToArray());
        if(compressEnable) encoded = CMN.Utils.GZipCompress(encoded);
        // Order is pack, optional gzip, encrypt; ReadMessage reverses it as decrypt, optional
        // gunzip, unpack.
        encoded = CMN.Utils.Encrypt(encoded, FTPUtils.Key16, FTPUtils.Key32);
        FTPUtils.write(encoded, uid, false);
        if(FTPUtils.WaitLock(key, 30))
        {
            try
            {
                // Newlines in header text become commas so each index entry stays on one line; the
                // leading newline separates it from the previous entry.
                string line = "\n" + uid + "," + string.Join(";", headersList.ToArray()).Replace('\n', ',');
                FTPUtils.write(Encoding.UTF8.GetBytes(line), MessagePath(key), true);
                // An empty hash leaves the stored hash unchanged.
                if(hash != "")
                {
                    FTPUtils.write(Encoding.UTF8.GetBytes(hash), HashPath(key), false);
                }
            }
            finally
            {
                FTPUtils.UnLock(key);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drops every index line starting with uid, deletes the index when nothing is left and deletes
    /// the body file; if the lock is not obtained nothing changes and the message is processed
    /// again next run.
    /// </summary>
    private static void RemoveNewMessage(string key, string uid)
    {
        if(FTPUtils.WaitLock(key, 1))
        {
            try
            {
                string path = MessagePath(key);
                byte[] bytes = FTPUtils.read(path);
                if(bytes != null && bytes.Length > 0)
                {
                    string[] lines = Encoding.UTF8.GetString(bytes).Trim(new char []{'\n'}).Split(new char[]{'\n'});
                    List<string> newlines = new List<string>();
                    foreach(string line in lines)
                        if(!line.StartsWith(uid)) newlines.Add(line);
                    if(newlines.Count > 0)
                    {
                        bytes = Encoding.UTF8.GetBytes(string.Join("\n", newlines));
                        FTPUtils.write(bytes, path, false);
                    }
                    else
                    {
                        FTPUtils.delete(path);
                    }
                    FTPUtils.delete(uid);
                }
            }
            catch(Exception er)
            {
                Utils.Logger.Log(er.Message);
            }
            FTPUtils.UnLock(key);
        }
    }

    /// <summary>
    /// Any exception while reading, decrypting, decompressing or unpacking makes it return false,
    /// with nothing logged.
    /// </summary>
    private static bool ReadMessage(string uid, ref Dictionary<string, object> data, Dictionary<string, string> headers)
    {
        try
        {
            byte[] bytes = FTPUtils.read(uid);
            bool compressEnable = headers.ContainsKey("gzip") && headers["gzip"] == "yes";
            byte[] datain = CMN.Utils.Decrypt(bytes, FTPUtils.Key16, FTPUtils.Key32);
            if(compressEnable) datain = CMN.Utils.GZipDecompress(datain);
            object [] objs = CMN.Utils.UnpackTypeObjectList(datain);
            for(int n = 0; n < objs.Length; n += 2)
            {
                data[objs[n] as string] = objs[n + 1];
            }
            return true;
        }
        catch(Exception)
        {
        }
        return false;
    }
    /// <summary>
    /// Example: 'gzip=yes;hash=ab' gives gzip mapped to yes and hash to ab; empty parts from
    /// doubled ';' are skipped.
    /// </summary>
    public static void ParseHeaders(string hh, ref Dictionary<string, string> headers)
    {
        string [] parts = hh.Split(new char[]{';'});
        foreach(string part in parts)
        {
            if(part.Length == 0) continue;
            string [] kv = part.Split(new char[]{'='});
            headers[kv[0]] = kv[1];
        }
    }

    /// <summary>
    /// Sends only when there is no last-sent time, no interval, or the interval has passed.
    /// Example: with a one-hour interval and a last send at 10:00, a run at 10:30 sends nothing and
    /// one at 11:01 sends.
    /// </summary>
    public void SendOutbox(string key)
    {
        DTime lsent = LastSentTime(key);//exit by sendInterval_
        if(lsent == null || sendInterval_ == TimeSpan.Zero || lsent.Value + sendInterval_ < DateTime.Now)
        {
            string lhash = LastHash(key);
            foreach(Message msg in outbox_)
            {
                string hash = FTPData.CalculateHash(msg.Data);
                // Data whose hash equals the hash stored at the start of this call is not sent
                // again.
                if(hash == lhash) continue;
                if(!SendMessage(hash, msg.Data, msg.Headers, key)) continue;
                if(FTPUtils.WaitLock(key, 30))
                {
                    // Rewriting .last stores msg.Last and also refreshes the file's modification
                    // time, which LastSentTime reads as the send time.
                    SetLastSentData(key, msg.Last);
                    FTPUtils.UnLock(key);
                }
            }
        }
    }

    private static string ServerName(OfficeInfo.IDs o)
    {
        string[] login = Task.Settings(o.ToString());
        return login == null || login.Length < 6 ? "" : login[5];
    }
}
