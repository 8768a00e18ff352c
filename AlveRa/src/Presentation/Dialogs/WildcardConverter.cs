using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlveRa.Presentation.Dialogs
{
    /// <summary>
    /// The Wildcard_Zu_Regexp-Konvertierungsklasse.
    /// </summary>
    class WildcardConverter
    {
        /// <summary>
        /// Prüft, ob der Eingabetext anhand eines Filters als Wildcard konvertierbar ist.
        /// </summary>
        /// <param name="regexpPattern">Der zu prüfende Text.</param>
        /// <returns>TRUE, wenn der Text als Wildcard konvertierbar ist.</returns>
        internal bool RegexpIsConvertable(string regexpPattern)
        {
            // Any bracket, group, quantifier brace or alternation means the pattern cannot be
            // expressed with only * and ?, so it is rejected as not convertible.
            if (regexpPattern.Contains('[') || regexpPattern.Contains(']') || regexpPattern.Contains('(') || regexpPattern.Contains(')') || regexpPattern.Contains('{') || regexpPattern.Contains('}') || regexpPattern.Contains('|'))
                return false;
            else
                return true;
        }
        /// <summary>
        /// Wandelt den Text von regexp nach Wildcard um.
        /// </summary>
        /// <param name="pattern">Der Text, der von regexp nach Wildcard umgewandelt werden soll.</param>
        /// <returns>Der konvertierte Text.</returns>
        internal string Regexp2Wildcard(string pattern)
        {
            // ".*" must become "*" before single dots are turned into "?", otherwise "^.*$" would
            // yield "?*" instead of "*".
            String result = pattern.Replace(".*", "*");
            Regex reg = new Regex(@"^\^");
            result = reg.Replace(result, "");
            // The lookbehind skips escaped dots, so "\." stays a literal dot and is only unescaped
            // at the end.
            reg = new Regex(@"((?<!\\)(\.))");
            result = reg.Replace(result, "?");
            reg = new Regex(@"((?<!\\)(\$))");
            result = reg.Replace(result, "");
            return Regex.Unescape(result);
        }
        /// <summary>
        /// Wandelt den Text von Wildcard nach regexp um.
        /// </summary>
        /// <param name="pattern">Der Text, der nach regexp umgewandelt werden soll.</param>
        /// <returns>Der konvertierte Text.</returns>
        internal string Wildcard2Regexp(String pattern)
        {
            // Escaping first turns * and ? into "\*" and "\?", which are then replaced; for
            // example "a*.txt" becomes "^a.*\.txt$".
            pattern = "^" + Regex.Escape(pattern);
            pattern = pattern.Replace("\\*", ".*");
            return pattern.Replace("\\?", ".") + "$";
        }
    }
}
