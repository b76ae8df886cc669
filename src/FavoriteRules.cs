/*
 * Holds the limits that saved favorites must respect and the checks that enforce them. Validate
 * walks a ProjectData tree recursively and throws a FormatException at the first problem it finds:
 * a missing or blank name, a bad link URL, a folder nested too deep or a list with too many
 * folders. A caller therefore gets back either a whole valid tree or an exception. The JSON codec
 * and the HTML reader call it after reading, and the JSON writers call it before writing.
 */
using System;
using System.Linq;

namespace FavoForge.Core
{
    internal enum UrlCheckState
    {
        Reachable,
        Unreachable,
        Uncertain,
        Skipped
    }

    internal static class FavoriteRules
    {
        public const int MaxFolderDepth = 3;
        public const int MaxSubfolders = 12;
        public const int BackupRetention = 20;
        public const string ApplicationVersion = "1.5.0";
        public static bool IsValidUrl(string url)
        {
            Uri uri;
            if (String.IsNullOrWhiteSpace(url) || url.Any(Char.IsWhiteSpace) ||
                !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            switch (uri.Scheme.ToLowerInvariant())
            {
                case "http": case "https": case "ftp": return !String.IsNullOrWhiteSpace(uri.Host);
                case "file": return true;
                case "edge": case "about": case "mailto": case "chrome": return url.Substring(url.IndexOf(':') + 1).Trim('/').Length > 0;
                default: return false;
            }
        }
        public static void Validate(ProjectData project)
        {
            if (project == null || String.IsNullOrWhiteSpace(project.RootName)) throw new FormatException("The managed root needs a name.");
            ValidateItems(project.Favorites, 0);
        }
        /// <summary>
        /// parentDepth is the level of the list's owner, 0 for the root, so a top-level folder sits
        /// at level 1 and a folder at level 4 is rejected. Only folders count toward the subfolder
        /// limit, per list, so the 13th folder in one list throws however many links it holds.
        /// </summary>
        private static void ValidateItems(System.Collections.Generic.List<FavoriteItem> items, int parentDepth)
        {
            if (items == null) throw new FormatException("Expected a favorites array.");
            int subfolders = 0;
            foreach (FavoriteItem item in items)
            {
                if (item == null || String.IsNullOrWhiteSpace(item.Name))
                    throw new FormatException("Every folder and link needs a non-empty text name.");
                if (item.IsFolder)
                {
                    if (++subfolders > MaxSubfolders) throw new FormatException("A folder can contain at most 12 direct subfolders.");
                    if (parentDepth + 1 > MaxFolderDepth) throw new FormatException("At most 3 folder levels are allowed below the managed root.");
                    ValidateItems(item.Children, parentDepth + 1);
                }
                else if (!IsValidUrl(item.Url)) throw new FormatException("Link '" + item.Name + "' needs a valid absolute URL.");
            }
        }
    }
}
