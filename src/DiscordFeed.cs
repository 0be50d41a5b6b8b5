using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ContratsGages;

/// <summary>
/// Le relais Discord : annonce des contrats et leur suite (un fil par contrat si le salon est un forum),
/// litiges et actes du staff, journal de la Couronne, crieur avant le terme et gazette du jour.
/// Muet tant que Discord.Enabled est faux ou que le webhook voulu est vide.
/// </summary>
public class DiscordFeed : IDisposable
{
    // Les entrées du journal qui suivent dans le salon public ; les premières nomment le prestataire.
    static readonly string[] Worker = { "journal-taken", "journal-fulfilled", "journal-settled", "journal-abandoned" };
    /// <summary>
    /// Public begins with the Worker keys, so every entry that names the worker also follows in the
    /// public channel.
    /// </summary>
    static readonly string[] Public = Worker.Concat(new[] { "journal-due", "journal-expired", "journal-extended",
        "journal-cancelled-free", "journal-staff-cancelled", "journal-reposted", "journal-taken-down" }).ToArray();
    static readonly string[] StaffActs = { "journal-staff-settled", "journal-staff-refunded", "journal-staff-cancelled" };

    readonly ICoreServerAPI api;
    readonly CgConfig config;
    readonly ContractService service;
    readonly TreasuryBook treasury;
    /// <summary>
    /// The outbox only enqueues here; the replies run in OnTick, so the Sent callbacks touch
    /// contracts from the tick listener.
    /// </summary>
    readonly ConcurrentQueue<Action> replies = new();       // ids rendus par la file, appliqués au tick
    /// <summary>
    /// Holds each announcement between its enqueue and its Sent reply, keyed by contract id.
    /// </summary>
    readonly Dictionary<int, DiscordJob> opening = new();   // annonces parties, ids pas encore rendus
    readonly long tickListener;
    IDiscordOutbox outbox;

    public DiscordFeed(ICoreServerAPI api, CgConfig config, ContractService service, TreasuryBook treasury)
    {
        this.api = api;
        this.config = config;
        this.service = service;
        this.treasury = treasury;
        service.OnJournal += OnJournal;
        service.OnTally += OnTally;
        treasury.OnLog += OnLog;
        tickListener = api.Event.RegisterGameTickListener(OnTick, 1000);
    }

    /// <summary>La file d'envoi ; la vraie n'est créée qu'au premier envoi.</summary>
    public IDiscordOutbox Outbox
    {
        get => outbox ??= new WebhookOutbox(api.Logger, replies.Enqueue);
        set => outbox = value;
    }

    DiscordConfig D => config.Discord;
    bool On(string webhook) => D.Enabled && !string.IsNullOrWhiteSpace(webhook);
    string T(string key, params object[] args) => L.In(D.Language, key, args);
    IGameCalendar Cal => api.World.Calendar;

    /// <summary>Après le chargement du registre : annonce ce qui ne l'a pas été, rien deux fois.</summary>
    public void Seed()
    {
        foreach (var c in service.Reg.Contracts.Values.Where(c => c.IsOpen && c.FreeLots > 0 && !service.Passed(c)).OrderBy(c => c.Id))
            Announce(c);
    }

    void Announce(Contract c)
    {
        // Nothing twice: a stored message id or a pending announcement both stop a second post.
        if (!On(D.ContractsWebhook) || c.DiscordMessageId.Length > 0 || opening.ContainsKey(c.Id)) return;
        var lines = new List<string> { T("discord-post-title", L.Kind(c.Kind, D.Language), c.Reference, c.Title) };
        if (!c.Anonymous) lines.Add(T("discord-post-issuer", c.IssuerName));
        lines.Add(NoticeText.Reward(c, api.World, D.Language));
        lines.Add(T("discord-post-board", c.BoardName, Deadline(c)));
        int id = c.Id;
        bool forum = D.ForumThreads;
        var job = new DiscordJob
        {
            Webhook = D.ContractsWebhook,
            Content = string.Join("\n", lines),
            ThreadName = forum ? T("discord-thread-name", c.Reference, c.Title) : "",
            Sent = (message, channel) =>
            {
                // Cleared before the lookup, so a contract removed meanwhile still leaves no
                // pending entry behind.
                opening.Remove(id);
                var contract = service.Get(id);
                if (contract == null) return;
                contract.DiscordMessageId = message;
                // A thread id is kept only in forum mode; outside it, follow-ups go as plain
                // messages.
                contract.DiscordThreadId = forum ? channel : "";
                service.Dirty = true;
            },
        };
        opening[id] = job;
        Outbox.Enqueue(job);
    }

    /// <summary>La suite d'un contrat annoncé : dans son fil, ou en message simple sans fils.</summary>
    bool Follow(Contract c, string text)
    {
        if (!On(D.ContractsWebhook)) return false;
        opening.TryGetValue(c.Id, out var first);
        // A post still pending has no ids yet; in forum mode its follow-ups are chained to its
        // thread through InThreadOf.
        if (c.DiscordMessageId.Length == 0 && first == null) return false;   // jamais annoncé
        var job = new DiscordJob { Webhook = D.ContractsWebhook, Content = text };
        if (c.DiscordThreadId.Length > 0) job.ThreadId = c.DiscordThreadId;
        else if (D.ForumThreads && first?.ThreadName.Length > 0) job.InThreadOf = first;
        else if (D.ForumThreads) return false;                              // un forum ne prend rien hors d'un fil
        else job.Content = T("discord-event", c.Reference, c.Title, text);
        Outbox.Enqueue(job);
        return true;
    }

    void Send(string webhook, string text)
    {
        if (On(webhook)) Outbox.Enqueue(new DiscordJob { Webhook = webhook, Content = text });
    }

    void OnJournal(Contract c, JournalEntry entry)
    {
        string key = entry.Key;
        if (key == "journal-posted" || key == "journal-posted-crown") { Announce(c); return; }
        // A dispute goes to staff only. Below, an extension counts as a staff act when Args[0] is
        // not the issuer name.
        if (key == "journal-dispute")
            Send(D.StaffWebhook, T("discord-staff-dispute", c.Reference, c.Title, entry.Args[1], entry.Args[0], entry.Args[2]));
        // Les actes du staff ; une prolongation l'est quand elle ne vient pas de l'auteur.
        if (StaffActs.Contains(key) || (key == "journal-extended" && entry.Args[0] != c.IssuerName))
            Send(D.StaffWebhook, T("discord-event", c.Reference, c.Title, L.Render(D.Language, key, entry.Args)));
        if (!Public.Contains(key)) return;

        // Copied so that hiding the worker name leaves the entry's own Args unchanged.
        var args = (string[])entry.Args.Clone();
        if (Worker.Contains(key) && !D.ShowWorkerNames) args[0] = T("discord-worker");
        string text = L.Render(D.Language, key, args);
        // For a settlement Args[1] is read as the engagement number; the review is added only when
        // it parses and the review is non-empty.
        if (key == "journal-settled" && D.ShowReviews && int.TryParse(args[1], out int no)
            && c.Engagement(no)?.Review is { Length: > 0 } review)
            text += "\n" + T("discord-review", review);
        Follow(c, text);
    }

    void OnTally(Contract c, Engagement e)
        => Follow(c, T("discord-tally", D.ShowWorkerNames ? e.TakerName : T("discord-worker"), e.Progress, c.Quantity, c.CreatureName));

    void OnLog(TreasuryEntry entry) => Send(D.TreasuryWebhook, treasury.Line(entry, D.Language));

    /// <summary>Le terme : un horodatage Discord pour un terme en temps réel, sinon comme sur l'affiche.</summary>
    string Deadline(Contract c)
        => D.ShowRealTimeDeadline && Term.IsReal(c) ? T("discord-term-at", c.DeadlineUtc) : Term.Until(c, Cal, D.Language);

    /// <summary>
    /// Replies are drained first, even with the feed off, so ids that just arrived are in place
    /// before the reminders call Follow.
    /// </summary>
    void OnTick(float dt)
    {
        while (replies.TryDequeue(out var apply)) apply();
        if (!On(D.ContractsWebhook)) return;
        if (D.CrierReminders)
        {
            // Un seul rappel par contrat, dans le dernier jour avant son terme.
            foreach (var c in service.Reg.Contracts.Values.Where(c => c.IsOpen && !c.DiscordReminded && c.FreeLots > 0))
            {
                double left = Term.HoursLeft(c, Cal);
                // Reminder window: more than 0 and at most one day of hours left; a passed term is
                // skipped.
                if (left <= 0 || left > Term.DayHours(c, Cal)) continue;
                // Marked only once actually queued; a refused Follow is tried again on a later
                // tick.
                if (!Follow(c, T("discord-crier", c.FreeLots, Deadline(c)))) continue;
                c.DiscordReminded = true;
                service.Dirty = true;
            }
        }
        Gazette();
    }

    /// <summary>Une fois par jour, passé GazetteHour (horloge du terme) : les contrats ouverts.</summary>
    void Gazette()
    {
        // An hour outside 0..23 turns the gazette off.
        if (D.GazetteHour < 0 || D.GazetteHour > 23) return;
        var reg = service.Reg;
        string day, date;
        int hour;
        if (config.RealClock)
        {
            var now = DateTimeOffset.FromUnixTimeSeconds(Term.RealNow).ToLocalTime();
            day = date = now.ToString("yyyy-MM-dd");
            hour = now.Hour;
        }
        else
        {
            double hoursPerDay = Cal.HoursPerDay > 0 ? Cal.HoursPerDay : 24;
            // Day key and hour from game hours: with 24 hours a day, TotalHours 100 gives "game-4"
            // and hour 4.
            day = "game-" + (long)(Cal.TotalHours / hoursPerDay);
            hour = (int)(Cal.TotalHours % hoursPerDay);
            date = GameDate.Format(Cal, Cal.TotalHours, D.Language);
        }
        // At most once per day key, and only once the hour is reached.
        if (hour < D.GazetteHour || reg.GazetteDay == day) return;

        var open = reg.Contracts.Values.Where(c => c.IsOpen && c.FreeLots > 0 && !service.Passed(c)).OrderBy(c => c.Id).ToList();
        var lines = new List<string> { open.Count == 0 ? T("discord-gazette-none") : T("discord-gazette-head", open.Count) };
        // A contract is flagged new when created after the previous gazette's time.
        lines.AddRange(open.Select(c => T("discord-gazette-line", c.Reference, L.Kind(c.Kind, D.Language), c.Title, c.FreeLots, Deadline(c))
                                        + (c.CreatedHours > reg.GazetteHours ? T("discord-gazette-new") : "")));
        // Day and time are stored before the send, so a later tick does not post it again.
        reg.GazetteDay = day;
        reg.GazetteHours = Cal.TotalHours;
        service.Dirty = true;
        Outbox.Enqueue(new DiscordJob
        {
            Webhook = D.ContractsWebhook,
            Content = string.Join("\n", lines),
            ThreadName = D.ForumThreads ? T("discord-gazette-title", date) : "",
        });
    }

    /// <summary>
    /// Undoes every subscription and listener taken in the constructor.
    /// </summary>
    public void Dispose()
    {
        api.Event.UnregisterGameTickListener(tickListener);
        service.OnJournal -= OnJournal;
        service.OnTally -= OnTally;
        treasury.OnLog -= OnLog;
        (outbox as IDisposable)?.Dispose();
    }
}
