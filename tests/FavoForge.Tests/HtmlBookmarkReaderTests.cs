/*
 * Tests HtmlBookmarkReader.Read on browser bookmarks HTML in three ways. One well-formed export
 * covers nested folders and several attribute quoting styles. A table of broken structures pairs
 * each with its exact refusal. A final input is one character over the 16 MiB limit.
 */
using System;
using System.Linq;
using FavoForge.Core;
using Xunit;

namespace FavoForge.Tests
{
    public class HtmlBookmarkReaderTests
    {
        private static string Refusal(string html) { return Assert.Throws<FormatException>(() => HtmlBookmarkReader.Read(html)).Message; }

        [Fact]
        public void ReadsNestedFoldersAndEachHrefForm()
        {
            // The link before the first DL lies outside the tree and must be dropped. Markup
            // inside an H3 is stripped and entities are decoded, giving "Docs & wiki". HREF
            // appears single-quoted, unquoted with &amp; in the query, and double-quoted with
            // padding spaces that must be trimmed.
            ProjectData project = HtmlBookmarkReader.Read("<TITLE>Bookmarks</TITLE><H1>Bookmarks</H1><A HREF=\"https://skipped.example/\">Before</A><DL><p>" +
                "<DT><H3 ADD_DATE=\"1\">Docs &amp; <b>wiki</b></H3><DL><p><DT><H3>Team</H3><DL><p><DT><A HREF='https://single.example/'>Single</A></DL><p>" +
                "<DT><A ADD_DATE=\"1\" HREF=https://bare.example/?a=1&amp;b=2>Bare</A></DL><p><DT><a href=\" https://double.example/ \">Double</a></DL>");
            // The TITLE and H1 are not used for the root, which gets the default name.
            Assert.Equal("Managed favorites", project.RootName);
            Assert.Equal(new[] { "Docs & wiki", "Double" }, project.Favorites.Select(item => item.Name));
            FavoriteItem docs = project.Favorites[0];
            // Docs holds Team, whose only child is the single-quoted link. Docs' second child is
            // the unquoted one.
            Assert.Equal("https://single.example/", docs.Children[0].Children[0].Url);
            Assert.Equal("https://bare.example/?a=1&b=2", docs.Children[1].Url);
            Assert.Equal("https://double.example/", project.Favorites[1].Url);
        }

        /// <summary>
        /// Rows in order: four nested folders, an H3 followed by a link instead of its DL, a DL
        /// after a link, an H3 with no DL before the list closes, a blank folder name, an anchor
        /// without HREF, a script URL, a DL that is never closed, and a list with no items.
        /// </summary>
        [Theory]
        [InlineData("<DL><DT><H3>A</H3><DL><DT><H3>B</H3><DL><DT><H3>C</H3><DL><DT><H3>D</H3><DL></DL></DL></DL></DL></DL></DL>", "At most 3 folder levels are allowed below the managed root.")]
        [InlineData("<DL><DT><H3>A</H3><DT><A HREF=\"https://a.example/\">A</A></DL>", "A folder has no child list in the browser HTML export.")]
        [InlineData("<DL><DT><A HREF=\"https://a.example/\">A</A><DL></DL></DL>", "The browser HTML export contains an unexpected folder list.")]
        [InlineData("<DL><DT><H3>A</H3></DL>", "The browser HTML export contains an unexpected closing folder.")]
        [InlineData("<DL><DT><H3> </H3><DL></DL></DL>", "The browser HTML export contains a folder without a name.")]
        [InlineData("<DL><DT><A NAME=\"x\">A</A></DL>", "The browser HTML export contains a favorite without a URL.")]
        [InlineData("<DL><DT><A HREF=\"javascript:void(0)\">A</A></DL>", "Enter a valid absolute URL.")]
        [InlineData("<DL><DT><A HREF=\"https://a.example/\">A</A>", "The browser bookmarks HTML structure is incomplete or empty.")]
        [InlineData("<DL></DL>", "The browser bookmarks HTML structure is incomplete or empty.")]
        public void RefusesBrokenStructure(string html, string refusal)
        {
            Assert.Equal(refusal, Refusal(html));
        }

        [Fact]
        public void RefusesOversizedInput()
        {
            // 16 MiB plus one space is refused as too large rather than as empty, so the size
            // check comes before structure is examined.
            Assert.Equal("The browser bookmarks HTML export is too large.", Refusal(new string(' ', 16 * 1024 * 1024 + 1)));
        }
    }
}
