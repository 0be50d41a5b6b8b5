using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ContratsGages
{
    /// <summary>
    /// Un appelant, tel que le monde le voit : le paiement, la remise et le
    /// décompte passent par cette interface.
    /// </summary>
    public interface IActor
    {
        /// <summary>Clé stable du personnage.</summary>
        string Uid { get; }
        string Name { get; }
        string Account { get; }
        string Lang { get; }
        bool IsStaff { get; }
        Vec3d Eye { get; }

        // Le numéraire.
        bool CoinsEnabled { get; }
        /// <summary>
        /// Debit reports its own success, so its result decides whether a charge happened, not an
        /// earlier read of Balance.
        /// </summary>
        int Balance { get; }

        // L'inventaire rendu à son personnage.

        /// <summary>Le nombre d'objets possédés par un personnage,
        /// piles comprises.</summary>
        int Count(Func<ItemStack, bool> match);

        /// <summary>Retire les objets correspondants, rangés dans <paramref name="taken"/>.</summary>
        bool Take(Func<ItemStack, bool> match, int qty, List<ItemStack> taken);
        /// <summary>
        /// Take and Debit return whether they succeeded, but Give and Credit return nothing, so a
        /// caller cannot learn from them whether the stack or the coins arrived.
        /// </summary>
        void Give(ItemStack stack);

        /// <summary>Retire la feuille d'un contrat et la remplace par une autre.</summary>
        void SwapPaper(int contractId, int no, ItemStack replacement);

        /// <summary>Facture une redevance au compte en un seul geste.</summary>
        bool Debit(int coins, PurseNote note = null);

        /// <summary>Verse la part du porteur en un seul geste.</summary>
        void Credit(int coins, PurseNote note = null);

        void Chat(string key, params object[] args);
        void Toast(string kind, string key, params object[] args);
    }
}
