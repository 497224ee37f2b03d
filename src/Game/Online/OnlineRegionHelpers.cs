using System.Collections.Generic;

namespace Game.Online
{
    /// <summary>
    /// Maps a two-letter ISO country code to the name of its ranked-match region.
    /// </summary>
    public static class OnlineRegionHelpers
    {
        private const string kDefaultRegion = "China";

        private static readonly Dictionary<string, string> sRegionByCountry = BuildTable(new Dictionary<string, string>
        {
            { "China", "CN" },
            { "Europe", "AD AL AM AT AZ BA BE BG BY CH CY CZ DE DK EE ES FI FO FR GB GE GI GR HR HU IE IS IT " +
                        "LI LT LU LV MC MD ME MK MT NL NO PL PT RO RS RU SE SI SK SM TR UA VA XK" },
            { "Asia", "AE AF BD BH BN BT HK ID IL IN IQ IR JO JP KG KH KR KW KZ LA LB LK MM MN MO MV MY NP " +
                      "OM PH PK PS QA SA SG SY TH TJ TL TM TW UZ VN YE" },
            { "Americas", "AG AR BB BO BR BS BZ CA CL CO CR CU DM DO EC GD GT GY HN HT JM KN LC MX NI PA PE " +
                          "PR PY SR SV TT US UY VC VE" },
            { "Africa", "AO BF BI BJ BW CD CF CG CI CM CV DJ DZ EG ER ET GA GH GM GN GQ GW KE KM LR LS LY MA " +
                        "MG ML MR MU MW MZ NA NE NG RW SC SD SL SN SO SS ST SZ TD TG TN TZ UG ZA ZM ZW" },
            { "Oceania", "AU FJ FM KI MH NR NZ PG PW SB TO TV VU WS" }
        });

        /// <summary>
        /// "Americas", "Europe", "Asia", "China", "Africa" or "Oceania"; unknown codes give China.
        /// </summary>
        public static string GetRegionName(string ipCountryCode)
        {
            string region;
            if (ipCountryCode != null && sRegionByCountry.TryGetValue(ipCountryCode, out region))
            {
                return region;
            }
            return kDefaultRegion;
        }

        private static Dictionary<string, string> BuildTable(Dictionary<string, string> countriesByRegion)
        {
            var table = new Dictionary<string, string>();
            foreach (var entry in countriesByRegion)
            {
                foreach (string country in entry.Value.Split(' '))
                {
                    table[country] = entry.Key;
                }
            }
            return table;
        }
    }

    /// <summary>
    /// Telemetry flags that matchmaking sets for the game to report.
    /// </summary>
    public static class OrcaTelemetryHelper
    {
        /// <summary>
        /// Set when a party member cancelled the automatch search.
        /// </summary>
        public static bool sIsCancelAutomatch;
    }
}
