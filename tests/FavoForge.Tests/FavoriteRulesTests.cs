/*
 * Tests FavoriteRules directly: Validate on whole projects for depth, subfolder count, total item
 * count and names, and IsValidUrl and ValidateUrl on single URLs. Each limit is probed at its
 * edge: first an accepted case, then one more item that must be refused with its exact message.
 */
using System;
using System.Linq;
using FavoForge.Core;
using Xunit;

namespace FavoForge.Tests
{
    public class FavoriteRulesTests
    {
        /// <summary>
        /// Fails the test unless Validate throws FormatException, and returns that exception's
        /// message for exact comparison.
        /// </summary>
        private static string Refusal(ProjectData project) { return Assert.Throws<FormatException>(() => FavoriteRules.Validate(project)).Message; }

        private static FavoriteItem Link(string name = "Wiki") { return FavoriteItem.Link(name, "https://wiki.example/"); }

        [Fact]
        public void FoldersStayWithinThreeLevelsAndTwelveSubfolders()
        {
            // Root holds One, One holds Two, and Two holds Three: three levels below the root,
            // which is the most allowed.
            FavoriteItem three = FavoriteItem.Folder("One", new[] { FavoriteItem.Folder("Two", new[] { FavoriteItem.Folder("Three", new[] { Link() }) }) });
            FavoriteRules.Validate(new ProjectData("Root", new[] { three }));
            // Children is mutable, so the same tree gains a fourth level in place and is validated
            // again.
            three.Children[0].Children[0].Children.Add(FavoriteItem.Folder("Four"));
            Assert.Equal("At most 3 folder levels are allowed below the managed root.", Refusal(new ProjectData("Root", new[] { three })));

            // Twelve folders plus one link: the link does not count toward the subfolder limit.
            var twelve = Enumerable.Range(0, 12).Select(index => FavoriteItem.Folder("F" + index)).Concat(new[] { Link() }).ToList();
            FavoriteRules.Validate(new ProjectData("Root", new[] { FavoriteItem.Folder("Parent", twelve) }));
            twelve.Add(FavoriteItem.Folder("F12"));
            Assert.Equal("A folder can contain at most 12 direct subfolders.", Refusal(new ProjectData("Root", new[] { FavoriteItem.Folder("Parent", twelve) })));
        }

        [Fact]
        public void AProjectHoldsAtMost5000Items()
        {
            // 4999 links plus one folder make exactly 5000 items. The folder counts toward the
            // total like a link.
            var items = Enumerable.Range(0, 4999).Select(index => Link()).ToList();
            items.Add(FavoriteItem.Folder("Folder"));
            FavoriteRules.Validate(new ProjectData("Root", items));
            // items[4999] is the folder added last, and the link nested inside it raises the total
            // to 5001, so nested items count toward the limit.
            items[4999].Children.Add(Link());
            Assert.Equal("A project can contain at most 5000 folders and links in total.", Refusal(new ProjectData("Root", items)));
        }

        [Fact]
        public void NamesNeedTextAndValidUnicode()
        {
            // Each pair is a name and the message it must produce, where null means accepted. The
            // names are blank text, an embedded null character, a lone low surrogate, and a valid
            // surrogate pair that must pass.
            foreach (var (name, refusal) in new[] { (" ", "Every folder and link needs a non-empty text name."), ("Bad\0", "A name contains invalid Unicode or a null character."), ("Bad" + (char)0xDC00, "A name contains invalid Unicode or a null character."), ("Pair " + (char)0xD83D + (char)0xDE00, null) })
            {
                // Record.Exception returns null when nothing is thrown, so ?.Message matches the
                // null in the pair. The same name is checked as a link name and then as the root
                // name.
                Assert.Equal(refusal, Record.Exception(() => FavoriteRules.Validate(new ProjectData("Root", new[] { Link(name) })))?.Message);
                Assert.Equal(refusal, Record.Exception(() => FavoriteRules.Validate(new ProjectData(name)))?.Message);
            }
            // A lone high surrogate makes a URL invalid as well.
            Assert.False(FavoriteRules.IsValidUrl("https://wiki.example/" + (char)0xD800));
        }

        /// <summary>
        /// http(s), file, and about: with a page name pass. A bare about:, javascript:, text
        /// without a scheme, a space inside the path, and empty text fail.
        /// </summary>
        [Theory]
        [InlineData("https://wiki.example/path?q=1", true)]
        [InlineData("file:///C:/share/doc.html", true)]
        [InlineData("about:blank", true)]
        [InlineData("about:", false)]
        [InlineData("javascript:alert(1)", false)]
        [InlineData("wiki.example", false)]
        [InlineData("https://wiki.example/a b", false)]
        [InlineData("", false)]
        public void UrlRules(string url, bool valid)
        {
            Assert.Equal(valid, FavoriteRules.IsValidUrl(url));
        }

        [Fact]
        public void AnOverlongUrlIsNamedAsSuch()
        {
            // The prefix plus MaxUrlLength characters exceeds the limit by the prefix length.
            string url = "https://wiki.example/" + new string('a', FavoriteRules.MaxUrlLength);
            Assert.False(FavoriteRules.IsValidUrl(url));
            // ValidateUrl gives length its own message, separate from the general message that the
            // two-letter-free text "wiki" gets on the next line.
            Assert.Equal("URLs can contain at most 8192 characters.", Assert.Throws<FormatException>(() => FavoriteRules.ValidateUrl(url)).Message);
            Assert.Equal("Enter a valid absolute URL.", Assert.Throws<FormatException>(() => FavoriteRules.ValidateUrl("wiki")).Message);
        }
    }
}
