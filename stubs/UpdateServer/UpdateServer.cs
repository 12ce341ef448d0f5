// Stand-in for the update server, which can't be had: serves the files of one folder over HTTP on a loopback
// prefix (such as http://127.0.0.1:8765/), 404 for a file that is not there, until stopped.
// Console: UpdateServer.exe FOLDER PREFIX
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace UpdateServer
{
    public class FileServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public FileServer(string folder, string prefix)
        {
            _folder = folder;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string file = Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            new FileServer(args[0], args[1]);
            Console.WriteLine($"Serving {args[0]} on {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
