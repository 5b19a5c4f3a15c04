// Stand-in for the MCX exchange's download portal, which can't be reached here. It serves a
// folder tree over HTTP on 127.0.0.1 and answers the three calls that MCXFTPFILEDownload makes:
// Login, List and Download, chosen by the Command query value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace McxPortal
{
    public class PortalServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly HashSet<string> sessions = new HashSet<string>();
        readonly string root, user, password;

        public PortalServer(int port, string root, string user, string password)
        {
            this.root = root;
            this.user = user;
            this.password = password;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    Answer(context.Request, context.Response);
                    context.Response.Close();
                }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string command = request.QueryString["Command"];
            if (command == "Login")
            {
                Dictionary<string, string> form = ReadForm(request);
                XElement reply = new XElement("response");
                if (form.ContainsKey("user") && form["user"] == user && form.ContainsKey("pword") && form["pword"] == password)
                {
                    string id = Guid.NewGuid().ToString("N");
                    lock (sessions) sessions.Add(id);
                    reply.Add(new XElement("sessionid", id));
                }
                Send(response, Encoding.UTF8.GetBytes(reply.ToString()));
                return;
            }
            Cookie cookie = request.Cookies["Session"];
            bool known;
            lock (sessions) known = cookie != null && sessions.Contains(cookie.Value);
            string dir = Local(request.QueryString["Dir"]), file = Local(request.QueryString["File"]);
            if (!known)
                response.StatusCode = 403;
            else if (command == "List" && Directory.Exists(dir))
            {
                XElement files = new XElement("files", Directory.GetFileSystemEntries(dir)
                    .Select(entry => new XElement("file", new XElement("FileName", Uri.EscapeDataString(Path.GetFileName(entry))))));
                Send(response, Encoding.UTF8.GetBytes(new XElement("response", files).ToString()));
            }
            else if (command == "Download" && File.Exists(file))
                Send(response, File.ReadAllBytes(file));
            else
                response.StatusCode = 404;
        }

        // Portal paths use '/' and may hold empty parts ("/COMMON/RPF FILE//NAME").
        string Local(string webPath)
        {
            return Path.Combine(new[] { root }.Concat((webPath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
            }
            return form;
        }

        static void Send(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
