using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ContratsGages
{
    // Generates the noticeboard teaser of a contract: header, title, an excerpt of the text,
    // what is sought, the reward and the terms, with a link to the full contract.
    public static class NoticeText
    {
        /// <summary>
        /// Character limit of the excerpt, applied before Clean, so the escaped text may be longer.
        /// </summary>
        public const int TeaserLength = 160;

        // The header names the crown for crown contracts, the kind of contract otherwise;
        // a named, non-anonymous issuer adds his standing to it.
        public static string Build(Contract c, IWorldAccessor world, string lang)
        {
            var sb = new StringBuilder();

            // A crown header takes the issuer name as an argument; the others take their key from
            // the kind.
            string header = c.Crown ? L.In(lang, "notice-header-crown", Clean(c.IssuerName))
                                    : L.In(lang, "notice-header-" + EnumKeys.Key(c.Kind));

            // The author behind the name: what he is, or his standing. Anonymous is not a person.
            if (!c.Crown && !c.Anonymous && c.IssuerQuality.Trim().Length > 0)
                header += " — " + Clean(c.IssuerQuality.Trim());

            sb.Append("<font size=\"13\" weight=\"bold\" color=\"#7a5a32\">")
              .Append(header.ToUpperInvariant()).Append("</font><br>");
            sb.Append("<font size=\"19\"><strong>").Append(Clean(c.Title)).Append("</strong></font><br>");
            if (c.Text.Length > 0) sb.Append(Clean(Shorten(c.Text, TeaserLength))).Append("<br>");
            sb.Append(Requirement(c, world, lang)).Append("<br>");
            sb.Append(Reward(c, world, lang)).Append("<br>");
            sb.Append("<font size=\"13\"><i>")
              .Append(Terms(c, world, lang)).Append("</i></font><br>");
            // The link carries the contract id; the visible text shows its reference.
            sb.Append("<a href=\"contrat://voir/").Append(c.Id).Append("\">")
              .Append(L.In(lang, "notice-link", c.Reference)).Append("</a>");

            return sb.ToString();
        }

        // What has to be brought: goods for "Commande", a target for "Prime", a place for "Expedition".
        public static string Requirement(Contract c, IWorldAccessor world, string lang) => c.Kind switch
        {
            ContractKind.Commande =>
                c.Wants.Select(w => WantLine(w, world, lang)).ToList() is { Count: 0 }
                    ? L.In(lang, "notice-req-commande", 1, "?")
                : c.Wants.Select(w => WantLine(w, world, lang)).ToList() is { Count: 1 } one
                    ? L.In(lang, "notice-req-commande", c.Wants[0].Quantity, one[0])
                : L.In(lang, "notice-req-commande-many") + "<br>"
                  + string.Join("<br>", c.Wants.Select(w =>
                        L.In(lang, "notice-req-line", w.Quantity, WantLine(w, world, lang)))),
            ContractKind.Prime      => L.In(lang, "notice-req-prime", c.Quantity, Clean(c.CreatureName)),
            ContractKind.Expedition => L.In(lang, "notice-req-expedition", Clean(c.PlaceName)),
            _                       => L.In(lang, "notice-req-ouvrage"),
        };

        // The icon as well as the name, when the item can be resolved.
        static string WantLine(Want w, IWorldAccessor world, string lang)
        {
            var stack = w.Item?.Resolve(world);
            // An unresolved item shows its code, or "?" when there is no item; only a resolved
            // stack gets an icon.
            string name = stack != null ? Clean(StackUtil.Name(stack, lang)) : w.Item?.Code ?? "?";
            if (w.AnyVariant) name += " " + L.In(lang, "notice-anyvariant");
            return (stack != null ? Icon(stack) : "") + name;
        }

        // A one-line summary of the demand: quantity and name of each wanted item.
        public static string WantsSummary(List<Want> wants, IWorldAccessor world, string lang = null)
            => string.Join(", ", wants.Select(w => w.Quantity + " × " + (w.Item == null ? "?" : StackUtil.Name(w.Item, world, lang))));

        public static string Reward(Contract c, IWorldAccessor world, string lang)
        {
            // The notice shows at most 3 reward stacks; other callers default to 6.
            string gain = RewardSummary(c.CoinsPerLot, c.RewardPerLot, world, lang, 3);
            return gain.Length > 0 ? L.In(lang, "notice-reward", gain)
                                   : L.In(lang, "notice-reward-none");
        }

        // The terms of execution: free places, remise and deadline.
        public static string Terms(Contract c, IWorldAccessor world, string lang)
        {
            // A single-lot contract uses one phrase whatever its free count.
            string places = c.Lots == 1 ? L.In(lang, "notice-places-one")
                          : c.FreeLots == 1 ? L.In(lang, "notice-places-one-free", c.Lots)
                          : L.In(lang, "notice-places", c.FreeLots, c.Lots);
            return L.In(lang, "notice-terms", places, L.RemiseText(c.Remise, lang),
                Term.Until(c, world.Calendar, lang));
        }

        public static string RewardSummary(int coins, List<StackData> stacks, IWorldAccessor world,
            string lang, int maxItems = 6)
        {
            var parts = new List<string>();
            // Coins do not count toward maxItems.
            if (coins > 0) parts.Add(L.Coins(coins, lang));
            int shown = 0;
            foreach (var it in stacks)
            {
                // With 8 stacks and maxItems 3, three entries are followed by one "…".
                if (shown == maxItems) { parts.Add("…"); break; }
                parts.Add(it.Size + " × " + Clean(StackUtil.Name(it, world, lang)));
                shown++;
            }
            return string.Join(" · ", parts);
        }

        // An inline VTML icon of the stack.
        public static string Icon(ItemStack stack)
        {
            string type = stack.Class == EnumItemClass.Block ? "block" : "item";
            return "<itemstack type=\"" + type + "\" code=\"" + stack.Collectible.Code
                 + "\" floattype=\"inline\" rsize=\"0.8\"></itemstack>";
        }

        // VTML is close to HTML: < and > are taken for tags (an unknown one breaks the page).
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Brackets become single guillemets, CR is dropped and each LF becomes a VTML line
            // break.
            return text.Replace("<", "‹").Replace(">", "›").Replace("\r", "").Replace("\n", "<br>");
        }

        // The teaser is the gist of the text: its first line when it is enough, cut at a
        // word boundary otherwise.
        public static string Shorten(string text, int max)
        {
            string flat = text.Replace("\r", "").Trim();
            int breakAt = flat.IndexOf('\n');
            // When the first newline comes before max, the first line is the teaser.
            if (breakAt >= 0 && breakAt < max)
            {
                string head = flat.Substring(0, breakAt).Trim();
                return head.Length >= flat.Length ? head : head + "…";
            }
            if (flat.Length <= max) return flat;
            // The word cut is kept only past half of max: for max 160, a last space at 70 gives a
            // hard cut at 160.
            int cut = flat.LastIndexOf(' ', max);
            // Trailing spaces and punctuation are trimmed before the ellipsis.
            return flat.Substring(0, cut > max / 2 ? cut : max).TrimEnd(' ', ',', ';', ':') + "…";
        }

        // Drops the angle brackets that VTML would read as tags.
        public static string PlainName(string name) =>
            new string(name.Where(ch => ch != '<' && ch != '>').ToArray());
    }
}
