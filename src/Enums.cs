namespace ContratsGages
{
    // Étiquettes françaises « Commande / Prime / Expédition / Ouvrage ».
    public enum ContractKind { Commande, Prime, Expedition, Ouvrage }
    public enum ContractState { Ouvert, Clos, Annule }
    /// <summary>
    /// État propre au remplisseur, distinct de l'état du contrat.
    /// </summary>
    public enum EngagementState { EnCours, Rempli, Regle, Abandonne, Perime, Litige, Rembourse }

    /// <summary>
    /// AuTableau gives a deliver button on the contract sheet; EnMainPropre has none.
    /// </summary>
    public enum Remise { AuTableau, EnMainPropre }

    /// <summary>
    /// Le porte-plume du marchand.
    /// </summary>
    public enum Holder { Nail, Knife, Arrow, Stick, Bone, Spear, Chisel, Nails, Cleaver }
}
