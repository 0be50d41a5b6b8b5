namespace ContratsGages
{
    /// <summary>
    /// Tout ce que le code métier envoie à Discord passe par ici.
    /// </summary>
    public interface IDiscordOutbox
    {
        /// <summary>Met un envoi en file d'attente.</summary>
        void Enqueue(DiscordJob job);
    }
}
