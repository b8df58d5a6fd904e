// Stand-in for the update server behind /myweb/iupdate.php and /myweb/imessage.php,
// which can't be had here. Run: mono UpdateServer.exe PORT FOLDER
// It listens on 127.0.0.1:PORT, offers the releases listed in FOLDER/releases.ini,
// serves the files of FOLDER, and stores each message posted to imessage.php in
// FOLDER/messages/<n>: a file <field>.field for each field, and the attached files.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace UpdateServerStub
{
    public class Release
    {
        public string Program;
        public string Version;
        public string License;
        public List<string[]> Files = new List<string[]>();    // name, dest
        public List<string> Exec = new List<string>();
    }

    public class UpdateServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly string baseUrl;
        private int lastPcid = 0;
        private int lastMessage = 0;

        public UpdateServer(int port, string folder)
        {
            this.folder = folder;
            baseUrl = String.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(baseUrl);
        }

        public static void Main(string[] args)
        {
            new UpdateServer(Convert.ToInt32(args[0]), args[1]).Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(new ThreadStart(Listen));
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            try
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Serve), ctx);
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(object o)
        {
            HttpListenerContext ctx = (HttpListenerContext)o;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string answer = null;
                if (path == "/myweb/iupdate.php")
                {
                    answer = Query(ctx.Request.QueryString);
                }
                else if (path == "/myweb/imessage.php")
                {
                    answer = Message(ctx.Request);
                }
                else
                {
                    string file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path)));
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                }
                if (answer != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.ContentType = "text/plain";
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                ctx.Response.StatusCode = 500;
            }
            ctx.Response.Close();
        }

        private string Query(NameValueCollection q)
        {
            Dictionary<string, Release> releases = LoadReleases(Path.Combine(folder, "releases.ini"));
            string[] progs = q.GetValues("prog[]") ?? new string[0];
            string[] versions = q.GetValues("version[]") ?? new string[0];
            StringBuilder sb = new StringBuilder();

            if (String.IsNullOrEmpty(q["pcid"]))
            {
                sb.AppendFormat("PCID={0}\n", Interlocked.Increment(ref lastPcid));
            }
            for (int i = 0; i < progs.Length; i++)
            {
                Release r;
                if (!releases.TryGetValue(progs[i], out r))
                {
                    sb.AppendFormat("ERRORSTR[{0}]=Unknown program {1}\n", i, progs[i]);
                    continue;
                }
                if (!IsOlder(i < versions.Length ? versions[i] : String.Empty, r.Version))
                    continue;

                sb.AppendFormat("PROG[{0}]={1}\nOK[{0}]={2}\n", i, r.Program, r.Version);
                if (!String.IsNullOrEmpty(r.License))
                {
                    sb.AppendFormat("LICENSE[{0}]={1}\n", i, r.License);
                }
                for (int j = 0; j < r.Files.Count; j++)
                {
                    string name = r.Files[j][0];
                    DateTime date = File.GetLastWriteTimeUtc(Path.Combine(folder, name));
                    sb.AppendFormat("URL[{0}][{1}]={2}{3}\n", i, j, baseUrl, Uri.EscapeDataString(name));
                    sb.AppendFormat("FILE[{0}][{1}]={2}\n", i, j, name);
                    sb.AppendFormat("DEST[{0}][{1}]={2}\n", i, j, r.Files[j][1]);
                    sb.AppendFormat("DATE[{0}][{1}]={2:yyyyMMddHHmmss}\n", i, j, date);
                }
                for (int k = 0; k < r.Exec.Count; k++)
                {
                    sb.AppendFormat("EXEC[{0}][{1}]={2}\n", i, k, r.Exec[k]);
                }
            }
            return sb.ToString();
        }

        private static bool IsOlder(string have, string newest)
        {
            Version a, b;
            if (Version.TryParse(have, out a) && Version.TryParse(newest, out b))
                return a < b;
            return have != newest;
        }

        /// releases.ini: a [program] section each, with Version=, License= (optional),
        /// File=name|dest (one line a file) and Exec= (one line a command).
        private static Dictionary<string, Release> LoadReleases(string fname)
        {
            Dictionary<string, Release> releases = new Dictionary<string, Release>(StringComparer.OrdinalIgnoreCase);
            Release r = null;
            foreach (string raw in File.ReadAllLines(fname))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    r = new Release();
                    r.Program = line.Substring(1, line.Length - 2);
                    releases[r.Program] = r;
                }
                else if (r != null && eq > 0)
                {
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = line.Substring(eq + 1).Trim();
                    if (key == "version")
                        r.Version = value;
                    else if (key == "license")
                        r.License = value;
                    else if (key == "exec")
                        r.Exec.Add(value);
                    else if (key == "file")
                        r.Files.Add((value + "|").Split('|'));
                }
            }
            return releases;
        }

        private string Message(HttpListenerRequest req)
        {
            StreamContent content = new StreamContent(req.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(req.ContentType);
            MultipartMemoryStreamProvider parts = content.ReadAsMultipartAsync().Result;

            Dictionary<string, string> fields = new Dictionary<string, string>();
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            foreach (HttpContent part in parts.Contents)
            {
                ContentDispositionHeaderValue cd = part.Headers.ContentDisposition;
                if (cd.FileName != null)
                    files[Path.GetFileName(cd.FileName.Trim('"'))] = part.ReadAsByteArrayAsync().Result;
                else
                    fields[cd.Name.Trim('"')] = part.ReadAsStringAsync().Result;
            }
            if (!fields.ContainsKey("message"))
                return "ERROR no message\n";

            string dir = Path.Combine(folder, "messages", Interlocked.Increment(ref lastMessage).ToString());
            Directory.CreateDirectory(dir);
            foreach (KeyValuePair<string, string> f in fields)
                File.WriteAllText(Path.Combine(dir, f.Key + ".field"), f.Value);
            foreach (KeyValuePair<string, byte[]> f in files)
                File.WriteAllBytes(Path.Combine(dir, f.Key), f.Value);

            string answer = "OK\n";
            if (!fields.ContainsKey("pcid"))
                answer += String.Format("PCID={0}\n", Interlocked.Increment(ref lastPcid));
            return answer;
        }
    }
}
