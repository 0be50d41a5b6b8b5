using System;

namespace ContratsGages
{
    /// <summary>
    /// Un envoi à un webhook Discord : l'adresse, le texte, et le fil où il va.
    /// </summary>
    public class DiscordJob
    {
        public string Webhook = "";
        public string Content = "";

        /// <summary>Ouvre un fil de forum sous ce nom.</summary>
        public string ThreadName = "";

        /// <summary>Répond dans ce fil.</summary>
        public string ThreadId = "";

        /// <summary>Répond dans le fil qu'ouvre cet envoi-là, passé avant lui dans la file.</summary>
        public DiscordJob InThreadOf;

        /// <summary>Rendu au fil du jeu avec l'id du message et celui de son salon ou fil (demande wait=true).</summary>
        public Action<string, string> Sent;

        // Remplis par la file une fois le message posté avec wait=true.
        public string MessageId = "", ChannelId = "";
    }
}
