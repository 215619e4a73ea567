using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        /// <summary>
        /// The index from which every argument up to the last is removed, or argumentCount when the
        /// last argument stays.
        /// </summary>
        public static int StartIndexForSequentialArgumentsRemoval(int argumentCount, IReadOnlyList<int> removals)
        {
            var start = argumentCount;
            while (start > 0 && removals.Contains(start - 1))
                start--;
            return start;
        }

        /// <summary>
        /// "Outer`1/Inner" gives "Outer.Inner".
        /// </summary>
        public static string ILToSourceCodeName(this string typeQualifiedName)
        {
            return Regex.Replace(typeQualifiedName, "`[0-9]+", "").Replace('/', '.').Replace('+', '.');
        }

        public static string NonWildcardOrDefault(this string memberName, string defaultName)
        {
            return memberName == MemberReferenceSpec.Wildcard ? defaultName : memberName;
        }

        public static T FindMatch<T>(this IEnumerable<T> candidates, MemberReferenceSpec member) where T : MemberReferenceReplacementConfig
        {
            return candidates.FirstOrDefault(candidate => candidate.Source.Matches(member));
        }
    }
}
