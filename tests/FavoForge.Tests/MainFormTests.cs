/*
 * Drives the main window end to end through controls found by name, with one test per command:
 * new, open, save with backups, restore, both imports, export, the clipboard copies, Firefox
 * export, help, the website link, editing, adding, moving, sorting, duplicating, deleting, URL
 * checks, the status lines and closing. Modal questions and file dialogs are answered by Press and
 * PickFile actions passed along with each click. The texts of the messages that appeared are
 * compared exactly, and the tree, the preview, the title and files on disk are then checked
 * against the expected state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using FavoForge.Core;
using Xunit;
using static FavoForge.Tests.Dialogs;

namespace FavoForge.Tests
{
    /// <summary>Each job of the main window, driven through its named controls.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// A project of one folder holding one link, shared by the tests that open, save, import or
        /// export.
        /// </summary>
        private static ProjectData Team()
        {
            return new ProjectData("Team", new[] { FavoriteItem.Folder("Docs", new[] { FavoriteItem.Link("Wiki", "https://wiki.example/") }) });
        }

        [Fact]
        public void StartShowsAnEmptyProject()
        {
            string root = null, preview = null, status = null;
            Image logo = null;
            // Application.Run blocks until the window closes. A timer started before Run therefore
            // fires inside the message loop, reads the window and closes it, which lets Run
            // return.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                MainForm form = Application.OpenForms.OfType<MainForm>().Single();
                root = ((TreeView)form.Controls.Find("FavoritesTree", true)[0]).Nodes[0].Text;
                preview = form.Controls.Find("JsonPreview", true)[0].Text;
                status = ((StatusStrip)form.Controls.Find("MainStatusStrip", true)[0]).Items[0].Text;
                // The window must hold exactly one PictureBox, and that box must carry an image.
                logo = All(form).OfType<PictureBox>().Single().Image;
                form.Close();
            };
            timer.Start();
            // Invoking the assembly entry point exercises the real startup path instead of a form
            // built by the test.
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            Assert.Equal("Managed favorites", root);
            Assert.Contains("\"toplevel_name\": \"Managed favorites\"", preview);
            // A fresh project is valid and has no file, so the status reads Untitled.
            Assert.Equal("Valid configuration | Untitled", status);
            Assert.NotNull(logo);
        }

        [Fact]
        public void NewAsksToSaveFirst()
        {
            using (var ui = new Ui())
            {
                ui.Add(ui.Root, "Wiki", "https://wiki.example/");
                // Cancel on the save question keeps the added link. No then discards it without
                // saving and starts an empty, untitled project.
                Assert.Equal(new[] { "Save changes before continuing?" }, ui.Click("NewButton", Press("Cancel")));
                Assert.Single(ui.Root.Nodes);
                ui.Click("NewButton", Press("No"));
                Assert.Empty(ui.Root.Nodes);
                Assert.Equal("FavoForge 1.5.0 - Untitled", ui.Form.Text);
            }
        }

        [Fact]
        public void OpenReadsAProject()
        {
            using (var ui = new Ui())
            {
                // The opened file's root name, its nested link and the file name in the title all
                // come from Team().
                ui.Open(Team());
                Assert.Equal("Team", ui.Root.Text);
                Assert.Equal("Wiki", ui.Root.Nodes[0].Nodes[0].Text);
                Assert.Equal("FavoForge 1.5.0 - Team.favoforge.json", ui.Form.Text);
            }
        }

        [Fact]
        public void SaveKeepsBackupsAndRefusesAFileChangedOnDisk()
        {
            using (var ui = new Ui())
            {
                // Saving keeps the replaced content as a single version-*.json file in the
                // project's .backups folder, so that one backup still holds the old root name
                // "Team".
                string path = ui.Open(Team());
                ui.Edit(ui.Root, "Renamed");
                Assert.Empty(ui.Click("SaveButton"));
                Assert.Equal("Renamed", ProjectStore.Load(path).Project.RootName);
                string backup = Directory.GetFiles(path + ".backups", "version-*.json").Single();
                Assert.Equal("Team", ProjectStore.Load(backup).Project.RootName);

                // Appending one space changes the file on disk, so the next Save must refuse
                // instead of overwriting it. Save As to a new file still succeeds and retitles the
                // window.
                File.AppendAllText(path, " ");
                ui.Edit(ui.Root, "Again");
                Assert.Equal("The project changed on disk or was deleted. Reopen it, or use Save As to save a separate copy.", ui.Click("SaveButton", Press("OK")).Single());

                string copy = ui.FilePath("Copy.favoforge.json");
                ui.Click("SaveAsButton", PickFile(copy));
                Assert.Equal("Again", ProjectStore.Load(copy).Project.RootName);
                Assert.Equal("FavoForge 1.5.0 - Copy.favoforge.json", ui.Form.Text);
            }
        }

        [Fact]
        public void RestoreLoadsABackupOfThisProjectOnly()
        {
            using (var ui = new Ui())
            {
                // Restore needs a saved project path, so it refuses while the project is untitled.
                Assert.Equal("Save or open a project first.", ui.Click("RestoreButton", Press("OK")).Single());
                string path = ui.Open(Team());
                ui.Edit(ui.Root, "Renamed");
                ui.Click("SaveButton");
                string backup = Directory.GetFiles(path + ".backups").Single();
                string elsewhere = ui.FilePath(Path.GetFileName(backup));
                // A valid backup copied outside the project's backup folder is refused, and the
                // tree keeps its saved state.
                File.Copy(backup, elsewhere);
                Assert.Equal("Select a backup from the current project's backup folder.", ui.Click("RestoreButton", PickFile(elsewhere), Press("OK")).Last());
                Assert.Equal("Renamed", ui.Root.Text);

                // Restoring only loads the version: the trailing * in the title marks unsaved
                // changes, and the status asks for Save.
                ui.Click("RestoreButton", PickFile(backup));
                Assert.Equal("Team", ui.Root.Text);
                Assert.Equal("FavoForge 1.5.0 - Team.favoforge.json*", ui.Form.Text);
                Assert.Equal("Previous version loaded. Review it, then Save to commit the restore.", ui.Status);
            }
        }

        [Fact]
        public void ImportJsonTakesFirefoxPoliciesButNoProject()
        {
            using (var ui = new Ui())
            {
                string project = ui.FilePath("Team.favoforge.json");
                File.WriteAllText(project, JsonCodec.WriteProject(Team()));
                // The import uses policy-only reading, so a project file is refused with the
                // policy message. A Firefox policies.json is then accepted and opens untitled and
                // modified.
                Assert.Equal("Expected a browser favorites JSON array or Firefox ManagedBookmarks policies.json.", ui.Click("ImportJsonButton", PickFile(project), Press("OK")).Last());
                string policies = ui.FilePath("policies.json");
                File.WriteAllText(policies, JsonCodec.WriteFirefox(Team()));
                ui.Click("ImportJsonButton", PickFile(policies));
                Assert.Equal("Team", ui.Root.Text);
                Assert.Equal("FavoForge 1.5.0 - Untitled*", ui.Form.Text);
            }
        }

        [Fact]
        public void ImportHtmlReadsBookmarks()
        {
            using (var ui = new Ui())
            {
                string path = ui.FilePath("bookmarks.html");
                File.WriteAllText(path, "<DL><p><DT><H3>Docs</H3><DL><p><DT><A HREF=\"https://wiki.example/\">Wiki</A></DL><p></DL>");
                // The nested link shows that folders are kept, and the title shows an untitled,
                // modified project.
                ui.Click("ImportHtmlButton", PickFile(path));
                Assert.Equal("Wiki", ui.Root.Nodes[0].Nodes[0].Text);
                Assert.Equal("FavoForge 1.5.0 - Untitled*", ui.Form.Text);
            }
        }

        [Fact]
        public void ExportWritesThePolicyArray()
        {
            using (var ui = new Ui())
            {
                ui.Add(ui.Root, "Wiki", "https://wiki.example/");
                string path = ui.FilePath("ManagedFavorites.json");
                ui.Click("ExportButton", PickFile(path));
                // The exported file equals the preview text character for character, and the
                // status names the path.
                Assert.Equal(ui.Preview, File.ReadAllText(path));
                Assert.Equal("Exported: " + path, ui.Status);
            }
        }

        [Fact]
        public void CopyForIntunePutsCompactJsonOnTheClipboard()
        {
            using (var ui = new Ui())
            {
                ui.Add(ui.Root, "Wiki", "https://wiki.example/");
                ui.Click("CopyButton");
                // The clipboard gets the compact policy, and the button reads Copied! until the
                // next change. Typing a name resets it.
                Assert.Equal("[{\"toplevel_name\":\"Managed favorites\"},{\"name\":\"Wiki\",\"url\":\"https://wiki.example/\"}]", Clipboard.GetText());
                Assert.Equal("Copied!", ui.Find<Button>("CopyButton").Text);
                ui.Find<TextBox>("NameBox").Text = "Other";
                Assert.Equal("Copy for Intune", ui.Find<Button>("CopyButton").Text);
            }
        }

        [Fact]
        public void FirefoxExportSavesPoliciesAndCopiesTheIntuneValues()
        {
            using (var ui = new Ui())
            {
                string path = ui.FilePath("policies.json");
                string omaUri = null, copied = null;
                ui.Open(Team());
                // The first action answers the Firefox dialog itself. It reads the OMA-URI, copies
                // the value and presses Save, whose file dialog is answered by PickFile, and then
                // closes the dialog.
                ui.Click("FirefoxButton", dialog =>
                {
                    omaUri = All(dialog).Single(control => control.Name == "OmaUriBox").Text;
                    Press("Copy value")(dialog);
                    copied = Clipboard.GetText();
                    Press("Save policies.json")(dialog);
                    dialog.Close();
                }, PickFile(path));
                // Each output must equal what JsonCodec gives for the same project, so the dialog
                // passes the codec's text through unchanged.
                Assert.Equal(JsonCodec.FirefoxOmaUri, omaUri);
                Assert.Equal(JsonCodec.WriteFirefoxIntune(Team()), copied);
                Assert.Equal(JsonCodec.WriteFirefox(Team()), File.ReadAllText(path));
            }
        }

        [Fact]
        public void HelpExplainsTheLimits()
        {
            using (var ui = new Ui())
            {
                string text = null;
                // The shown text contains the limit lines built from the rule constants.
                ui.Click("HelpButton", dialog => { text = All(dialog).Single(control => control.Name == "HelpText").Text; Press("Close")(dialog); });
                Assert.Contains("At most 3 folder levels below the root.", text);
                Assert.Contains("The newest 20 backups are kept.", text);
            }
        }

        [Fact]
        public void WebsiteLinkOpensTheMakersAddress()
        {
            using (var ui = new Ui())
            {
                LinkLabel website = ui.Find<LinkLabel>("WebsiteLink");
                LinkLabel.Link link = website.Links.Cast<LinkLabel.Link>().Single();
                // Only the word shown as the link is clickable, and the link carries the site
                // address as its data.
                Assert.Equal("Teltavex", website.Text.Substring(link.Start, link.Length));
                Assert.Equal("https://teltavex.example/", link.LinkData);
                // OnLinkClicked is not public, so reflection raises the same event that a user's
                // click raises.
                MethodInfo click = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic);
                // Mono cannot hand an address to the desktop's browser; the link reports that.
                bool mono = Type.GetType("Mono.Runtime") != null;
                // On Mono an error box is expected and answered with OK. Elsewhere no dialog may
                // appear.
                var messages = Dialogs.Answer(() => click.Invoke(website, new object[] { new LinkLabelLinkClickedEventArgs(link) }), mono ? new[] { Press("OK") } : new Action<Form>[0]);
                if (mono) Assert.StartsWith("The website could not be opened: ", messages.Single());
            }
        }

        [Fact]
        public void ApplyEditsTheSelectedItemAndRefusesInvalidInput()
        {
            using (var ui = new Ui())
            {
                TreeNode link = ui.Add(ui.Root, "Wiki", "https://wiki.example/");
                Assert.Contains("\"url\": \"https://wiki.example/\"", ui.Preview);
                // Both invalid edits are refused with a message, and the tree text and the stored
                // item keep their earlier values.
                Assert.Equal("Enter a valid absolute URL before continuing.", ui.Edit(link, "Other", "wiki", Press("OK")).Single());
                Assert.Equal("Enter a name before continuing.", ui.Edit(link, " ", "https://wiki.example/", Press("OK")).Single());
                Assert.Equal("Wiki", link.Text);
                // The node's Tag is the FavoriteItem, so this checks the model as well as the
                // tree.
                Assert.Equal("https://wiki.example/", ((FavoriteItem)link.Tag).Url);
            }
        }

        [Fact]
        public void AddKeepsTheFolderLimits()
        {
            using (var ui = new Ui())
            {
                // Three nested folders reach the depth limit, so Add folder inside the third is
                // refused.
                TreeNode level3 = ui.Add(ui.Add(ui.Add(ui.Root, "One"), "Two"), "Three");
                ui.Select(level3);
                Assert.Equal("The maximum of 3 folder levels has been reached.", ui.Click("AddFolderButton", Press("OK")).Single());
                TreeNode link = ui.Add(level3, "Wiki", "https://wiki.example/");
                ui.Select(link);
                // With a link selected, Add link adds beside it in the same folder, giving that
                // folder two children.
                ui.Click("AddLinkButton");
                Assert.Equal(2, level3.Nodes.Count);
                // One already exists under the root, so eleven more make twelve root subfolders,
                // and the thirteenth is refused.
                for (int index = 1; index < 12; index++) { ui.Select(ui.Root); ui.Click("AddFolderButton"); }
                ui.Select(ui.Root);
                Assert.Equal("This folder already contains 12 direct subfolders.", ui.Click("AddFolderButton", Press("OK")).Single());
                Assert.Equal(12, ui.Root.Nodes.Count);
            }
        }

        [Fact]
        public void MoveUpAndDownReorder()
        {
            using (var ui = new Ui())
            {
                TreeNode first = ui.Add(ui.Root, "First", "https://first.example/");
                TreeNode second = ui.Add(ui.Root, "Second", "https://second.example/");
                // The link added last is selected, so Move up puts Second first. A second Move up
                // at index 0 leaves it there.
                ui.Click("MoveUpButton");
                Assert.Equal(new[] { "Second", "First" }, ui.Root.Nodes.Cast<TreeNode>().Select(node => node.Text));
                ui.Click("MoveUpButton");
                Assert.Equal(0, second.Index);
                ui.Click("MoveDownButton");
                Assert.Equal(1, second.Index);
                // After Move down, the preview lists First before Second again, so the JSON
                // follows the tree order.
                Assert.Contains("\"name\": \"First\"", ui.Preview.Substring(0, ui.Preview.IndexOf("Second")));
            }
        }

        /// <summary>
        /// Returns an answer for the folder picker. It flattens the picker tree depth first,
        /// selects the first node with the given text and presses Move here.
        /// </summary>
        private static Action<Form> PickFolder(string name)
        {
            return dialog =>
            {
                TreeView picker = All(dialog).OfType<TreeView>().Single();
                var nodes = new List<TreeNode>();
                Action<TreeNodeCollection> collect = null;
                // collect is declared as null first so the lambda can call itself for each node's
                // children.
                collect = collection => { foreach (TreeNode node in collection) { nodes.Add(node); collect(node.Nodes); } };
                collect(picker.Nodes);
                picker.SelectedNode = nodes.First(node => node.Text == name);
                Press("Move here")(dialog);
            };
        }

        [Fact]
        public void MoveToFolderUndoesAMovePastALimit()
        {
            using (var ui = new Ui())
            {
                TreeNode deep = ui.Add(ui.Add(ui.Add(ui.Root, "One"), "Two"), "Three");
                TreeNode folder = ui.Add(ui.Root, "Other");
                TreeNode link = ui.Add(ui.Root, "Wiki", "https://wiki.example/");
                // Moving the link into Other succeeds. Moving the folder Other under Three would
                // make a fourth level, so the move is refused and undone: Other returns to index 1
                // under the root, and Three stays empty.
                ui.Click("MoveFolderButton", PickFolder("Other"));
                Assert.Same(folder, link.Parent);
                ui.Select(folder);
                Assert.Equal("At most 3 folder levels are allowed below the managed root.", ui.Click("MoveFolderButton", PickFolder("Three"), Press("OK")).Last());
                Assert.Same(ui.Root, folder.Parent);
                Assert.Equal(1, folder.Index);
                Assert.Empty(deep.Nodes);
            }
        }

        [Fact]
        public void SortOrdersDirectLinksAroundFolders()
        {
            using (var ui = new Ui())
            {
                // Root starts as beta, Folder, Alpha. Only the two links are reordered, within
                // their own slots 0 and 2, while Folder stays at index 1. A second sort finds
                // nothing to change and says so.
                ui.Add(ui.Root, "beta", "https://b.example/");
                ui.Add(ui.Root, "Folder");
                ui.Add(ui.Root, "Alpha", "https://a.example/");
                ui.Select(ui.Root);
                ui.Click("SortButton");
                Assert.Equal(new[] { "Alpha", "Folder", "beta" }, ui.Root.Nodes.Cast<TreeNode>().Select(node => node.Text));
                Assert.Equal("Sorted 2 direct links in 'Managed favorites'.", ui.Status);
                ui.Click("SortButton");
                Assert.Equal("The direct links are already sorted.", ui.Status);
            }
        }

        [Fact]
        public void DuplicateCopiesAndRollsBackOverALimit()
        {
            using (var ui = new Ui())
            {
                TreeNode folder = ui.Add(ui.Root, "Docs");
                ui.Add(folder, "Wiki", "https://wiki.example/");
                ui.Select(folder);
                // The copy takes the name plus " (copy)", carries the folder's link, and becomes
                // the second root item.
                ui.Click("DuplicateButton");
                Assert.Equal("Docs (copy)", ui.Root.Nodes[1].Text);
                Assert.Equal("Wiki", ui.Root.Nodes[1].Nodes[0].Text);
                // Docs, its copy and ten more folders make twelve root subfolders. Duplicating
                // Docs again would make thirteen, so the copy is rolled back and the count stays
                // at twelve.
                for (int index = 2; index < 12; index++) { ui.Select(ui.Root); ui.Click("AddFolderButton"); }
                ui.Select(folder);
                Assert.Equal("A folder can contain at most 12 direct subfolders.", ui.Click("DuplicateButton", Press("OK")).Single());
                Assert.Equal(12, ui.Root.Nodes.Count);
            }
        }

        [Fact]
        public void DeleteRemovesTheSubtreeAfterConfirmation()
        {
            using (var ui = new Ui())
            {
                TreeNode folder = ui.Add(ui.Root, "Docs");
                ui.Add(folder, "Wiki", "https://wiki.example/");
                ui.Select(folder);
                // No keeps the folder. Yes removes it with its link, and the selection falls back
                // to the root.
                Assert.Equal("Delete 'Docs'?" + Environment.NewLine + "All its subfolders and links will also be deleted.", ui.Click("DeleteButton", Press("No")).Single());
                Assert.Single(ui.Root.Nodes);
                ui.Click("DeleteButton", Press("Yes"));
                Assert.Empty(ui.Root.Nodes);
                Assert.Same(ui.Root, ui.Tree.SelectedNode);
            }
        }

        [Fact]
        public void CheckUrlsSummarisesEachLinkAndCancels()
        {
            // The fake handler answers by host, so the summary counts map 200 to reachable, 404 to
            // failed and 503 to uncertain. slow.example waits until its token is cancelled.
            var statuses = new Dictionary<string, HttpStatusCode> { { "ok.example", HttpStatusCode.OK }, { "gone.example", HttpStatusCode.NotFound }, { "busy.example", HttpStatusCode.ServiceUnavailable } };
            var handler = new FakeHandler(async (request, token) =>
            {
                if (request.RequestUri.Host == "slow.example") await Task.Delay(-1, token);
                return new HttpResponseMessage(statuses[request.RequestUri.Host]);
            });
            using (var ui = new Ui(handler))
            {
                TreeNode edited = ui.Add(ui.Root, "Ok", "https://ok.example/");
                Label urlLabel = ui.Find<Label>("UrlLabel");
                // Adding a link checks that URL on its own, and the result appears in the URL
                // label before the full check runs.
                Ui.WaitFor(() => urlLabel.Text == "URL | Reachable");
                TreeNode gone = ui.Add(ui.Root, "Gone", "https://gone.example/");
                ui.Add(ui.Root, "Busy", "https://busy.example/");
                Label summary = ui.Find<Label>("UrlCheckSummary");
                ui.Click("CheckUrlsButton");
                Ui.WaitFor(() => summary.Text.StartsWith("Done"));
                Assert.Equal("Done: 3 / 3 | 1 reachable, 1 failed, 1 uncertain, 0 skipped", summary.Text);
                // The failed link turns Firebrick, and its tooltip holds the HTTP status and a
                // hint.
                Assert.Equal(Color.Firebrick, gone.ForeColor);
                Assert.Contains("HTTP 404 (NotFound). Page not found or removed.", gone.ToolTipText);

                // With the slow link added, the button turns into Cancel check while running.
                // Three answers arrive and the fourth hangs, so the second click cancels, and the
                // summary keeps the counts reached so far.
                ui.Add(ui.Root, "Slow", "https://slow.example/");
                ui.Click("CheckUrlsButton");
                Assert.Equal("Cancel check", ui.Find<Button>("CheckUrlsButton").Text);
                Ui.WaitFor(() => summary.Text == "3 / 4 checked");
                ui.Click("CheckUrlsButton");
                Ui.WaitFor(() => summary.Text.StartsWith("Cancelled"));
                Assert.Equal("Cancelled: 3 / 4 | 1 reachable, 1 failed, 1 uncertain, 0 skipped", summary.Text);
                Assert.Equal("Check URLs", ui.Find<Button>("CheckUrlsButton").Text);
            }
        }

        [Fact]
        public void PreviewAndStatusFollowEdits()
        {
            using (var ui = new Ui())
            {
                TreeNode folder = ui.Add(ui.Root, "Docs");
                ui.Add(folder, "Wiki", "https://wiki.example/");
                Assert.Equal("Folder level 1 / 3 | Subfolders 0 / 12 | URLs 1", ui.Usage);
                ui.Select(folder);
                // Typing in a box only marks a pending edit: the status says so, and the preview
                // keeps the old name until Apply.
                ui.Find<TextBox>("NameBox").Text = "Pending";
                Assert.Equal("Valid configuration | Untitled* | Pending edit: click Apply", ui.Status);
                Assert.DoesNotContain("Pending", ui.Preview);
                ui.Click("ApplyButton");
                Assert.Contains("\"name\": \"Pending\"", ui.Preview);
                // An invalid name puts the rule's message in the status and empties the preview,
                // so no invalid JSON is shown.
                ui.Edit(folder, "Bad \uD800");
                Assert.Equal("A name contains invalid Unicode or a null character.", ui.Status);
                Assert.Equal("", ui.Preview);
            }
        }

        [Fact]
        public void ClosingAsksAboutUnsavedWorkAndUnfinishedEdits()
        {
            using (var ui = new Ui())
            {
                TreeNode link = ui.Add(ui.Root, "Wiki", "https://wiki.example/");
                // Cancel on the save question keeps the window open. An invalid unfinished URL
                // then adds a discard question first, where No keeps the typed text. Yes and then
                // No discard the edit and close without saving, so the stored URL is unchanged.
                Assert.Equal(new[] { "Save changes before continuing?" }, Dialogs.Answer(ui.Form.Close, Press("Cancel")));
                Assert.False(ui.Form.IsDisposed);
                ui.Find<TextBox>("UrlBox").Text = "not a url";
                Assert.Equal(new[] { "The unfinished name or URL is invalid. Discard the unfinished edit?" }, Dialogs.Answer(ui.Form.Close, Press("No")));
                Assert.Equal("not a url", ui.Find<TextBox>("UrlBox").Text);
                Dialogs.Answer(ui.Form.Close, Press("Yes"), Press("No"));
                Assert.True(ui.Form.IsDisposed);
                Assert.Equal("https://wiki.example/", ((FavoriteItem)link.Tag).Url);
            }
        }
    }
}
