/*
 * Defines string identifiers as public const fields of one static class, each value being the
 * prefix cg. followed by a lowercase, hyphenated word. Being constants, they are copied as literal
 * text into every place that uses them, so changing a value changes that text everywhere, but code
 * compiled separately keeps the old text until it is rebuilt.
 */
namespace ContratsGages
{
    /// <summary>
    /// Identifiants des actions et messages du mod, tous préfixés « cg. ».
    /// </summary>
    public static class Act
    {
        public const string Use         = "cg.use";
        public const string DraftSeal   = "cg.draft-seal";
        public const string DraftClose  = "cg.draft-close";
        public const string DraftBoards = "cg.draft-boards";
        /// <summary>
        /// The value cg.view is the start of both cg.view-paper and cg.view-souche, so only an
        /// exact comparison tells these three apart.
        /// </summary>
        public const string View        = "cg.view";
        public const string ViewPaper   = "cg.view-paper";
        public const string ViewSouche  = "cg.view-souche";
        public const string Take        = "cg.take";
        public const string Deliver     = "cg.deliver";
        public const string Abandon     = "cg.abandon";
        public const string Dispute     = "cg.dispute";
        public const string Offer       = "cg.offer";
        public const string OfferAnswer = "cg.offer-answer";
        public const string Extend      = "cg.extend";
        public const string CancelFree  = "cg.cancel-free";
        public const string Repost      = "cg.repost";
        public const string Registry    = "cg.registry";
        public const string Staff       = "cg.staff";
        public const string TreasuryName = "cg.treasury-name";
        public const string TroncGive   = "cg.tronc-give";
        public const string DraftOpened = "cg.draft-opened";
        /// <summary>
        /// The value extends that of DraftBoards with a -result suffix, so a StartsWith check on
        /// cg.draft-boards would match both.
        /// </summary>
        public const string DraftBoardsResult = "cg.draft-boards-result";
        public const string Sealed      = "cg.sealed";
        public const string ContractView = "cg.contract-view";
        public const string SoucheView  = "cg.souche-view";
        public const string LivretView  = "cg.livret-view";
        public const string RegistryView = "cg.registry-view";
        public const string OfferView   = "cg.offer-view";
        public const string Toast       = "cg.toast";
        public const string Refresh     = "cg.refresh";
        public const string Close       = "cg.close";
        public const string Currency    = "cg.currency";
        public const string TreasuryPrompt = "cg.treasury-prompt";
        public const string TroncPrompt = "cg.tronc-prompt";
        public const string LedgerView  = "cg.ledger-view";
    }
}
