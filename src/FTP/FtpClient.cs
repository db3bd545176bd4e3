/*
 * Wraps FtpWebRequest for one server: each call builds a fresh request with the stored credentials
 * in passive mode, runs it and closes the response. Failures surface as WebException from
 * GetResponse or the request stream, and callers decide how to handle them.
 */
using System;
using System.IO;
using System.Net;

namespace FTP
{
    // the client of one FTP server, over System.Net.FtpWebRequest
    public class FtpClient
    {
        private string server_, user_, password_;

        public FtpClient(string server, string user, string password)
        {
            server_ = server;
            user_ = user;
            password_ = password;
        }

        private FtpWebRequest Request(string path, string method)
        {
            // Leading slashes are trimmed so paths with or without one map to the same URL under
            // the server root.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + server_ + "/" + path.TrimStart('/'));
            request.Method = method;
            request.Credentials = new NetworkCredential(user_, password_);
            request.UsePassive = true;
            return request;
        }

        private FtpWebResponse Run(FtpWebRequest request)
        {
            return (FtpWebResponse)request.GetResponse();
        }

        public void Put(byte[] data, string path, bool append = false)
        {
            FtpWebRequest request = Request(path, append ? WebRequestMethods.Ftp.AppendFile : WebRequestMethods.Ftp.UploadFile);
            // The data is written before GetResponse, which is when the server reports the upload
            // result.
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            Run(request).Close();
        }

        public byte[] Get(string path)
        {
            using (FtpWebResponse response = Run(Request(path, WebRequestMethods.Ftp.DownloadFile)))
            using (MemoryStream data = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(data);
                return data.ToArray();
            }
        }

        public void Delete(string path)
        {
            // This and the other single-command calls throw WebException when the server refuses,
            // e.g. for a missing path.
            Run(Request(path, WebRequestMethods.Ftp.DeleteFile)).Close();
        }

        public DateTime ModTime(string path)
        {
            using (FtpWebResponse response = Run(Request(path, WebRequestMethods.Ftp.GetDateTimestamp)))
                return response.LastModified;
        }

        public string[] List(string folder)
        {
            using (FtpWebResponse response = Run(Request(folder.TrimEnd('/') + "/", WebRequestMethods.Ftp.ListDirectory)))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string[] names = reader.ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < names.Length; i++)
                    names[i] = names[i].Substring(names[i].LastIndexOf('/') + 1);
                return names;
            }
        }

        public void Rename(string from, string to)
        {
            FtpWebRequest request = Request(from, WebRequestMethods.Ftp.Rename);
            // The target is sent with exactly one leading slash.
            request.RenameTo = "/" + to.TrimStart('/');
            Run(request).Close();
        }

        public void MakeDir(string path)
        {
            Run(Request(path, WebRequestMethods.Ftp.MakeDirectory)).Close();
        }

        public void RemoveDir(string path)
        {
            Run(Request(path, WebRequestMethods.Ftp.RemoveDirectory)).Close();
        }
    }
}
