// Stand-in for the game's patch server, which is not part of this project: serves a folder over
// HTTP. The URL's path is looked up under the folder, whatever the host (programs reach it through
// the http_proxy setting); each file comes with an ETag "<md5>:<size>", a Range request gets 206
// with that slice, and a missing file gets 404.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace PatchServer
{
    public class PatchServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_root;

        public PatchServer(string a_root, int a_port)
        {
            m_root = Path.GetFullPath(a_root);
            m_listener.Prefixes.Add("http://*:" + a_port + "/");
            m_listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: PatchServer.exe <folder> <port>");
                return;
            }
            new PatchServer(args[0], int.Parse(args[1]));
            Console.WriteLine("Serving " + args[0] + " on port " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => answer(context));
            }
        }

        private void answer(HttpListenerContext a_context)
        {
            HttpListenerResponse response = a_context.Response;
            try
            {
                string range = a_context.Request.Headers["Range"];
                Console.WriteLine(a_context.Request.HttpMethod + " " + a_context.Request.RawUrl + (range != null ? " " + range : ""));
                string path = Path.GetFullPath(Path.Combine(m_root, Uri.UnescapeDataString(a_context.Request.Url.AbsolutePath).TrimStart('/')));
                if (!path.StartsWith(m_root) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] data = File.ReadAllBytes(path);
                using (MD5 md5 = MD5.Create())
                {
                    response.Headers["ETag"] = "\"" + BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower() + ":" + data.Length + "\"";
                }
                long start = 0, end = data.Length - 1;
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] bounds = range.Substring(6).Split('-');
                    start = long.Parse(bounds[0]);
                    if (bounds[1] != "")
                    {
                        end = Math.Min(end, long.Parse(bounds[1]));
                    }
                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + data.Length;
                }
                long length = Math.Max(0, end - start + 1);
                response.ContentLength64 = length;
                response.OutputStream.Write(data, (int)start, (int)length);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
