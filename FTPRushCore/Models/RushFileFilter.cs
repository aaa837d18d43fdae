/*
 * Decides whether a file or folder name matches a user filter, first by scope and then by a
 * regular expression or by a wildcard mask turned into one.
 */
using System;
using System.Text.RegularExpressions;

namespace FTPRushCore.Models
{
    public class RushFileFilter
    {
        public string Mask { get; set; }
        public bool IsRegex { get; set; }
        public int Color { get; set; }
        public bool SkipLocalToServer { get; set; } = true;
        public bool SkipServerToLocal { get; set; } = true;
        public bool SkipServerToServer { get; set; } = true;
        public FileFilterScope FileFilterScope { get; set; }

        public bool Match(string name, bool isDir)
        {
            if (isDir && FileFilterScope == FileFilterScope.File)
            {
                return false;
            }

            if (!isDir && FileFilterScope == FileFilterScope.Folder)
            {
                return false;
            }

            String pattern = Mask;
            // A wildcard mask is anchored to the whole name, while a regex Mask matches anywhere
            // in it unless it carries its own anchors; both are case-sensitive, and Mask must not
            // be null.
            if (!IsRegex)
            {
                pattern = WildCardToRegex(Mask);
            }

            if (Regex.IsMatch(name, pattern))
            {
                return true;
            }

            return false;
        }

        private static String WildCardToRegex(String rex)
        {
            return "^" + Regex.Escape(rex).Replace("\\?", ".").Replace("\\*", ".*") + "$";
        }
    }
}
