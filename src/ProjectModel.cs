/*
 * Defines the in-memory favorites tree that the readers build and the writers serialize. One item
 * type serves as both folder and link, told apart only by whether its child list exists. A project
 * pairs that tree with the name of its managed root.
 */
using System.Collections.Generic;
using System.Linq;

namespace FavoForge.Core
{
    internal sealed class FavoriteItem
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public List<FavoriteItem> Children { get; set; }
        /// <summary>
        /// A folder with an empty list is still a folder, and links keep Children null, so
        /// assigning a non-null Children turns a link into a folder.
        /// </summary>
        public bool IsFolder { get { return Children != null; } }
        /// <summary>
        /// The children are copied into a new list, so later changes to the passed sequence do not
        /// reach the folder, though the items themselves are shared.
        /// </summary>
        public static FavoriteItem Folder(string name, IEnumerable<FavoriteItem> children = null)
        { return new FavoriteItem { Name = name, Children = children == null ? new List<FavoriteItem>() : children.ToList() }; }
        public static FavoriteItem Link(string name, string url) { return new FavoriteItem { Name = name, Url = url }; }
        /// <summary>
        /// Recurses through every descendant, so the copy shares no items or lists with the
        /// original.
        /// </summary>
        public FavoriteItem Copy()
        {
            if (!IsFolder) return Link(Name, Url);
            return Folder(Name, Children.Select(delegate(FavoriteItem item) { return item.Copy(); }));
        }
    }

    internal sealed class ProjectData
    {
        public string RootName { get; set; }
        public List<FavoriteItem> Favorites { get; set; }
        public ProjectData(string rootName, IEnumerable<FavoriteItem> favorites = null)
        { RootName = rootName; Favorites = favorites == null ? new List<FavoriteItem>() : favorites.ToList(); }
    }
}
