using System.Collections.Generic;
using Newtonsoft.Json;

namespace ContratsGages;

/// <summary>
/// Configuration JSON de la mod ; les champs absents gardent leurs valeurs par défaut.
/// </summary>
public class CgConfig
{
    /// <summary>
    /// Being a const, this value is not read from or written to the JSON file, and other assemblies
    /// compile it in. A config file can still set MaxWantedItems above or below it.
    /// </summary>
    public const int WantedSlots = 6;

    /// <summary>Vrai si les délais suivent l'heure réelle (faux si <see cref="DeadlineClock"/> vaut « game »).</summary>
    [JsonIgnore]
    public bool RealClock => !string.Equals(DeadlineClock?.Trim(), "game", System.StringComparison.OrdinalIgnoreCase);

    // --------------------------------------------------------------
    //  Limites (anti-abus)
    // --------------------------------------------------------------

    /// <summary>Nombre maximal de contrats encore ouverts par émetteur.</summary>
    public int MaxOpenContractsPerIssuer = 5;

    /// <summary>Nombre maximal d'engagements actifs où un même joueur est prestataire.</summary>
    public int MaxActiveEngagementsPerWorker = 5;

    /// <summary>Nombre maximal de lots par contrat d'ouvrage.</summary>
    public int MaxLots = 10;

    /// <summary>Nombre maximal d'articles voulus par lot.</summary>
    public int MaxWantedItems = WantedSlots;

    // --------------------------------------------------------------
    //  Durées et prorogations
    // --------------------------------------------------------------

    /// <summary>Horloge des délais : « real » (heure réelle) ou « game » (temps de jeu).</summary>
    public string DeadlineClock = "real";

    /// <summary>Durées proposées au contrat, en jours.</summary>
    public int[] DurationChoices = { 1, 2, 3, 5, 7, 10, 14, 21, 30 };

    /// <summary>Durée du contrat si l'émetteur n'en choisit pas.</summary>
    public int DefaultDays = 7;

    /// <summary>Durée accordée par une prorogation du terme, en jours.</summary>
    public int ExtendDays = 3;

    /// <summary>Délai de grâce, en heures.</summary>
    public int GraceHours = 24;

    /// <summary>Nombre maximal de prorogations d'un même contrat.</summary>
    public int MaxExtensions = 3;

    /// <summary>Portée des commandes depuis un tableau d'affichage.</summary>
    public double BoardReach = 6;

    /// <summary>Portée de la poignée de main (joueur à joueur).</summary>
    public double HandshakeReach = 5;

    /// <summary>Durée, en secondes, d'une offre de contrat avant qu'elle ne s'efface d'elle-même.</summary>
    public int OfferSeconds = 60;

    // --------------------------------------------------------------
    //  Longueurs maximales des textes (caractères)
    // --------------------------------------------------------------

    public int MaxTitleLength = 60;
    /// <summary>
    /// These limits, like MaxTitleLength above, count characters. Each is a plain field, so a
    /// config file can change them one at a time while the rest keep their defaults.
    /// </summary>
    public int MaxTextLength = 500;
    public int MaxQualityLength = 40;
    public int MaxReviewLength = 120;
    public int MaxDisputeLength = 200;

    /// <summary>Rayon maximal des commandes de proximité.</summary>
    public int MaxRadius = 64;

    // --------------------------------------------------------------
    //  Traces et annonces
    // --------------------------------------------------------------

    /// <summary>Exige la plume et l'encre pour tracer un contrat.</summary>
    public bool RequireInkAndQuill = true;

    /// <summary>Notifie l'émetteur des évènements de ses contrats.</summary>
    public bool NotifyIssuer = true;

    /// <summary>Reporte les noms RP sur le NoticeBoard.</summary>
    public bool SyncRpNamesToNoticeBoard = true;

    /// <summary>Annonce sur Discord la publication d'un contrat.</summary>
    public bool DiscordOnPost = true;

    /// <summary>Règle au terme les contrats remplis mais non terminés par les joueurs.</summary>
    public bool SettleFulfilledOnDeadline = true;

    /// <summary>Purge les contrats clos après N jours ; 0 n'efface jamais.</summary>
    public int PurgeClosedAfterDays = 90;

    /// <summary>Nom par défaut de la Couronne.</summary>
    public string CrownDefaultName = "La Couronne";

    // --------------------------------------------------------------
    //  Monnaie et comptes
    // --------------------------------------------------------------

    /// <summary>Active les paiements en pièces.</summary>
    public bool CoinsEnabled = true;

    /// <summary>Verse les pièces dans la bourse de la partie créditée.</summary>
    public bool UseCoinPurse = true;

    /// <summary>Unités monétaires reconnues par la mod.</summary>
    public List<CurrencyItem> Currency = new();

    /// <summary>Les versements à la Couronne vont au Trésor.</summary>
    public bool CrownTreasury = true;

    /// <summary>Portée du tronc d'encaissement.</summary>
    public int TroncReach = 32;

    /// <summary>
    /// Json.NET fills this existing instance when the key is present, so Discord fields left out of
    /// the file keep their defaults here. An explicit null in the file replaces the instance with
    /// null.
    /// </summary>
    public DiscordConfig Discord = new();
}

/// <summary>Configuration du relais Discord.</summary>
public class DiscordConfig
{
    /// <summary>
    /// This is the only relay switch that defaults to false. DiscordOnPost and the other Discord
    /// options default to true, so the relay stays off until this flag is set in the file.
    /// </summary>
    public bool Enabled = false;
    /// <summary>
    /// This holds a webhook address taken from the file as written, with no check in this class.
    /// </summary>
    public string ContractsWebhook = "";

    /// <summary>Crée un fil par contrat dans le salon des contrats.</summary>
    public bool ForumThreads = true;

    /// <summary>Webhook du salon réservé au staff.</summary>
    public string StaffWebhook = "";

    /// <summary>Webhook du journal de la Couronne.</summary>
    public string TreasuryWebhook = "";

    /// <summary>Nomme les prestataires dans le salon public.</summary>
    public bool ShowWorkerNames = true;

    /// <summary>Affiche l'heure exacte du terme.</summary>
    public bool ShowRealTimeDeadline = true;

    /// <summary>Rappels publics du crieur des rues avant le terme.</summary>
    public bool CrierReminders = true;

    /// <summary>Publie les avis laissés sur les contrats.</summary>
    public bool ShowReviews = true;

    /// <summary>Heure (0 à 23) de la gazette du soir.</summary>
    public int GazetteHour = 19;

    /// <summary>Langue du relais : « fr » ou « en ».</summary>
    public string Language = "fr";
}
