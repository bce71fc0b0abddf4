// Stand-in for the HTTP SMS gateway, which cannot be had here: every GET is one text "delivered".
// It appends the time and the decoded query (mobile number and message) as one line to an outbox
// file, prints the line and answers 200.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class GatewayStandIn : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string outboxFile;

        public GatewayStandIn(string outboxFile, int port)
        {
            this.outboxFile = outboxFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // Dispose stopped the listener.
                        return;
                    }
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Uri.UnescapeDataString(context.Request.Url.Query.TrimStart('?'));
                    File.AppendAllText(outboxFile, line + Environment.NewLine);
                    Console.WriteLine("SMS gateway: " + line);
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Message accepted"));
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
