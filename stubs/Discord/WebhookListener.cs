// Stand-in for Discord's webhook endpoint (an HTTP listener on 127.0.0.1), a stand-in written for Contrats & Gages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiscordStandIn
{
    /// <summary>One request the listener received, and how it was answered.</summary>
    public class WebhookPost
    {
        public string Method = "", Url = "", WebhookId = "", Token = "";
        public Dictionary<string, string> Query = new();
        public string RawBody = "";
        /// <summary>The JSON body; null when absent or invalid.</summary>
        public JObject Body;
        /// <summary>The message created.</summary>
        public string MessageId = "";
        /// <summary>Where the message went: a thread id when it went into a thread (opened or given), else "".</summary>
        public string ThreadId = "";
        /// <summary>The channel or thread the message is in.</summary>
        public string ChannelId = "";
        public int Status;

        public string Content => Body?["content"]?.ToString() ?? "";
        public string ThreadName => Body?["thread_name"]?.ToString() ?? "";
    }

    /// <summary>
    /// Answers POST /webhooks/{id}/{token} as Discord does: 204, or with ?wait=true a JSON body with the new
    /// message id and its channel_id. A body with thread_name opens a thread (forum post) whose id is that
    /// channel_id; ?thread_id=X posts into thread X (404 when unknown). Every request is kept in <see cref="Posts"/>;
    /// nothing is printed (see <see cref="Received"/>).
    /// </summary>
    public sealed class WebhookListener : IDisposable
    {
        readonly object gate = new();
        readonly List<WebhookPost> posts = new();
        readonly Dictionary<string, string> hookIds = new();      // name → webhook id
        readonly Dictionary<string, string> hookChannels = new(); // webhook id → channel id
        readonly HashSet<string> threads = new();
        long nextId = 1_200_000_000_000_000_001;
        HttpListener http;
        Task loop;

        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        /// <summary>Raised (on the listener's thread) after each request was answered.</summary>
        public event Action<WebhookPost> Received;

        /// <summary>Every request received so far, oldest first.</summary>
        public List<WebhookPost> Posts { get { lock (gate) return posts.ToList(); } }
        public void Clear() { lock (gate) posts.Clear(); }

        /// <summary>A webhook URL for that name (the same one each time).</summary>
        public string Url(string name)
        {
            lock (gate)
            {
                if (!hookIds.TryGetValue(name, out string id)) hookIds[name] = id = NewId();
                return BaseUrl + "webhooks/" + id + "/" + Uri.EscapeDataString("token-" + name);
            }
        }

        public void Start()
        {
            if (http != null) return;
            for (int attempt = 0; attempt < 10 && http == null; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var h = new HttpListener();
                h.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try { h.Start(); http = h; Port = port; }
                catch (HttpListenerException) { h.Close(); }
            }
            if (http == null) throw new InvalidOperationException("No free port for the webhook listener.");
            HttpListener listening = http;
            loop = Task.Run(async () =>
            {
                while (listening.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listening.GetContextAsync(); }
                    catch (Exception) { break; }
                    try { Handle(ctx); } catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
                }
            });
        }

        public void Stop()
        {
            HttpListener h = http;
            http = null;
            if (h == null) return;
            try { h.Stop(); h.Close(); } catch (Exception) { }
            try { loop?.Wait(2000); } catch (Exception) { }
        }

        public void Dispose() => Stop();

        string NewId() => (nextId++).ToString();

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string raw;
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8)) raw = reader.ReadToEnd();
            var post = new WebhookPost { Method = req.HttpMethod, Url = req.Url?.ToString() ?? "", RawBody = raw };
            foreach (string key in req.QueryString.AllKeys.Where(k => k != null)) post.Query[key] = req.QueryString[key];
            string[] seg = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            int status;
            object reply = null;
            lock (gate)
            {
                bool hook = seg.Length >= 3 && seg[0] == "webhooks";
                if (hook) { post.WebhookId = seg[1]; post.Token = seg[2]; }
                try { post.Body = raw.Trim().Length == 0 ? null : JToken.Parse(raw) as JObject; } catch (JsonException) { }
                post.Query.TryGetValue("thread_id", out string threadId);
                bool wait = post.Query.TryGetValue("wait", out string w) && w == "true";
                if (!hook) { status = 404; reply = new { message = "404: Not Found", code = 0 }; }
                else if (!string.IsNullOrEmpty(threadId) && !threads.Contains(threadId))
                { status = 404; reply = new { message = "Unknown Channel", code = 10003 }; }
                else if (seg.Length == 3 && post.Method == "POST")
                {
                    if (post.Body == null && raw.Trim().Length > 0)
                    { status = 400; reply = new { message = "The request body contains invalid JSON.", code = 50109 }; }
                    else if (post.Content.Length == 0)
                    { status = 400; reply = new { message = "Cannot send an empty message", code = 50006 }; }
                    else
                    {
                        if (post.ThreadName.Length > 0) { threadId = NewId(); threads.Add(threadId); }
                        post.ThreadId = threadId ?? "";
                        post.ChannelId = post.ThreadId.Length > 0 ? post.ThreadId : HookChannel(post.WebhookId);
                        post.MessageId = NewId();
                        status = wait ? 200 : 204;
                        if (wait) reply = new { id = post.MessageId, channel_id = post.ChannelId, content = post.Content };
                    }
                }
                else { status = 405; reply = new { message = "405: Method Not Allowed", code = 0 }; }
                post.Status = status;
                posts.Add(post);
            }

            HttpListenerResponse res = ctx.Response;
            res.StatusCode = status;
            if (reply != null && status != 204)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                res.ContentType = "application/json";
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
            }
            res.Close();
            try { Received?.Invoke(post); } catch (Exception) { }
        }

        string HookChannel(string hookId)
        {
            if (!hookChannels.TryGetValue(hookId, out string channel)) hookChannels[hookId] = channel = NewId();
            return channel;
        }

    }
}
