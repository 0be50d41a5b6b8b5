/*
 * Posts Discord webhook jobs one by one on a single background thread, in the order they were
 * enqueued. The game thread only calls Enqueue, which adds the job to a blocking collection. Run
 * drains that collection and calls Send for each job; an exception from one job is logged as a
 * warning, and the worker moves on to the next job. When a job needs a reply (it has a Sent
 * callback or opens a thread), the message and channel ids from Discord are stored on the job. The
 * callback is then handed to toGame so that it runs on the game thread. Dispose first stops new
 * jobs, then waits for the worker or cancels it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace ContratsGages
{
    /// <summary>
    /// Poste les envois aux webhooks, dans l'ordre, hors du fil du jeu. Un échec est écrit au journal
    /// du serveur, jamais levé dans le jeu.
    /// </summary>
    public sealed class WebhookOutbox : IDiscordOutbox, IDisposable
    {
        readonly ILogger log;
        readonly Action<Action> toGame;   // remet une suite au fil du jeu
        readonly BlockingCollection<DiscordJob> jobs = new BlockingCollection<DiscordJob>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        readonly Thread worker;

        public WebhookOutbox(ILogger log, Action<Action> toGame)
        {
            this.log = log;
            this.toGame = toGame;
            worker = new Thread(Run) { IsBackground = true, Name = "contratsgages-discord" };
            worker.Start();
        }

        public void Enqueue(DiscordJob job)
        {
            // Once Dispose has called CompleteAdding, Add throws, so a job enqueued after shutdown
            // is dropped without any trace.
            try { jobs.Add(job); }
            catch (InvalidOperationException) { }   // déjà arrêtée
        }

        void Run()
        {
            try
            {
                // The enumeration blocks until a job arrives. It ends normally once adding is
                // completed and the queue is empty. It throws OperationCanceledException when stop
                // is cancelled, which ends the thread.
                foreach (var job in jobs.GetConsumingEnumerable(stop.Token))
                {
                    try { Send(job); }
                    catch (Exception e) { log.Warning("[ContratsGages] Discord: {0}", e.Message); }
                }
            }
            catch (OperationCanceledException) { }
        }

        void Send(DiscordJob job)
        {
            // A job that replies in another job's thread reads that job's ChannelId. The ChannelId
            // is only filled after the earlier post returns with wait=true. Because jobs run in
            // order on one thread, it is set by now, unless that post failed or returned no
            // channel; in that case this job is dropped with a warning.
            string thread = job.InThreadOf != null ? job.InThreadOf.ChannelId : job.ThreadId;
            if (job.InThreadOf != null && thread.Length == 0)
            {
                log.Warning("[ContratsGages] Discord: the thread to reply in was not opened.");
                return;
            }
            // An allowed_mentions entry with an empty parse list stops Discord from turning
            // @everyone, role or user mentions in the text into pings.
            var body = new JObject
            {
                ["content"] = Cut(job.Content, 2000),
                ["allowed_mentions"] = new JObject { ["parse"] = new JArray() },
            };
            if (job.ThreadName.Length > 0) body["thread_name"] = Cut(job.ThreadName, 100);
            // With wait=true, Discord answers with the created message. Only that answer carries
            // the id and channel_id, so wait=true is asked for only when a Sent callback or a new
            // thread needs them. For example, webhook "W" with ThreadId "42" and no callback gives
            // "W?wait=false&thread_id=42". A webhook that already holds a "?" gets "&wait="
            // instead.
            string url = job.Webhook + (job.Webhook.Contains('?') ? "&" : "?") + "wait=" + (job.Sent != null || job.ThreadName.Length > 0 ? "true" : "false")
                       + (thread.Length > 0 ? "&thread_id=" + Uri.EscapeDataString(thread) : "");

            using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            // Blocking here only holds up the worker thread. The client's 15-second timeout bounds
            // each post, and stop.Token aborts a post in progress when Dispose cancels.
            using var res = http.PostAsync(url, content, stop.Token).GetAwaiter().GetResult();
            string answer = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode)
            {
                log.Warning("[ContratsGages] Discord webhook answered {0}: {1}", (int)res.StatusCode, Cut(answer, 200));
                return;
            }
            // Without wait=true, the answer carries no message to parse, so the job ends here.
            if (job.Sent == null && job.ThreadName.Length == 0) return;
            var reply = JObject.Parse(answer);
            job.MessageId = (string)reply["id"] ?? "";
            job.ChannelId = (string)reply["channel_id"] ?? "";
            string message = job.MessageId, channel = job.ChannelId;
            // The callback is not run here but passed to toGame. DiscordFeed gives toGame its
            // replies queue, which OnTick drains, so contract fields are only changed on the game
            // thread.
            if (job.Sent != null) toGame(() => job.Sent(message, channel));
        }

        /// <summary>
        /// Keeps max - 1 characters and adds an ellipsis. For example, a 2005-character content
        /// becomes 1999 characters plus "…", which makes 2000 in all.
        /// </summary>
        static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";

        /// <summary>Laisse un instant à ce qui attend, puis arrête tout.</summary>
        public void Dispose()
        {
            // Completing the collection lets the worker post what is already queued. If it is not
            // done within 2 seconds, cancelling aborts the current post and the wait, so jobs
            // still queued are lost. The worker then gets up to 1 second more before the HTTP
            // client is disposed.
            jobs.CompleteAdding();
            if (!worker.Join(2000)) stop.Cancel();
            worker.Join(1000);
            http.Dispose();
        }
    }
}
