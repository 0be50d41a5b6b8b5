using System;
using Vintagestory.API.Common;

namespace ContratsGages
{
    /// <summary>
    /// Le terme d'un contrat, unique pour exactement les trois endroits où on
    /// en a besoin : l'affichage, l'expiration et l'échéance bancaire.
    /// Aucun code marchand ne choisit lui-même son unité de temps :
    /// c'est ici que le monde dit s'il tourne sur son horloge ou sur la nôtre.
    ///
    /// Un terme ne porte jamais ses deux chiffres traînant l'un à côté de
    /// l'autre : il sait lequel est le sien, et c'est <see cref="IsReal"/>.
    /// </summary>
    public static class Term
    {
        /// <summary>
        /// Décalage en secondes ajouté à l'heure réelle.
        /// </summary>
        public static long Shift;

        /// <summary>
        /// Le temps réel en secondes Unix (UTC), décalage compris.
        /// </summary>
        public static long RealNow =>
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Shift;

        /// <summary>
        /// Le terme est tenu sur l'horloge réelle (secondes UTC).
        /// </summary>
        public static bool IsReal(Contract c)
        {
            // Only a positive DeadlineUtc marks real time, and zero or negative means the game
            // clock. Start zeroes the unused field so the two never compete.
            return c.DeadlineUtc > 0;
        }

        /// <summary>
        /// Reste avant le terme, en heures. Négatif une fois passé, et non 0 :
        /// c'est la mesure du retard. En jeu c'est un écart d'heures ; en jeu
        /// réel, de secondes entières comptées en heures fractionnaires.
        /// </summary>
        public static double HoursLeft(Contract c, IGameCalendar cal)
        {
            if (!IsReal(c)) return c.DeadlineHours - cal.TotalHours;
            // Dividing by 3600d keeps the result fractional, so 5400 seconds left gives 1.5 hours,
            // not 1.
            return (c.DeadlineUtc - RealNow) / 3600d;
        }

        /// <summary>
        /// Le terme est atteint ou dépassé.
        /// </summary>
        public static bool Passed(Contract c, IGameCalendar cal)
        {
            // The exact deadline instant already counts as passed.
            return HoursLeft(c, cal) <= 0;
        }

        /// <summary>
        /// Heures de grâce restantes : le reste avant le terme augmenté du
        /// délai de grâce (jamais négatif).
        /// </summary>
        public static double GraceLeft(Contract c, IGameCalendar cal, int graceHours)
        {
            // A negative grace setting counts as zero, so it can never pull the limit before the
            // deadline.
            return HoursLeft(c, cal) + Math.Max(0, graceHours);
        }

        /// <summary>
        /// Longueur d'un jour en heures de terme : une journée réelle a toujours
        /// les mêmes vingt-quatre heures, une journée du jeu là où le créateur
        /// du monde l'a réglée.
        /// </summary>
        public static double DayHours(Contract c, IGameCalendar cal)
        {
            if (IsReal(c)) return 24;
            return GameDay(cal);
        }

        private static double GameDay(IGameCalendar cal)
        {
            // A zero or negative day length falls back to 24, so Span never divides by zero.
            return cal.HoursPerDay > 0 ? cal.HoursPerDay : 24;
        }

        /// <summary>
        /// À la signature d'un contrat, dans son unité à lui.
        /// </summary>
        public static void Start(Contract c, IGameCalendar cal, bool real, int days)
        {
            if (real)
            {
                // The long cast comes before the multiplication, because in int, days * 86400
                // overflows past 24855 days. Three days gives 259200 seconds.
                c.DeadlineUtc = RealNow + (long)days * 86400;
                c.DeadlineHours = 0;
                return;
            }
            // Clearing DeadlineUtc is what makes IsReal false for this contract.
            c.DeadlineUtc = 0;
            c.DeadlineHours = cal.TotalHours + GameDate.DaysToHours(cal, days);
        }

        /// <summary>
        /// Avenant : le délai repart de son terme ou, passé, d'aujourd'hui.
        /// </summary>
        public static void Push(Contract c, IGameCalendar cal, int days)
        {
            if (IsReal(c))
            {
                // An overdue contract extends from now, not from its old deadline. Ten hours late
                // plus two days gives now + 172800 seconds.
                c.DeadlineUtc = Math.Max(c.DeadlineUtc, RealNow) + (long)days * 86400;
                return;
            }
            c.DeadlineHours = Math.Max(c.DeadlineHours, cal.TotalHours)
                            + GameDate.DaysToHours(cal, days);
        }

        /// <summary>
        /// « deux jours », comme la durée qu'un homme choisit.
        /// </summary>
        public static string Days(int days, string lang = null)
        {
            return days == 1 ? L.In(lang, "draft-days-one") : L.In(lang, "draft-days", days);
        }

        /// <summary>
        /// « quatre heures », « en deçà d'une heure » : le temps écoulé, sans
        /// date ni numéro de jour.
        /// </summary>
        public static string Span(Contract c, IGameCalendar cal, double hours, string lang = null)
        {
            // Overdue spans arrive negative from Full, so only their size is shown.
            hours = Math.Abs(hours);
            bool real = IsReal(c);
            // Une journée du jeu ne dure pas les vingt-quatre heures de chez
            // soi : « deux heures » resterait faux pour un monde de quarante-huit.
            double day = DayHours(c, cal);
            if (hours >= day)
            {
                // Math.Round rounds halves to even, so 60 hours in a 24-hour day is 2.5 and shows
                // as two days.
                int d = Math.Max(1, (int)Math.Round(hours / day));
                return real ? Days(d, lang) : L.In(lang, "term-game-days", d);
            }
            if (hours >= 1)
            {
                int h = (int)Math.Round(hours);
                if (!real) return L.In(lang, "term-game-hours", h);
                return h == 1 ? L.In(lang, "term-hour") : L.In(lang, "term-hours", h);
            }
            return L.In(lang, "term-less");
        }

        /// <summary>
        /// « en date du 9 Cendres » pour le jeu, « dans quatre heures » au réel.
        /// </summary>
        public static string Until(Contract c, IGameCalendar cal, string lang = null)
        {
            double left = HoursLeft(c, cal);
            if (left <= 0) return L.In(lang, "term-due");
            if (!IsReal(c)) return L.In(lang, "term-until", GameDate.Format(cal, c.DeadlineHours, lang));
            return L.In(lang, "term-left", Span(c, cal, left, lang));
        }

        /// <summary>
        /// La date du terme pour le jeu, ou « dans quatre heures » pour un
        /// terme réel.
        /// </summary>
        public static string Short(Contract c, IGameCalendar cal, string lang = null)
        {
            return IsReal(c) ? Until(c, cal, lang) : GameDate.Format(cal, c.DeadlineHours, lang);
        }

        /// <summary>
        /// L'étiquette complète d'un terme : présent, à l'heure ou dépassé.
        /// </summary>
        public static string Full(Contract c, IGameCalendar cal, int graceHours, string lang = null)
        {
            double left = HoursLeft(c, cal);
            if (left > 0)
            {
                if (!IsReal(c))
                    return GameDate.Format(cal, c.DeadlineHours, lang) + " (" + GameDate.Relative(cal, cal.TotalHours, c.DeadlineHours, lang) + ")";
                return Until(c, cal, lang);
            }
            double grace = left + Math.Max(0, graceHours);
            // Once the contract is flagged Expired, the grace wording is dropped even if grace
            // hours remain.
            if (!c.Expired && grace > 0) return L.In(lang, "term-grace", Span(c, cal, grace, lang));
            return L.In(lang, "term-due-ago", Span(c, cal, left, lang));
        }
    }
}
