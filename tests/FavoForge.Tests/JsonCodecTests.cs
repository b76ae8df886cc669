/*
 * Tests JsonCodec in both directions. Each writer's output is read back into the same project. The
 * reader refuses shapes and properties it could not keep, each with an exact message. Policy-only
 * reading refuses project files. The compact, Intune and Firefox writers produce exact text. Read
 * reports through isProject whether the input was a project file or a browser policy.
 */
using System;
using System.Linq;
using FavoForge.Core;
using Xunit;

namespace FavoForge.Tests
{
    public class JsonCodecTests
    {
        /// <summary>
        /// The root name has surrounding spaces and the link name holds quotes, so the round trips
        /// cover trimming and escaping. The URL's query holds an ampersand that must survive
        /// unchanged.
        /// </summary>
        private static readonly ProjectData Team = new ProjectData(" Team ", new[] { FavoriteItem.Folder("Docs", new[] { FavoriteItem.Link("Wiki \"A\"", "https://wiki.example/?a=1&b=2") }), FavoriteItem.Link("Mail", "mailto:team@example.com") });

        private static ProjectData Read(string json, bool policyOnly, out bool isProject) { return JsonCodec.Read(json, policyOnly, out isProject); }

        /// <summary>
        /// policyOnly defaults to false, so most refusals below come from the general reader, which
        /// accepts both project files and policies.
        /// </summary>
        private static string Refusal(string json, bool policyOnly = false)
        {
            bool isProject;
            return Assert.Throws<FormatException>(() => Read(json, policyOnly, out isProject)).Message;
        }

        private static void AssertTeam(ProjectData project)
        {
            Assert.Equal("Team", project.RootName);
            Assert.Equal(new[] { "Docs", "Mail" }, project.Favorites.Select(item => item.Name));
            Assert.Equal("https://wiki.example/?a=1&b=2", project.Favorites[0].Children[0].Url);
        }

        [Fact]
        public void ReadsEachShapeItWrites()
        {
            bool isProject;
            // Project files read back with isProject true, and compact policy arrays and Firefox
            // policies with false. All three give the trimmed root name "Team".
            AssertTeam(Read(JsonCodec.WriteProject(Team), false, out isProject));
            Assert.True(isProject);
            AssertTeam(Read(JsonCodec.WritePolicy(Team, true), true, out isProject));
            Assert.False(isProject);
            AssertTeam(Read(JsonCodec.WriteFirefox(Team), true, out isProject));
            Assert.False(isProject);
            // An array without a toplevel_name object gets the default root name.
            Assert.Equal("Managed favorites", Read("[{\"name\":\"Wiki\",\"url\":\"https://wiki.example/\"}]", true, out isProject).RootName);
        }

        /// <summary>
        /// Among the rows: a Firefox file with another policy beside ManagedBookmarks, a
        /// toplevel_name object with an extra property, a folder that also has a url, a link
        /// without url, a fourth folder level, a project without favorites, and a schemaVersion
        /// written as a string.
        /// </summary>
        [Theory]
        [InlineData("", "The file is empty.")]
        [InlineData("[{\"name\" \"Wiki\"}]", "The JSON document is malformed or too large.")]
        [InlineData("{\"policies\":{\"ManagedBookmarks\":[],\"Homepage\":{}}}", "Import a policies.json containing only ManagedBookmarks; other Firefox policies cannot be edited in FavoForge.")]
        [InlineData("[{\"toplevel_name\":\"A\",\"name\":\"B\"}]", "Only one toplevel_name object is allowed, without other properties.")]
        [InlineData("[\"Wiki\"]", "Expected a JSON object.")]
        [InlineData("[{\"url\":\"https://wiki.example/\"}]", "Every item needs a name.")]
        [InlineData("[{\"name\":\"Docs\",\"children\":[],\"url\":\"https://wiki.example/\"}]", "Folder 'Docs' must contain only name and children.")]
        [InlineData("[{\"name\":\"Wiki\"}]", "Link 'Wiki' must contain only name and url.")]
        [InlineData("[{\"name\":\"Wiki\",\"url\":\"wiki\"}]", "Enter a valid absolute URL.")]
        [InlineData("[{\"name\":\"A\",\"children\":[{\"name\":\"B\",\"children\":[{\"name\":\"C\",\"children\":[{\"name\":\"D\",\"children\":[]}]}]}]}]", "At most 3 folder levels are allowed below the managed root.")]
        [InlineData("{\"schemaVersion\":1,\"application\":\"FavoForge\",\"rootName\":\"Team\"}", "Missing project property: favorites.")]
        [InlineData("{\"schemaVersion\":\"1\",\"application\":\"FavoForge\",\"rootName\":\"Team\",\"favorites\":[]}", "Unsupported project format.")]
        [InlineData("{\"schemaVersion\":1,\"application\":\"FavoForge\",\"rootName\":\" \",\"favorites\":[]}", "Expected non-empty text for rootName.")]
        public void RefusesShapesAndPropertiesItCannotKeep(string json, string refusal)
        {
            Assert.Equal(refusal, Refusal(json));
        }

        [Fact]
        public void PolicyImportRefusesProjectsAndOversizedInput()
        {
            Assert.Equal("Expected a browser favorites JSON array or Firefox ManagedBookmarks policies.json.", Refusal(JsonCodec.WriteProject(Team), true));
            // 5002 links exceed the 5000-item limit, and the reader reports this with its own
            // message rather than the one Validate uses.
            Assert.Equal("The policy contains too many folders and links.", Refusal("[" + string.Join(",", Enumerable.Repeat("{\"name\":\"W\",\"url\":\"https://w.example/\"}", 5002)) + "]"));
        }

        [Fact]
        public void WritesCompactPolicyAndTheIntuneValues()
        {
            ProjectData project = new ProjectData("Team", new[] { FavoriteItem.Link("Wiki \"A\" \uF000", "https://wiki.example/") });
            // The compact array escapes the quotes and keeps the private-use character as a raw
            // character.
            Assert.Equal("[{\"toplevel_name\":\"Team\"},{\"name\":\"Wiki \\\"A\\\" \uF000\",\"url\":\"https://wiki.example/\"}]", JsonCodec.WritePolicy(project, true));
            Assert.Equal("<enabled/>\r\n<data id=\"JSON\" value=\"[{&quot;toplevel_name&quot;:&quot;Team&quot;},{&quot;name&quot;:&quot;Wiki \\&quot;A\\&quot; \\uF000&quot;,&quot;url&quot;:&quot;https://wiki.example/&quot;}]\"/>", JsonCodec.WriteFirefoxIntune(project));
            // The Firefox file is indented by two spaces per level and uses the platform newline,
            // hence the Replace.
            Assert.Equal("{\n  \"policies\": {\n    \"ManagedBookmarks\": [\n      {\n        \"toplevel_name\": \"Team\"\n      },\n      {\n        \"name\": \"Wiki \\\"A\\\" \uF000\",\n        \"url\": \"https://wiki.example/\"\n      }\n    ]\n  }\n}".Replace("\n", Environment.NewLine), JsonCodec.WriteFirefox(project));
        }
    }
}
