/*
 * Converts between favorites JSON and the ProjectData model in both directions. Read tells the
 * input apart by its shape: a bare array is a browser policy, an object with "policies" is a
 * Firefox policies.json, and anything else must be a FavoForge project object. It reports that
 * choice through isProject. Every read and write runs FavoriteRules.Validate, and writers
 * serialize the same nested name/children/url objects that ReadItems accepts. PrettyPrint
 * re-indents the serializer's compact output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
namespace FavoForge.Core
{
    internal static class JsonCodec
    {
        public const string FirefoxOmaUri = "./Device/Vendor/MSFT/Policy/Config/Firefox~Policy~firefox/ManagedBookmarks";
        /// <summary>
        /// These limits cap the accepted document size and nesting depth. The exceptions they cause
        /// are turned into FormatException messages in Read.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer() { return new JavaScriptSerializer { MaxJsonLength=16*1024*1024, RecursionLimit=32 }; }
        public static ProjectData Read(string text,bool policyOnly,out bool isProject)
        {
            if(string.IsNullOrWhiteSpace(text))throw new FormatException("The file is empty.");
            object parsed; try { parsed=CreateSerializer().DeserializeObject(text); } catch(ArgumentException exception) { throw new FormatException("The JSON document is malformed or too large.", exception); } catch(InvalidOperationException exception) { throw new FormatException("The JSON document is nested too deeply.", exception); }
            // A bare JSON array is taken as the policy list itself. When the root is an object,
            // this cast stays null until the "policies" branch below fills it in.
            object[] policySource=parsed as object[]; var root=parsed as Dictionary<string,object>;
            // A Firefox file must hold exactly one property at each level. This rule stops other
            // policies from being lost silently when the file is saved again.
            if(root!=null&&root.ContainsKey("policies")) { var policies=RequireObject(root["policies"]); if(root.Count!=1||policies.Count!=1||!policies.ContainsKey("ManagedBookmarks"))throw new FormatException("Import a policies.json containing only ManagedBookmarks; other Firefox policies cannot be edited in FavoForge."); policySource=RequireArray(policies["ManagedBookmarks"]); }
            // The input is a project only when neither policy shape matched.
            isProject=policySource==null;
            int items=0;
            ProjectData data;
            if(!isProject) {
                // One extra entry is allowed for the toplevel_name object that sits beside the
                // items.
                if(policySource.Length>FavoriteRules.MaxItems+1)throw new FormatException("The policy contains too many folders and links.");
                // The root name keeps this default when the policy has no toplevel_name entry.
                // Every entry that is not the toplevel_name object is read as a favorite, in its
                // original order.
                string rootName="Managed favorites"; bool sawRoot=false; var children=new List<object>();
                foreach(var entry in policySource) { var dictionary=RequireObject(entry); if(dictionary.ContainsKey("toplevel_name")) { if(sawRoot||dictionary.Count!=1||!(dictionary["toplevel_name"] is string))throw new FormatException("Only one toplevel_name object is allowed, without other properties."); sawRoot=true; rootName=(string)dictionary["toplevel_name"]; } else children.Add(dictionary); }
                data=new ProjectData(rootName,ReadItems(children.ToArray(),0,ref items));
            } else {
                if(policyOnly)throw new FormatException("Expected a browser favorites JSON array or Firefox ManagedBookmarks policies.json.");
                var project=RequireObject(parsed);
                foreach(var field in new[]{"schemaVersion","application","rootName","favorites"})if(!project.ContainsKey(field))throw new FormatException("Missing project property: "+field+".");
                // JavaScriptSerializer gives back small JSON integers as boxed int, so the value 1
                // is compared as an int. "1" as a string or 1.0 fails.
                if(!Equals(project["schemaVersion"],1)||!Equals(project["application"],"FavoForge"))throw new FormatException("Unsupported project format.");
                data=new ProjectData(RequireText(project["rootName"],"rootName"),ReadItems(RequireArray(project["favorites"]),0,ref items));
            }
            // The root name is trimmed before validation, so " " becomes empty and is rejected by
            // ValidateName.
            data.RootName=data.RootName.Trim(); FavoriteRules.Validate(data); return data;
        }
        private static Dictionary<string,object> RequireObject(object value) { var dictionary=value as Dictionary<string,object>; if(dictionary==null)throw new FormatException("Expected a JSON object."); return dictionary; }
        private static object[] RequireArray(object value) { var array=value as object[]; if(array==null)throw new FormatException("Expected a children or favorites array."); return array; }
        private static string RequireText(object value,string field) { var text=value as string; if(string.IsNullOrWhiteSpace(text))throw new FormatException("Expected non-empty text for "+field+"."); return text; }
        private static List<FavoriteItem> ReadItems(object[] values,int parentDepth,ref int itemCount)
        {
            var items=new List<FavoriteItem>();
            foreach(var value in values) {
                FavoriteRules.CountItem(ref itemCount);
                var item=RequireObject(value);
                if(!item.ContainsKey("name"))throw new FormatException("Every item needs a name.");
                string name=RequireText(item["name"],"name").Trim();
                // The presence of a "children" key alone makes an item a folder. Its depth is
                // checked before recursing, so a fourth level fails before its contents are read.
                if(item.ContainsKey("children")) {
                    if(item.Count!=2)throw new FormatException("Folder '"+name+"' must contain only name and children.");
                    if(parentDepth+1>FavoriteRules.MaxFolderDepth)throw new FormatException("At most 3 folder levels are allowed below the managed root.");
                    items.Add(FavoriteItem.Folder(name,ReadItems(RequireArray(item["children"]),parentDepth+1,ref itemCount)));
                } else {
                    // A link must have exactly the keys name and url. This check also rejects an
                    // item that has only a name.
                    if(item.Count!=2||!item.ContainsKey("url"))throw new FormatException("Link '"+name+"' must contain only name and url.");
                    string url=RequireText(item["url"],"url"); FavoriteRules.ValidateUrl(url); items.Add(FavoriteItem.Link(name,url));
                }
            }
            return items;
        }
        /// <summary>
        /// Names are trimmed on output and URLs are written unchanged. Each folder becomes a
        /// name/children object and each link a name/url object, the same shapes that ReadItems
        /// requires.
        /// </summary>
        private static object[] WriteItems(IEnumerable<FavoriteItem> items) { return items.Select(item=>item.IsFolder?(object)new Dictionary<string,object>{{"name",item.Name.Trim()},{"children",WriteItems(item.Children)}}:new Dictionary<string,object>{{"name",item.Name.Trim()},{"url",item.Url}}).ToArray(); }
        public static string WriteProject(ProjectData project) { FavoriteRules.Validate(project); return PrettyPrint(CreateSerializer().Serialize(new Dictionary<string,object>{ {"schemaVersion",1}, {"application","FavoForge"}, {"applicationVersion",FavoriteRules.ApplicationVersion}, {"rootName",project.RootName.Trim()}, {"favorites",WriteItems(project.Favorites)} })); }
        public static string WriteEdge(ProjectData project, bool compact=false) { return WritePolicy(project,compact); }
        /// <summary>
        /// Policy output is a flat array: first the toplevel_name object carrying the root name,
        /// then the top-level favorites.
        /// </summary>
        private static object[] PolicyItems(ProjectData project) { FavoriteRules.Validate(project); var values=new List<object>(); values.Add(new Dictionary<string,object>{{"toplevel_name",project.RootName.Trim()}}); values.AddRange(WriteItems(project.Favorites)); return values.ToArray(); }
        public static string WritePolicy(ProjectData project,bool compact=false){var json=CreateSerializer().Serialize(PolicyItems(project));return compact?json:PrettyPrint(json);}
        public static string WriteFirefox(ProjectData project){return PrettyPrint(CreateSerializer().Serialize(new Dictionary<string,object>{{"policies",new Dictionary<string,object>{{"ManagedBookmarks",PolicyItems(project)}}}}));}
        public static string WriteFirefoxIntune(ProjectData project){string json=WritePolicy(project,true).Replace("\uF000","\\uF000");string xml=System.Security.SecurityElement.Escape(json);return "<enabled/>\r\n<data id=\"JSON\" value=\""+xml+"\"/>";}
        /// <summary>
        /// The method works outside quoted strings only. Whitespace there is dropped, a colon
        /// becomes ": ", and each comma and bracket starts a new line indented two spaces per
        /// level. For example, {"a":[]} becomes three lines: "{", "  "a": []" and "}".
        /// </summary>
        private static string PrettyPrint(string json)
        {
            var sb=new StringBuilder(json.Length*2); int indent=0; bool inString=false; bool escape=false;
            // Inside a string every character is copied as is. The escape flag makes sure an
            // escaped quote does not end the string.
            for(int i=0;i<json.Length;i++) { char character=json[i]; if(inString) { sb.Append(character); if(escape)escape=false; else if(character=='\\')escape=true; else if(character=='"')inString=false; continue; }
                // An empty [] or {} is written on one line and the indent level is not changed.
                switch(character) { case '"':inString=true;sb.Append(character);break; case '[':case '{': sb.Append(character); if(i+1<json.Length&&(json[i+1]==']'||json[i+1]=='}')) sb.Append(json[++i]); else { indent++;sb.AppendLine();sb.Append(' ',indent*2);} break;
                    case ']':case '}': indent--;sb.AppendLine();sb.Append(' ',indent*2);sb.Append(character);break; case ',': sb.Append(character);sb.AppendLine();sb.Append(' ',indent*2);break;
                    case ':':sb.Append(": ");break; default:if(!char.IsWhiteSpace(character))sb.Append(character);break; } }
            return sb.ToString();
        }
    }
}
