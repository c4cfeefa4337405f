// Stand-in for the FTP client library (namespace Lesnikowski.FTP.Client) that FtpUploader was
// written against; no package registry serves it. It holds only what FtpUploader calls: a control
// connection on port 21, one-line commands with their numeric replies, and uploads over a passive
// data connection that report their progress.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Lesnikowski.FTP.Client
{
    public enum FtpMode
    {
        Passive
    }

    public class FtpResponse
    {
        public FtpResponse(int code, string text)
        {
            Code = code;
            Text = text;
        }

        public int Code { get; private set; }
        public string Text { get; private set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(long totalBytesTransferred)
        {
            TotalBytesTransferred = totalBytesTransferred;
        }

        public long TotalBytesTransferred { get; private set; }
    }

    public class Ftp : IDisposable
    {
        private const int FtpPort = 21;
        private const int BlockSize = 4096;
        private TcpClient control;
        private StreamWriter writer;

        public StreamReader Reader { get; private set; }
        public FtpMode Mode { get; set; }
        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Opens the control connection. The server's greeting is left for the caller to read.
        /// </summary>
        public void Connect(string host)
        {
            control = new TcpClient(host, FtpPort);
            NetworkStream stream = control.GetStream();
            Reader = new StreamReader(stream, Encoding.ASCII);
            writer = new StreamWriter(stream, Encoding.ASCII);
            writer.NewLine = "\r\n";
            writer.AutoFlush = true;
        }

        /// <summary>
        /// Sends one command line and returns the server's reply; with throwOnError a reply of
        /// 400 or more throws.
        /// </summary>
        public FtpResponse SendCommand(string command, bool throwOnError)
        {
            writer.WriteLine(command);
            return ReadResponse(throwOnError);
        }

        /// <summary>
        /// Stores the data under remoteName over a passive data connection.
        /// </summary>
        public void Upload(string remoteName, byte[] data)
        {
            FtpResponse passive = SendCommand("PASV", true);
            Match address = Regex.Match(passive.Text, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
            if (!address.Success)
            {
                throw new IOException("Unexpected reply to PASV: " + passive.Text);
            }
            string host = String.Join(".", address.Groups[1].Value, address.Groups[2].Value,
                address.Groups[3].Value, address.Groups[4].Value);
            int port = Int32.Parse(address.Groups[5].Value) * 256 + Int32.Parse(address.Groups[6].Value);

            using (TcpClient dataConnection = new TcpClient(host, port))
            {
                SendCommand("STOR " + remoteName, true);
                NetworkStream stream = dataConnection.GetStream();
                int sent = 0;
                while (sent < data.Length)
                {
                    int count = Math.Min(BlockSize, data.Length - sent);
                    stream.Write(data, sent, count);
                    sent += count;
                    if (Progress != null)
                    {
                        Progress(this, new ProgressEventArgs(sent));
                    }
                }
            }
            ReadResponse(true);
        }

        public void Close()
        {
            SendCommand("QUIT", false);
            Dispose();
        }

        public void Dispose()
        {
            if (control != null)
            {
                control.Close();
                control = null;
            }
        }

        private FtpResponse ReadResponse(bool throwOnError)
        {
            string line = Reader.ReadLine();
            if (line == null || line.Length < 3)
            {
                throw new IOException("The FTP server closed the connection.");
            }
            string text = line;
            // A multi-line reply starts with "ddd-" and ends with a line that starts with "ddd ".
            if (line.Length > 3 && line[3] == '-')
            {
                string end = line.Substring(0, 3) + " ";
                while (line != null && !line.StartsWith(end))
                {
                    line = Reader.ReadLine();
                    text += "\n" + line;
                }
            }
            FtpResponse response = new FtpResponse(Int32.Parse(text.Substring(0, 3)), text);
            if (throwOnError && response.Code >= 400)
            {
                throw new IOException(text);
            }
            return response;
        }
    }
}
