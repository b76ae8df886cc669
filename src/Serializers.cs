/*
 * Converts favorites between the in-memory project tree and files. JsonCodec reads either its own
 * project JSON or a browser policy array, bare or wrapped in a Firefox policies.json, working on
 * the dictionaries and arrays that JavaScriptSerializer produces. It builds items with ReadItems,
 * then trims the root name and validates the whole tree. Its writers validate first, turn items
 * back into dictionaries with WriteItems and pretty-print the text unless compact output is asked
 * for. HtmlBookmarkReader scans a bookmarks HTML export with regular expressions and a stack of
 * open folder lists, then validates its result the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using System.Web.Script.Serialization;

namespace FavoForge.Core
{
    internal static class JsonCodec
    {
        public const string FirefoxOmaUri = "./Device/Vendor/MSFT/Policy/Config/Firefox~Policy~firefox/ManagedBookmarks";
        private static JavaScriptSerializer CreateSerializer()
        {
            // Caps input at 64 Mi characters of JSON and 100 nesting levels; the folder depth
            // limit is enforced separately.
            return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 100 };
        }
        /// <summary>
        /// isProject reports which shape was found: false for a policy array, true for a FavoForge
        /// project object. policyOnly turns the project shape into an error.
        /// </summary>
        public static ProjectData Read(string text, bool policyOnly, out bool isProject)
        {
            if (String.IsNullOrWhiteSpace(text)) throw new FormatException("The file is empty.");
            var root = CreateSerializer().DeserializeObject(text);
            object[] array = root as object[];
            var obj = root as Dictionary<string, object>;
            // A policies.json is accepted only when it holds nothing but
            // policies.ManagedBookmarks; that array is then handled like a bare policy array.
            if (obj != null && obj.ContainsKey("policies"))
            {
                var policies = RequireObject(obj["policies"]);
                if (obj.Count != 1 || policies.Count != 1 || !policies.ContainsKey("ManagedBookmarks"))
                    throw new FormatException("Import a policies.json containing only ManagedBookmarks; other Firefox policies cannot be edited in FavoForge.");
                array = RequireArray(policies["ManagedBookmarks"]);
            }
            // Any root that is not an array lands in the project branch, where a root that is not
            // an object fails in RequireObject.
            isProject = array == null;
            ProjectData data;
            if (!isProject)
            {
                string name = "Managed favorites"; bool seen = false;
                var entries = new List<object>();
                // The toplevel_name entry may sit at any position, but only once and alone in its
                // object; every other entry is an item. Without it, the root keeps the default
                // name.
                foreach (object value in array)
                {
                    var entry = RequireObject(value);
                    if (entry.ContainsKey("toplevel_name"))
                    {
                        if (seen || entry.Count != 1 || !(entry["toplevel_name"] is string))
                            throw new FormatException("Only one toplevel_name object is allowed, without other properties.");
                        seen = true; name = (string)entry["toplevel_name"];
                    }
                    else entries.Add(entry);
                }
                data = new ProjectData(name, ReadItems(entries.ToArray(), 0));
            }
            else
            {
                if (policyOnly) throw new FormatException("Expected a browser favorites JSON array or Firefox ManagedBookmarks policies.json.");
                var project = RequireObject(root);
                // Only these four keys are required; extra keys such as the applicationVersion
                // written by WriteProject are ignored.
                foreach (string name in new[] { "schemaVersion", "application", "rootName", "favorites" })
                    if (!project.ContainsKey(name)) throw new FormatException("Missing project property: " + name + ".");
                // Object.Equals compares runtime type and value, so schemaVersion must deserialize
                // to a boxed int equal to 1 and application must be exactly that string.
                if (!Object.Equals(project["schemaVersion"], 1) ||
                    !Object.Equals(project["application"], "FavoForge"))
                    throw new FormatException("Unsupported project format.");
                data = new ProjectData(RequireText(project["rootName"], "rootName"),
                    ReadItems(RequireArray(project["favorites"]), 0));
            }
            // Trimming before Validate means a root name of only spaces, or an empty
            // toplevel_name, fails there.
            data.RootName = data.RootName.Trim(); FavoriteRules.Validate(data); return data;
        }
        private static Dictionary<string, object> RequireObject(object value)
        {
            var result = value as Dictionary<string, object>;
            if (result == null) throw new FormatException("Expected a JSON object.");
            return result;
        }
        private static object[] RequireArray(object value)
        {
            var result = value as object[];
            if (result == null) throw new FormatException("Expected a children or favorites array.");
            return result;
        }
        private static string RequireText(object value, string field)
        {
            var text = value as string;
            if (String.IsNullOrWhiteSpace(text)) throw new FormatException("Expected non-empty text for " + field + ".");
            return text;
        }
        /// <summary>
        /// Objects are strict: a folder holds exactly name and children, and a link exactly name
        /// and url, so any extra key is an error. Names are trimmed but URLs are not, so a URL with
        /// surrounding spaces fails IsValidUrl. The depth check matches Validate but fires before
        /// recursing into children that are too deep.
        /// </summary>
        private static List<FavoriteItem> ReadItems(object[] values, int parentDepth)
        {
            var result = new List<FavoriteItem>();
            foreach (object value in values)
            {
                var obj = RequireObject(value);
                if (!obj.ContainsKey("name")) throw new FormatException("Every item needs a name.");
                string name = RequireText(obj["name"], "name").Trim();
                if (obj.ContainsKey("children"))
                {
                    if (obj.Count != 2) throw new FormatException("Folder '" + name + "' must contain only name and children.");
                    if (parentDepth + 1 > FavoriteRules.MaxFolderDepth)
                        throw new FormatException("At most 3 folder levels are allowed below the managed root.");
                    result.Add(FavoriteItem.Folder(name, ReadItems(RequireArray(obj["children"]), parentDepth + 1)));
                }
                else
                {
                    if (obj.Count != 2 || !obj.ContainsKey("url")) throw new FormatException("Link '" + name + "' must contain only name and url.");
                    string url = RequireText(obj["url"], "url");
                    if (!FavoriteRules.IsValidUrl(url)) throw new FormatException("Link '" + name + "' needs a valid absolute URL.");
                    result.Add(FavoriteItem.Link(name, url));
                }
            }
            return result;
        }
        private static object[] WriteItems(IEnumerable<FavoriteItem> items)
        {
            return items.Select(delegate(FavoriteItem item) {
                // The object cast gives the delegate one return type for both branches.
                if (!item.IsFolder) return (object)new Dictionary<string, object> { { "name", item.Name.Trim() }, { "url", item.Url } };
                return new Dictionary<string, object> { { "name", item.Name.Trim() }, { "children", WriteItems(item.Children) } };
            }).ToArray();
        }
        /// <summary>
        /// The schema and application markers are what Read checks to recognize a project file.
        /// </summary>
        public static string WriteProject(ProjectData project)
        {
            FavoriteRules.Validate(project);
            var obj = new Dictionary<string, object> { { "schemaVersion", 1 }, { "application", "FavoForge" },
                { "applicationVersion", FavoriteRules.ApplicationVersion }, { "rootName", project.RootName.Trim() }, { "favorites", WriteItems(project.Favorites) } };
            return PrettyPrint(CreateSerializer().Serialize(obj));
        }
        public static string WriteEdge(ProjectData project, bool compact = false) { return WritePolicy(project, compact); }
        /// <summary>
        /// The toplevel_name entry comes first and the items follow, the shape Read's policy branch
        /// accepts, so a written policy reads back with the same root name.
        /// </summary>
        private static object[] PolicyItems(ProjectData project)
        {
            FavoriteRules.Validate(project); var result = new List<object>();
            result.Add(new Dictionary<string, object> { { "toplevel_name", project.RootName.Trim() } });
            result.AddRange(WriteItems(project.Favorites));
            return result.ToArray();
        }
        public static string WritePolicy(ProjectData project, bool compact = false)
        {
            string json = CreateSerializer().Serialize(PolicyItems(project));
            return compact ? json : PrettyPrint(json);
        }
        /// <summary>
        /// Wraps the array as the only policy in policies.json, which matches the single-policy
        /// check in Read.
        /// </summary>
        public static string WriteFirefox(ProjectData project)
        {
            var obj = new Dictionary<string, object> { { "policies",
                new Dictionary<string, object> { { "ManagedBookmarks", PolicyItems(project) } } } };
            return PrettyPrint(CreateSerializer().Serialize(obj));
        }
        /// <summary>
        /// Emits compact policy JSON inside a two-line XML fragment; SecurityElement.Escape turns
        /// quotes, ampersands and angle brackets into entities so the JSON fits in the value
        /// attribute.
        /// </summary>
        public static string WriteFirefoxIntune(ProjectData project)
        {
            string policy = WritePolicy(project, true).Replace("\uF000", "\\uF000");
            string encoded = SecurityElement.Escape(policy);
            return "<enabled/>\r\n" +
                   "<data id=\"JSON\" value=\"" + encoded + "\"/>";
        }
        /// <summary>
        /// Re-indents compact serializer output by two spaces per level. Characters inside strings
        /// are copied unchanged, and escaped tracks a backslash so that \" does not end the string.
        /// Outside strings, whitespace is dropped, and an opener followed directly by its closer
        /// stays as {} or []. For example, {"a":[1]} prints as five lines, with 1 indented by four
        /// spaces.
        /// </summary>
        private static string PrettyPrint(string json)
        {
            var sb = new StringBuilder(); int indent = 0; bool inString = false, escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString) { sb.Append(c); if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') inString = false; continue; }
                switch (c)
                {
                    case '"': inString = true; sb.Append(c); break;
                    case '{': case '[':
                        sb.Append(c);
                        if (i + 1 < json.Length && (json[i + 1] == ']' || json[i + 1] == '}')) sb.Append(json[++i]);
                        else { indent++; sb.AppendLine(); sb.Append(' ', indent * 2); }
                        break;
                    case '}': case ']':
                        indent--; sb.AppendLine(); sb.Append(' ', indent * 2); sb.Append(c); break;
                    case ',': sb.Append(c); sb.AppendLine(); sb.Append(' ', indent * 2); break;
                    case ':': sb.Append(": "); break;
                    default: if (!Char.IsWhiteSpace(c)) sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }

    internal static class HtmlBookmarkReader
    {
        /// <summary>
        /// Each pattern runs case-insensitive with '.' matching newlines and has a five-second
        /// timeout, after which a RegexMatchTimeoutException is thrown.
        /// </summary>
        private static Match Match(string value, string pattern) { return Regex.Match(value, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(5)); }
        /// <summary>
        /// Inner tags are stripped before entities are decoded, so encoded angle brackets in a name
        /// survive as text.
        /// </summary>
        private static string DecodeName(string value)
        {
            string text = Regex.Replace(value, "<[^>]+>", "", RegexOptions.None, TimeSpan.FromSeconds(5));
            return System.Net.WebUtility.HtmlDecode(text).Trim();
        }
        /// <summary>
        /// Reads the document as a stream of three token kinds in order: H3 headings, A links and
        /// DL open or close tags. The first DL opens the root list, and each later DL must directly
        /// follow an H3, which waits in folder until then. Headings and links outside any open list
        /// are skipped. The root is always named Managed favorites.
        /// </summary>
        public static ProjectData Read(string content)
        {
            if (!Match(content, "<DL\\b").Success || !Match(content, "<(?:H3|A)\\b").Success)
                throw new FormatException("Expected a browser bookmarks HTML export.");
            var root = new List<FavoriteItem>(); var stack = new Stack<List<FavoriteItem>>(); FavoriteItem folder = null; bool hasRoot = false;
            foreach (Match match in Regex.Matches(content, "<H3\\b[^>]*>.*?</H3>|<A\\b[^>]*>.*?</A>|</?DL\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(5)))
            {
                string tag = match.Value;
                if (Match(tag, "^<DL\\b").Success)
                {
                    // The stack includes the root list, so its count is the level of the pending
                    // folder. With the root and two folders open, the count is 3 and a third-level
                    // folder is allowed; a fourth-level folder finds 4 and throws.
                    if (!hasRoot) { stack.Push(root); hasRoot = true; } else if (folder != null)
                    { if (stack.Count > FavoriteRules.MaxFolderDepth) throw new FormatException("At most 3 folder levels are allowed below the managed root."); stack.Push(folder.Children); folder = null; }
                    else throw new FormatException("The browser HTML export contains an unexpected folder list.");
                }
                else if (Match(tag, "^</DL").Success)
                { if (stack.Count == 0 || folder != null) throw new FormatException("The browser HTML export contains an unexpected closing folder."); stack.Pop(); }
                else if (stack.Count > 0)
                {
                    if (Match(tag, "^<H3\\b").Success)
                    {
                        // A heading arriving while another folder still waits for its DL means
                        // that folder had no list, so even an empty folder needs a DL pair.
                        if (folder != null) throw new FormatException("A folder has no child list in the browser HTML export.");
                        string name = DecodeName(Match(tag, "^<H3\\b[^>]*>(.*?)</H3>$").Groups[1].Value);
                        if (name.Length == 0) throw new FormatException("The browser HTML export contains a folder without a name.");
                        folder = FavoriteItem.Folder(name); stack.Peek().Add(folder);
                    }
                    else
                    {
                        if (folder != null) throw new FormatException("A folder has no child list in the browser HTML export.");
                        Match anchor = Match(tag, "^<A\\b([^>]*)>(.*?)</A>$");
                        // Accepts double-quoted, single-quoted or unquoted HREF values; the line
                        // below takes the group that matched, in that order.
                        Match href = Match(anchor.Groups[1].Value, "\\bHREF\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))");
                        if (!href.Success) throw new FormatException("The browser HTML export contains a favorite without a URL.");
                        string url = href.Groups[1].Success ? href.Groups[1].Value : href.Groups[2].Success ? href.Groups[2].Value : href.Groups[3].Value;
                        stack.Peek().Add(FavoriteItem.Link(DecodeName(anchor.Groups[2].Value), System.Net.WebUtility.HtmlDecode(url).Trim()));
                    }
                }
            }
            // Every list must be closed and no heading left without its list; an export with no
            // items at all is rejected too.
            if (!hasRoot || stack.Count != 0 || folder != null || root.Count == 0)
                throw new FormatException("The browser bookmarks HTML structure is incomplete or empty.");
            // Validate adds the checks the scan skips: empty link names, URL syntax and the
            // subfolder limit.
            var result = new ProjectData("Managed favorites", root); FavoriteRules.Validate(result); return result;
        }
    }
}
