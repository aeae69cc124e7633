// Stand-in for the vendor's web site and the analytics collector, which can't be reached here.
// The code reaches it as its web proxy, so each request line carries the whole URL. It prints
// every URL it receives, answers the survey URL for /install/uninstall/, and an empty body
// for anything else (the analytics hits).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebStandIn
{
    public class StandInServer
    {
        private readonly TcpListener listener;
        private readonly string surveyUrl;
        private readonly List<string> urls = new List<string>();

        public StandInServer(int port, string surveyUrl)
        {
            this.surveyUrl = surveyUrl;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public string[] Urls
        {
            get { lock (urls) return urls.ToArray(); }
        }

        public void Stop()
        {
            listener.Stop();
        }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: WebStandIn.exe PORT SURVEY_URL");
                return 1;
            }
            new StandInServer(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; } // the listener was stopped
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string url = reader.ReadLine().Split(' ')[1];
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { } // the headers
                    lock (urls) urls.Add(url);
                    Console.WriteLine(url);

                    string body = new Uri(url).AbsolutePath == "/install/uninstall/" ? surveyUrl : "";
                    byte[] reply = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body)
                        + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }
    }
}
