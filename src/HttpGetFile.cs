using System.Net;
using System.IO;

namespace Update
{
    class HttpGetFile
    {
        /* Class to download files using HTTP, shoud work on CF clients
         * (at least it did on SP2003 and WM5 devices)
         */

        HttpWebRequest Request;
        HttpWebResponse Response;

        private Stream Connect(string File)
        {
            /* Opens a connection to a URL */
            Request = (HttpWebRequest)WebRequest.Create(File);
            Response = (HttpWebResponse)Request.GetResponse();
            return Response.GetResponseStream();
        }

        private void Disconnect()
        {
            /* Closes the connection handles */
            Response.Close();
        }

        private void Copy(Stream Dest, Stream src)
        {
            /* Copies a URL stream to a local disk file */
            BinaryReader sr = new BinaryReader(src);
            BinaryWriter bw = new BinaryWriter(Dest);
            byte[] buffer = new byte[1024];
            // Read returns 0 only at end of stream, and each pass writes just the i bytes read, at
            // most 1024.
            for (int i = sr.Read(buffer, 0, buffer.Length); i > 0;
                i = sr.Read(buffer, 0, buffer.Length))
                bw.Write(buffer, 0, i);
            // Closing the writer and reader also closes Dest and src.
            bw.Close();
            sr.Close();
        }

        public void DownloadFile(string LocalFile, string RemoteFile)
        {
            /* Downloads a URL file (RemoteFile) to a local disk file (LocalFile)
             * Does the local directoy (pointed by LocalFile) exist?
             */
            Stream rs = Connect(RemoteFile);
            // The request is made before this line, so a failed download never creates or
            // truncates the local file.
            FileStream fs = new FileStream(LocalFile, FileMode.Create);
            Copy(fs, rs);
            rs.Close();
            fs.Close();
            Disconnect();
        }
    }
}
