// Stand-in for the update server, which can't be reached here.
// Usage: UpdateServer <client folder> <version> <output folder> <port>
// Publishes the update tree of the client folder into the output folder (version.txt,
// filelist.txt, zips/<path>.zip and the full client zip), then serves that folder as
// plain files on 127.0.0.1:<port>, with "Range: bytes=N-" answered by 206, or by 416 past the end.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public static class Program
    {
        public const string FULL_CLIENT_NAME = "L2_HF5_KR_Hunter.zip";

        public static void Main(string[] args)
        {
            Publish(args[0], args[1], args[2]);
            Serve(args[2], int.Parse(args[3]));
            Console.WriteLine("serving " + args[2] + " on 127.0.0.1:" + args[3]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Publish(string clientDir, string version, string outDir)
        {
            clientDir = Path.GetFullPath(clientDir).TrimEnd('/', '\\');
            Directory.CreateDirectory(outDir);
            File.WriteAllText(Path.Combine(outDir, "version.txt"), version);
            StringBuilder list = new StringBuilder();
            foreach (string file in Directory.GetFiles(clientDir, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(clientDir.Length + 1).Replace('\\', '/');
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(file))
                    list.Append(BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant()).Append('\t').Append(rel).Append('\n');
                string zip = Path.Combine(outDir, "zips", rel + ".zip");
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                File.Delete(zip);
                using (ZipArchive za = ZipFile.Open(zip, ZipArchiveMode.Create))
                    za.CreateEntryFromFile(file, rel);
            }
            File.WriteAllText(Path.Combine(outDir, "filelist.txt"), list.ToString());
            string full = Path.Combine(outDir, FULL_CLIENT_NAME);
            File.Delete(full);
            ZipFile.CreateFromDirectory(clientDir, full);
        }

        public static void Serve(string root, int port)
        {
            root = Path.GetFullPath(root).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(delegate ()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Answer(ctx, root); });
                }
            }) { IsBackground = true }.Start();
        }

        static void Answer(HttpListenerContext ctx, string root)
        {
            HttpListenerResponse resp = ctx.Response;
            try
            {
                string path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/')));
                if (!path.StartsWith(root) || !File.Exists(path)) { resp.StatusCode = 404; return; }
                using (FileStream fs = File.OpenRead(path))
                {
                    string range = ctx.Request.Headers["Range"];
                    long from = 0;
                    if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")
                        && long.TryParse(range.Substring(6, range.Length - 7), out from))
                    {
                        if (from >= fs.Length) { resp.StatusCode = 416; resp.AddHeader("Content-Range", "bytes */" + fs.Length); return; }
                        resp.StatusCode = 206;
                        resp.AddHeader("Content-Range", "bytes " + from + "-" + (fs.Length - 1) + "/" + fs.Length);
                        fs.Position = from;
                    }
                    resp.ContentLength64 = fs.Length - fs.Position;
                    fs.CopyTo(resp.OutputStream);
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
            finally { try { resp.Close(); } catch { } }
        }
    }
}
