/*
 * Holds the favorites tree model and the rules every project must meet before it is loaded or
 * written. A folder is any item whose child list is non-null, and a project is a root name plus a
 * top-level list. FavoriteRules.Validate walks the tree recursively and shares one running item
 * counter through CountItem. The readers call CountItem directly while parsing, so they stop
 * oversized input early. Name and URL checks reject lone surrogate characters, and URL checks
 * limit length, characters and scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace FavoForge.Core
{
    /// <summary>
    /// A link keeps Children null and a folder always has a list, because Folder replaces a null
    /// argument with an empty one. Copy rebuilds the whole subtree, so edits to the copy do not
    /// reach the source items.
    /// </summary>
    internal sealed class FavoriteItem { public string Name { get; set; } public string Url { get; set; } public List<FavoriteItem> Children { get; set; } public bool IsFolder { get { return Children != null; } } public static FavoriteItem Folder(string name, IEnumerable<FavoriteItem> children=null) { return new FavoriteItem { Name=name, Children=children==null?new List<FavoriteItem>():children.ToList() }; } public static FavoriteItem Link(string name,string url) { return new FavoriteItem { Name=name, Url=url }; } public FavoriteItem Copy() { return IsFolder?Folder(Name, Children.Select(item=>item.Copy())):Link(Name,Url); } }
    /// <summary>
    /// The constructor copies the given sequence into a new list. A null sequence gives an empty
    /// project.
    /// </summary>
    internal sealed class ProjectData { public string RootName { get; set; } public List<FavoriteItem> Favorites { get; set; } public ProjectData(string rootName, IEnumerable<FavoriteItem> favorites=null) { RootName=rootName; Favorites=favorites==null?new List<FavoriteItem>():favorites.ToList(); } }
    internal static class FavoriteRules
    {
        public const int MaxFolderDepth = 3;
        public const int MaxSubfolders = 12;
        public const int BackupRetention = 20;
        /// <summary>
        /// The limit counts folders and links together across the whole tree, and the root itself
        /// is not counted.
        /// </summary>
        public const int MaxItems = 5000;
        public const int MaxUrlLength = 8192;
        public const string ApplicationVersion = "1.5.1";

        public static bool IsValidUrl(string url) {
            Uri uri;
            // The string checks run before Uri parsing, so spaces, control characters and broken
            // surrogate pairs fail even where Uri would accept them.
            if(string.IsNullOrWhiteSpace(url)||url.Length>MaxUrlLength||url.Any(character=>char.IsWhiteSpace(character)||char.IsControl(character))||HasInvalidUnicode(url)||!Uri.TryCreate(url,UriKind.Absolute,out uri))return false;
            switch(uri.Scheme.ToLowerInvariant()){
            case "http":case "https":case "ftp":return !string.IsNullOrWhiteSpace(uri.Host);
            case "file":return true;
            case "edge":case "about":case "mailto":case "chrome":
                return url.Substring(url.IndexOf(':')+1).Trim('/').Length>0;
            default:return false;}
        }
        /// <summary>
        /// The item counter starts at zero here and is shared by the whole recursive walk.
        /// </summary>
        public static void Validate(ProjectData project) { if(project==null)throw new FormatException("The managed root needs a name."); ValidateName(project.RootName); int count=0; ValidateItems(project.Favorites,0,ref count); }
        /// <summary>
        /// The counter is increased before the comparison, so the 5001st item is the first one
        /// rejected.
        /// </summary>
        public static void CountItem(ref int itemCount){if(++itemCount>MaxItems)throw new FormatException("A project can contain at most " +MaxItems +" folders and links in total.");}
        public static void ValidateName(string name) { if(string.IsNullOrWhiteSpace(name))throw new FormatException("Every folder and link needs a non-empty text name."); if(name.IndexOf('\0')>=0||HasInvalidUnicode(name))throw new FormatException("A name contains invalid Unicode or a null character."); }
        /// <summary>
        /// A high surrogate followed by a low surrogate is a valid pair and both are skipped. Any
        /// other surrogate, such as a trailing high one, marks the text invalid.
        /// </summary>
        private static bool HasInvalidUnicode(string text){for(int index=0;index<text.Length;index++){char character=text[index]; if(char.IsHighSurrogate(character)&&index+1<text.Length&&char.IsLowSurrogate(text[index+1])){index++;continue;} if(char.IsSurrogate(character))return true;}return false;}
        /// <summary>
        /// The length is tested first so that an overlong URL gets the specific message instead of
        /// the generic one.
        /// </summary>
        public static void ValidateUrl(string url) { if(url!=null&&url.Length>MaxUrlLength)throw new FormatException("URLs can contain at most "+MaxUrlLength+" characters."); if(!IsValidUrl(url))throw new FormatException("Enter a valid absolute URL."); }
        /// <summary>
        /// Every item is counted before its null check, so a null entry still counts. The subfolder
        /// limit applies to direct child folders of each list, including the root list, and links
        /// do not count toward it. Depth starts at 0 for the root, so folders may sit at depths 1
        /// to 3.
        /// </summary>
        private static void ValidateItems(List<FavoriteItem> items,int parentDepth,ref int itemCount) { if(items==null)throw new FormatException("Expected a favorites array."); int childFolders=0; foreach(var item in items) { CountItem(ref itemCount); if(item==null)throw new FormatException("Expected a folder or link."); ValidateName(item.Name); if(item.IsFolder) { if(++childFolders>MaxSubfolders)throw new FormatException("A folder can contain at most 12 direct subfolders."); if(parentDepth+1>MaxFolderDepth)throw new FormatException("At most 3 folder levels are allowed below the managed root."); ValidateItems(item.Children,parentDepth+1,ref itemCount); } else ValidateUrl(item.Url); } }
    }
}
