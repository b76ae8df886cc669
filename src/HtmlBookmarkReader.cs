/*
 * Reads a browser bookmarks HTML export into a project with the default root name. One regular
 * expression scans the text for folder headings, links and list open and close tags, and a stack
 * of item lists tracks which folder new entries belong to. The first list tag maps to the root,
 * and each later list tag must follow a folder heading, whose children it opens. Each regex call
 * has a timeout, and the whole scan has its own time limit. Regex timeouts and all structural
 * problems are reported as FormatException.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace FavoForge.Core
{
    internal static class HtmlBookmarkReader
    {
        private static readonly TimeSpan MatchTimeout=TimeSpan.FromSeconds(2);
        private static Match Match(string value,string pattern){return Regex.Match(value,pattern,RegexOptions.IgnoreCase|RegexOptions.Singleline,MatchTimeout);}
        private static string DecodeName(string value){return System.Net.WebUtility.HtmlDecode(Regex.Replace(value,"<[^>]+>","",RegexOptions.None,MatchTimeout)).Trim();}
        /// <summary>
        /// Content over 16 Mi characters is rejected before any regex runs. A regex timeout
        /// anywhere in the parse is reported as a FormatException.
        /// </summary>
        public static ProjectData Read(string content){if(content.Length>16*1024*1024)throw new FormatException("The browser bookmarks HTML export is too large.");try{return ReadBookmarks(content);}catch(RegexMatchTimeoutException exception){throw new FormatException("The browser bookmarks HTML could not be parsed within the time limit.",exception);}}
        private static ProjectData ReadBookmarks(string content){
            var stopwatch=System.Diagnostics.Stopwatch.StartNew();
            var root=new List<FavoriteItem>(); var stack=new Stack<List<FavoriteItem>>(); FavoriteItem current=null; bool sawList=false; int itemCount=0;
            foreach(Match match in Regex.Matches(content,"<H3\\b[^>]*>.*?</H3>|<A\\b[^>]*>.*?</A>|</?DL\\b[^>]*>",RegexOptions.IgnoreCase|RegexOptions.Singleline,MatchTimeout)){
                // Each regex call has its own 2-second limit, so this elapsed-time check caps the
                // whole scan at about 5 seconds as well.
                if(stopwatch.Elapsed>TimeSpan.FromSeconds(5))throw new FormatException("The browser bookmarks HTML could not be parsed within the time limit.");
                // Tokens before the first list are skipped. A folder heading becomes the pending
                // folder and must be followed directly by its list. A link takes its URL from a
                // double-quoted, single-quoted or unquoted HREF, which is then HTML-decoded,
                // trimmed and validated. Both kinds of entry count toward the item limit.
                string value=match.Value;
                // The stack holds the root list plus one list per open folder. For example, a
                // folder three levels deep opens its list at Count 3, which becomes 4. A
                // fourth-level folder's list then finds Count 4 and is rejected.
                if(Match(value,"^<DL\\b").Success){if(!sawList){stack.Push(root);sawList=true;}else if(current!=null){if(stack.Count>FavoriteRules.MaxFolderDepth)throw new FormatException("At most 3 folder levels are allowed below the managed root.");stack.Push(current.Children);current=null;}else throw new FormatException("The browser HTML export contains an unexpected folder list.");}
                else if(Match(value,"^</DL").Success){if(stack.Count==0||current!=null)throw new FormatException("The browser HTML export contains an unexpected closing folder.");stack.Pop();}
                else if(stack.Count==0)continue;
                else{FavoriteRules.CountItem(ref itemCount);if(Match(value,"^<H3\\b").Success){if(current!=null)throw new FormatException("A folder has no child list in the browser HTML export.");string name=DecodeName(Match(value,"^<H3\\b[^>]*>(.*?)</H3>$").Groups[1].Value);if(name.Length==0)throw new FormatException("The browser HTML export contains a folder without a name.");current=FavoriteItem.Folder(name,null);stack.Peek().Add(current);}else{if(current!=null)throw new FormatException("A folder has no child list in the browser HTML export.");Match anchor=Match(value,"^<A\\b([^>]*)>(.*?)</A>$");Match href=Match(anchor.Groups[1].Value,"\\bHREF\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))");if(!href.Success)throw new FormatException("The browser HTML export contains a favorite without a URL.");string url=href.Groups[1].Success?href.Groups[1].Value:href.Groups[2].Success?href.Groups[2].Value:href.Groups[3].Value;url=System.Net.WebUtility.HtmlDecode(url).Trim();FavoriteRules.ValidateUrl(url);stack.Peek().Add(FavoriteItem.Link(DecodeName(anchor.Groups[2].Value),url));}}
            }
            // The parse fails unless it saw a list, closed every list, left no heading without its
            // list, and found at least one item at root level.
            if(!sawList||stack.Count!=0||current!=null||root.Count==0)throw new FormatException("The browser bookmarks HTML structure is incomplete or empty.");
            var project=new ProjectData("Managed favorites",root);FavoriteRules.Validate(project);return project;
        }
    }
}
