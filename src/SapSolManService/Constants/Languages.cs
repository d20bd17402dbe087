using System.Collections.Generic;

namespace SolManConnector.SapSolManService.Constants
{
    /// <summary>
    /// Class holding publicly available values for languages support.
    /// </summary>
    public static class Languages
    {
        /// <summary>
        /// English (SolMan)
        /// </summary>
        public const string ENGLISH = "E";

        /// <summary>
        /// German (SolMan)
        /// </summary>
        public const string GERMAN = "D";

        /// <summary>
        /// Languages dictionary indexed by display name and language code.
        /// </summary>
        public static Dictionary<string, string> LanguageDictionary => _languageDictionary;

        /// <summary>
        /// Maps the display names of languages to SolMan's one-letter language codes.
        /// </summary>
        private static readonly Dictionary<string, string> _languageDictionary = new Dictionary<string, string>()
        {
            { "English (United States)", ENGLISH },
            { "Deutsch (Deutschland)", GERMAN }
        };
    }
}
