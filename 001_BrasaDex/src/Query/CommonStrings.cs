/*
 * Holds a comma separator, a party label and a grouped whole-number format.
 */
namespace BrasaDex.Query
{
    public static class CommonStrings
    {
        public const string comma = ",";
        public const string PartyAbbrev = "Party";
        public const string numberFmtCommas = "{0:N0}";
    }
}
