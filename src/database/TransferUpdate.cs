/*
 * Mirrors files from a source folder at one office into a destination folder at another. The
 * sender collects files changed since the last sent time, filtered by extension. It packs them as
 * alternating pairs of relative path and content. The receiver writes each pair under its
 * destination folder and creates subfolders as needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CMN;
using Utils;

public class TransferUpdate: FTPPipe
{
    public TransferUpdate(OfficeInfo.IDs from,
                   string source,
                   string extensions,
                   OfficeInfo.IDs to,
                   string dest,
                   string key,
                   string title = null)
        : base(from, to, key, title)
    {
        sourceFolder_ = source;
        destFolder_ = dest;
        extensions = extensions == null ? null : extensions.Trim();
        // Extensions are split on commas and spaces. Null, empty or blank input leaves extensions_
        // null, which lets every file through. For example, ".cs, .dll" gives ".cs" and ".dll";
        // each entry needs its dot to match FileInfo.Extension.
        extensions_ = extensions != null && extensions != "" ? extensions.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) : null;
    }

    public override void PrepareOutbox1()
    {
        if (!Directory.Exists(sourceFolder_))
            return;

        FTPPipe.Message msg = new FTPPipe.Message();
        msg.Type = msgType;
        DTime lastTime = FTPPipe.LastSentTime(outbox1);
        byte[] bytes = null;

        Dictionary<string, FileInfo> files = GetFilesNewerThan(lastTime);
        if (files.Count > 0)
        {
            List<object> arr = new List<object>();
            foreach (string uid in files.Keys)
            {
                arr.Add(uid);
                arr.Add(File.ReadAllBytes(files[uid].FullName));
            }

            bytes = CMN.Utils.PackTypeObjectList(arr.ToArray());
        }

        if (bytes != null)
        {
            msg.Data["files"] = bytes;
            msg.Headers["gzip"] = "yes";
            PutInOutbox(msg);
        }
    }

    protected override void ProcessMessage(Message msg)
    {
        if (msg.Type != msgType)
            return;

        byte[] data = msg.Value("files") as byte[];
        object[] arr = CMN.Utils.UnpackTypeObjectList(data);
        // A null list or an odd count means the pairs cannot be aligned, so the whole message is
        // dropped.
        if (arr == null || arr.Length % 2 != 0)
            return;

        try
        {
            for (int i = 0; i < arr.Length; i += 2)
            {
                string file = arr[i] as string;
                byte[] bytes = (byte[])arr[i + 1];

                // A name containing .. is skipped, so a received path cannot climb above
                // destFolder_.
                if (file.Contains(".."))
                    continue;
                file = destFolder_ + '\\' + file;
                FileInfo inf = new FileInfo(file);
                // Missing subfolders from the relative path are created before the file is
                // written.
                Directory.CreateDirectory(inf.Directory.FullName);
                File.WriteAllBytes(file, bytes);
            }
        }
        catch (Exception e)
        {
            // The error is logged and rethrown. Files written earlier in the loop stay.
            Logger.Log(e.Message);
            throw;
        }
    }

    private Dictionary<string, FileInfo> GetFilesNewerThan(DTime time)
    {

        DirectoryInfo info = new DirectoryInfo(sourceFolder_);

        FileInfo[] files = info.GetFiles("*.*", SearchOption.AllDirectories);

        Dictionary<string, FileInfo> dict = new Dictionary<string, FileInfo>();
        foreach (FileInfo file in files)
        {
            DateTime dirTime = file.Directory.CreationTime;
            // The relative path is the full name minus the source folder prefix, with backslashes
            // trimmed. For example, source folder root and file root\sub\x.dll give sub\x.dll.
            string uid = file.FullName.Substring(info.FullName.Length).Trim('\\');

            if (extensions_ != null && !extensions_.Contains(file.Extension))
                continue;

            // A file is skipped only when both its write time and its folder's creation time are
            // at or before the last send. Files in a newly created folder are therefore sent even
            // if they are older. With no previous send, time is null and every file passes.
            if (time != null && time.Value >= file.LastWriteTime && time.Value >= dirTime)
                continue;

            dict[uid] = file;
        }

        return dict;
    }

    //constants
    private const string msgType = "transfer_folder";

    private string sourceFolder_;
    private string destFolder_;
    private string[] extensions_ = null;
}
