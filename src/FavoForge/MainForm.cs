/*
 * Runs the main editor window for a tree of favorite folders and links, shows the browser policy
 * JSON built from that tree, and saves, opens, imports, exports and URL-checks it. The TreeView
 * holds the live data: each node's Tag is its FavoriteItem, except the root, whose Tag is null,
 * and CurrentProject rebuilds and validates a ProjectData from the nodes on demand. Name and URL
 * edits wait in the text boxes (fieldsDirty) until ApplySelectedFields commits them; that happens
 * before every button action and before the selection moves. Committed but unsaved changes set
 * dirty, which ConfirmDiscardChanges checks before the tree is replaced or the form closes. URL
 * checks run asynchronously per node and are tracked in pendingChecks and checkResults; a revision
 * counter tells a running batch whether its final summary still fits the tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FavoForge.Core;

namespace FavoForge
{
    /// <summary>
    /// Every member runs on the UI thread, and the awaits here carry no ConfigureAwait(false), so
    /// async check continuations resume there too. The dictionaries and flags are therefore only
    /// read and written on that thread.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private static readonly Color Accent = Color.FromArgb(26, 126, 137);
        private static readonly Color HeaderColor = Color.FromArgb(27, 45, 61);
        /// <summary>
        /// Failed and uncertain nodes are drawn in these two colors, and the legend labels reuse
        /// them so the legend matches the tree.
        /// </summary>
        private static readonly Color UrlFailedColor = Color.Firebrick;
        private static readonly Color UrlUncertainColor = Color.FromArgb(160, 92, 0);
        private readonly TreeView tree = new TreeView();
        private readonly TextBox nameBox = new TextBox();
        private readonly TextBox urlBox = new TextBox();
        private readonly TextBox preview = new TextBox();
        private readonly Label itemLabel = new Label();
        private readonly Label urlLabel = new Label();
        private readonly Label contextTip = new Label();
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel folderUsage = new ToolStripStatusLabel { Name = "FolderUsage" };
        private readonly ProgressBar checkProgress = new ProgressBar { Name = "UrlCheckProgress", Width = 80, Height = 20, Visible = false };
        private readonly Label checkSummary = new Label { Name = "UrlCheckSummary", AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly FlowLayoutPanel checkLegend = new FlowLayoutPanel { Name = "UrlCheckLegend", Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
        private readonly ToolTip urlDetails = new ToolTip();
        /// <summary>
        /// Interval in milliseconds. Each tick runs ResetCopyFeedback, which stops the timer, so
        /// the "Copied!" state lasts about 2.2 seconds after the last copy.
        /// </summary>
        private readonly System.Windows.Forms.Timer copyFeedbackTimer = new System.Windows.Forms.Timer { Interval = 2200 };
        /// <summary>
        /// Holds one token source per link whose check is in flight. A newer check for the same
        /// node cancels and replaces the entry, and only the operation that still owns an entry may
        /// remove it.
        /// </summary>
        private readonly Dictionary<TreeNode, CancellationTokenSource> pendingChecks = new Dictionary<TreeNode, CancellationTokenSource>();
        /// <summary>
        /// Holds the last completed result per link node. The entry is dropped when that node's
        /// check restarts, when the node is deleted, or when the whole tree is replaced.
        /// </summary>
        private readonly Dictionary<TreeNode, UrlCheckResult> checkResults = new Dictionary<TreeNode, UrlCheckResult>();
        /// <summary>
        /// Holds links created by AddItem whose placeholder URL has never been applied. The first
        /// Apply on such a link starts a check even if the URL text was left unchanged.
        /// </summary>
        private readonly HashSet<TreeNode> newLinks = new HashSet<TreeNode>();
        private readonly UrlChecker urlChecker;
        /// <summary>
        /// Set when a committed change has not been saved yet. It is separate from fieldsDirty,
        /// which only tracks text typed but not applied.
        /// </summary>
        private bool dirty;
        private bool fieldsDirty;
        /// <summary>
        /// Set while LoadSelectedFields fills the text boxes from code, so FieldsChanged does not
        /// mistake that for user typing.
        /// </summary>
        private bool loadingFields;
        /// <summary>
        /// Set while SetProjectTree swaps the tree, so the selection handlers neither apply fields
        /// of the discarded tree nor load fields too early.
        /// </summary>
        private bool changingTree;
        /// <summary>
        /// Set in Dispose. Check continuations that finish afterwards test it and then leave the
        /// disposed controls alone.
        /// </summary>
        private bool checksDisposed;
        /// <summary>
        /// Incremented on every edit. CheckAllUrlsAsync compares it with the value it saw at the
        /// start to detect edits made while it ran.
        /// </summary>
        private int urlCheckRevision;
        /// <summary>
        /// An empty path means the project is untitled, and the window title then shows "Untitled".
        /// </summary>
        private string projectPath = "";
        /// <summary>
        /// Fingerprint returned by the last save or by loading a project file. It is passed to
        /// ProjectStore.Write as the expected value only when saving back to the same path.
        /// </summary>
        private string projectFingerprint = "";
        /// <summary>
        /// The single top-level node. It is created without a Tag, which is why code compares a
        /// node with rootNode before casting its Tag.
        /// </summary>
        private TreeNode rootNode;
        /// <summary>
        /// Non-null only while a whole-tree check runs. While it is set, the check button acts as a
        /// cancel button.
        /// </summary>
        private CancellationTokenSource batchCheck;
        private Button checkButton;
        private Button copyButton;
        private PictureBox logoBox;

        /// <summary>
        /// Creates its own UrlChecker. Either way the form takes ownership of the checker and
        /// disposes it in Dispose.
        /// </summary>
        public MainForm()
            : this(new UrlChecker())
        {
        }

        /// <summary>
        /// The layout is built before the event handlers are attached, and the initial empty
        /// project is set last, so every control exists when the first selection events fire.
        /// </summary>
        internal MainForm(UrlChecker urlChecker)
        {
            this.urlChecker = urlChecker;
            InitializeLayout();
            nameBox.TextChanged += FieldsChanged;
            urlBox.TextChanged += FieldsChanged;
            // Commits the pending edit of the old node before the selection leaves it. If the
            // input is invalid, cancelling the selection change keeps the old node selected, so
            // the typed text is not lost.
            tree.BeforeSelect += (_, args) =>
            {
                // During a programmatic tree swap the boxes hold fields of the discarded tree, so
                // they must not be written into any node.
                if (changingTree) return;
                try { ApplySelectedFields(); }
                catch (Exception error) { args.Cancel = true; ShowError(error.Message); }
            };
            // Fills the boxes from the newly selected node, except while the tree is being
            // swapped; SetProjectTree calls LoadSelectedFields itself once the swap is done.
            tree.AfterSelect += (_, __) => { if (!changingTree) LoadSelectedFields(); };
            FormClosing += HandleFormClosing;
            // Starts as an empty project whose root is named "Managed favorites", untitled and not
            // dirty.
            SetProjectTree(new ProjectData("Managed favorites", null));
        }

        private void ShowError(string message)
        {
            MessageBox.Show(this, message, "FavoForge", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Wraps every button action that goes through ActionButton. The pending edit is committed
        /// first, so the action sees the current names and URL. Any exception, including the
        /// FormatException for an invalid name or URL, is shown as a message and stops the action
        /// before it runs.
        /// </summary>
        private void RunAction(Action action)
        {
            try
            {
                ApplySelectedFields();
                action();
            }
            catch (Exception error)
            {
                ShowError(error.Message);
            }
        }

        /// <summary>
        /// Typing marks only fieldsDirty, not dirty. The JSON preview stays as it was, because
        /// CurrentProject reads node text, which changes only on Apply; UpdateView shows the
        /// asterisk and the "Pending edit" hint.
        /// </summary>
        private void FieldsChanged(object sender, EventArgs args)
        {
            if (loadingFields) return;
            ResetCopyFeedback();
            InvalidateUrlCheckSummary();
            fieldsDirty = true;
            UpdateView();
        }

        /// <summary>
        /// Builds the node subtree recursively. Each node's Tag is the very FavoriteItem passed in,
        /// so later writes through the Tag change that item.
        /// </summary>
        private static TreeNode CreateNode(FavoriteItem item)
        {
            TreeNode node = new TreeNode(item.Name) { Tag = item };
            if (item.IsFolder)
            {
                foreach (FavoriteItem child in item.Children) node.Nodes.Add(CreateNode(child));
            }
            else
            {
                // Only links get a tooltip, holding their URL; check results later append a second
                // line to it.
                node.ToolTipText = item.Url;
            }
            return node;
        }

        /// <summary>
        /// Builds new FavoriteItem objects from the nodes: names come from node text and URLs from
        /// the Tag. Folder children come from child nodes, not from Tag.Children, so moves, sorts
        /// and reorders made in the tree are reflected even though the folder items' own child
        /// lists are never updated.
        /// </summary>
        private static List<FavoriteItem> ReadNodeItems(TreeNode parent)
        {
            return parent.Nodes.Cast<TreeNode>().Select(node => ((FavoriteItem)node.Tag).IsFolder
                ? FavoriteItem.Folder(node.Text, ReadNodeItems(node))
                : FavoriteItem.Link(node.Text, ((FavoriteItem)node.Tag).Url)).ToList();
        }

        /// <summary>
        /// Throws when FavoriteRules rejects the tree. Besides producing output, structural
        /// operations call it as a check and roll back when it throws.
        /// </summary>
        private ProjectData CurrentProject()
        {
            ProjectData project = new ProjectData(rootNode.Text, ReadNodeItems(rootNode));
            FavoriteRules.Validate(project);
            return project;
        }

        /// <summary>
        /// The project is validated before anything is touched, so a rejected project throws while
        /// the current tree, path and checks stay intact. The new node tree is built off-screen and
        /// then swapped in under BeginUpdate.
        /// </summary>
        private void SetProjectTree(ProjectData project)
        {
            FavoriteRules.Validate(project);
            // The old nodes are about to be discarded, so their checks are cancelled and their
            // results and new-link marks are dropped.
            ResetUrlChecks();
            ResetCopyFeedback();
            TreeNode newRoot = new TreeNode(project.RootName);
            foreach (FavoriteItem child in project.Favorites) newRoot.Nodes.Add(CreateNode(child));
            changingTree = true;
            tree.BeginUpdate();
            try
            {
                // Any pending text edit belonged to the old tree and is dropped here.
                fieldsDirty = false;
                tree.Nodes.Clear();
                rootNode = newRoot;
                tree.Nodes.Add(newRoot);
                tree.SelectedNode = newRoot;
                newRoot.Expand();
            }
            finally
            {
                tree.EndUpdate();
                changingTree = false;
            }
            // Runs after changingTree is cleared, so the root's fields, the preview and the status
            // reflect the new tree exactly once.
            LoadSelectedFields();
        }

        /// <summary>
        /// Refreshes the title, preview, status text, tip and folder usage. When validation fails,
        /// the error message replaces the status text and the preview is cleared instead of showing
        /// stale JSON.
        /// </summary>
        private void UpdateView()
        {
            // An asterisk marks either committed unsaved changes or an edit still waiting for
            // Apply.
            string modified = dirty || fieldsDirty ? "*" : "";
            string name = projectPath.Length == 0 ? "Untitled" : Path.GetFileName(projectPath);
            Text = "FavoForge 1.5.0 - " + name + modified;
            try
            {
                preview.Text = JsonCodec.WritePolicy(CurrentProject(), false);
                status.Text = "Valid configuration | " + name + modified + (fieldsDirty ? " | Pending edit: click Apply" : "");
            }
            catch (Exception error)
            {
                status.Text = error.Message;
                preview.Clear();
            }
            UpdateContextTip();
            // Usage is reported for the folder that would receive a new item. Example: with a link
            // selected inside a folder directly under the root, parent is that folder, so the text
            // starts "Folder level 1 / " followed by the depth limit.
            TreeNode parent = AddParent();
            int subfolders = parent.Nodes.Cast<TreeNode>().Count(node => ((FavoriteItem)node.Tag).IsFolder);
            int urls = parent.Nodes.Count - subfolders;
            folderUsage.Text = "Folder level " + parent.Level + " / " + FavoriteRules.MaxFolderDepth + " | " +
                "Subfolders " + subfolders + " / " + FavoriteRules.MaxSubfolders + " | URLs " + urls;
            folderUsage.ToolTipText = "Usage for '" + parent.Text + "'. Root is level 0; only direct subfolders and URLs are counted.";
            // The warning color appears only when a limit is reached exactly. AddItem stops new
            // folders at those limits, so that is the highest value reached through the add
            // command.
            folderUsage.ForeColor = parent.Level == FavoriteRules.MaxFolderDepth || subfolders == FavoriteRules.MaxSubfolders
                ? Color.FromArgb(160, 92, 0)
                : Accent;
        }

        /// <summary>
        /// Called after every committed change. It clears the copy feedback and invalidates the URL
        /// summary, because both described the previous tree.
        /// </summary>
        private void MarkDirty()
        {
            ResetCopyFeedback();
            InvalidateUrlCheckSummary();
            dirty = true;
            UpdateView();
            UpdateSelectedUrlStatus();
        }

        /// <summary>
        /// Any pending edit is discarded. The boxes are filled while loadingFields is set, so these
        /// Text assignments do not raise a new pending edit.
        /// </summary>
        private void LoadSelectedFields()
        {
            loadingFields = true;
            try
            {
                TreeNode node = tree.SelectedNode;
                fieldsDirty = false;
                nameBox.Enabled = node != null;
                // The URL box is enabled and shown only for links; the root and folders have no
                // URL.
                urlBox.Enabled = node != null && node != rootNode && !((FavoriteItem)node.Tag).IsFolder;
                urlBox.Visible = urlBox.Enabled;
                urlLabel.Visible = urlBox.Enabled;
                nameBox.Text = node == null ? "" : node.Text;
                // The URL is read only when the box is enabled, which already excludes the root,
                // whose Tag is null.
                urlBox.Text = urlBox.Enabled ? ((FavoriteItem)node.Tag).Url : "";
                // Example: a link inside a folder that sits directly under the root is at level 2,
                // so the label reads "Link | Folder level: 2".
                itemLabel.Text = node == null ? "" : ((node == rootNode ? "Root" : ((FavoriteItem)node.Tag).IsFolder ? "Folder" : "Link") + " | Folder level: " + node.Level);
            }
            finally
            {
                loadingFields = false;
            }
            UpdateView();
            UpdateSelectedUrlStatus();
        }

        private void UpdateContextTip()
        {
            TreeNode node = tree.SelectedNode;
            // The first matching case wins, so the pending-edit tip hides every other tip until
            // the edit is applied or discarded.
            if (fieldsDirty) contextTip.Text = "Tip: click Apply changes to update this item and the JSON preview.";
            else if (node == null || (node == rootNode && rootNode.Nodes.Count == 0)) contextTip.Text = "Tip: select a folder before adding an item to place it inside that folder.";
            else if (node == rootNode) contextTip.Text = "Tip: the root name becomes the managed favorites folder name in your browser.";
            else if (((FavoriteItem)node.Tag).IsFolder) contextTip.Text = "Tip: new items go inside this folder. Sort links A-Z sorts its direct links only.";
            else contextTip.Text = "Tip: new items go beside this link. Select a folder to add items inside it.";
        }

        /// <summary>
        /// UseShellExecute hands the address to the system's default handler. A failure is shown as
        /// an error message and does not escape the link click handler.
        /// </summary>
        private void OpenWebsite(string address)
        {
            try
            {
                Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                ShowError("The website could not be opened: " + error.Message);
            }
        }

        /// <summary>
        /// Does nothing unless there is a pending edit. Both inputs are trimmed and validated
        /// before any node is changed, so a FormatException leaves the node exactly as it was.
        /// </summary>
        private void ApplySelectedFields()
        {
            if (!fieldsDirty || tree.SelectedNode == null) return;
            TreeNode node = tree.SelectedNode;
            string name = nameBox.Text.Trim();
            string url = urlBox.Text.Trim();
            if (name.Length == 0) throw new FormatException("Enter a name before continuing.");
            if (urlBox.Enabled && !FavoriteRules.IsValidUrl(url)) throw new FormatException("Enter a valid absolute URL before continuing.");
            // Computed before the new URL is written, because after the write the comparison would
            // always be equal. Links listed in newLinks count as changed even when the placeholder
            // URL is kept.
            bool changedUrl = node != rootNode && urlBox.Enabled && (((FavoriteItem)node.Tag).Url != url || newLinks.Contains(node));
            // For the root only the node text changes; it has no Tag, and its text becomes the
            // project's root name.
            node.Text = name;
            if (node != rootNode)
            {
                ((FavoriteItem)node.Tag).Name = name;
                if (urlBox.Enabled)
                {
                    ((FavoriteItem)node.Tag).Url = url;
                    node.ToolTipText = url;
                }
            }
            fieldsDirty = false;
            // MarkDirty runs before the check starts, so the URL status set by the check
            // ("Checking...") is not overwritten by MarkDirty's own status refresh.
            MarkDirty();
            if (changedUrl)
            {
                newLinks.Remove(node);
                CheckChangedLink(node);
            }
        }

        /// <summary>
        /// Only committed changes are considered here; callers going through RunAction have already
        /// applied the text boxes. Cancel returns false, No returns true and discards, and Yes
        /// returns the save result, so closing the save dialog also stops the operation.
        /// </summary>
        private bool ConfirmDiscardChanges()
        {
            if (!dirty) return true;
            DialogResult answer = MessageBox.Show(this, "Save changes before continuing?", "Unsaved changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            return answer != DialogResult.Cancel && (answer != DialogResult.Yes || SaveProject(false));
        }

        /// <summary>
        /// A pending edit is first applied as if Apply had been clicked, so it is included in the
        /// unsaved-changes prompt that follows.
        /// </summary>
        private void HandleFormClosing(object sender, FormClosingEventArgs args)
        {
            try
            {
                if (fieldsDirty)
                {
                    try
                    {
                        ApplySelectedFields();
                    }
                    catch (FormatException)
                    {
                        // Answering No keeps the form open with the invalid text still in place.
                        // Answering Yes reloads the fields from the node, which clears fieldsDirty
                        // before the dirty check.
                        if (MessageBox.Show(this, "The unfinished name or URL is invalid. Discard the unfinished edit?", "Unfinished edit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                            args.Cancel = true;
                            return;
                        }
                        LoadSelectedFields();
                    }
                }
                args.Cancel = !ConfirmDiscardChanges();
            }
            catch (Exception error)
            {
                args.Cancel = true;
                ShowError(error.Message);
            }
        }

        /// <summary>
        /// The path and fingerprint are cleared first, so the new empty project is untitled and a
        /// later save asks for a file name.
        /// </summary>
        private void NewProject()
        {
            if (!ConfirmDiscardChanges()) return;
            projectPath = "";
            projectFingerprint = "";
            dirty = false;
            SetProjectTree(new ProjectData("Managed favorites", null));
        }

        /// <summary>
        /// CurrentProject runs before the dialog, so an invalid tree throws without asking for a
        /// file. Returns false only when the file dialog is cancelled; write errors propagate to
        /// the caller.
        /// </summary>
        private bool SaveProject(bool saveAs)
        {
            ProjectData project = CurrentProject();
            string target = projectPath;
            if (saveAs || target.Length == 0)
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "Save FavoForge project";
                    dialog.Filter = "FavoForge project (*.favoforge.json)|*.favoforge.json";
                    dialog.DefaultExt = "favoforge.json";
                    dialog.AddExtension = true;
                    dialog.FileName = "Favorites.favoforge.json";
                    // When a path is known, Save As opens in the project's folder with its current
                    // file name preselected.
                    if (target.Length > 0)
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(target);
                        dialog.FileName = Path.GetFileName(target);
                    }
                    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                    target = dialog.FileName;
                }
            }
            // The stored fingerprint is passed only when writing back to the file it came from;
            // writing to any other path passes null.
            string expected = projectPath.Length > 0 && ProjectStore.SamePath(target, projectPath) ? projectFingerprint : null;
            SaveResult saved = ProjectStore.Write(target, JsonCodec.WriteProject(project), true, expected);
            // The full path and the new fingerprint are stored only after Write returns, so a
            // failed write keeps the previous state.
            projectPath = Path.GetFullPath(target);
            projectFingerprint = saved.Fingerprint;
            dirty = false;
            UpdateView();
            // A warning from the store overrides the status text UpdateView has just set.
            if (saved.Warning.Length > 0) status.Text = saved.Warning;
            return true;
        }

        /// <summary>
        /// The HTML flag takes precedence over the policy flag for both the dialog title and the
        /// file filter.
        /// </summary>
        private void OpenProject(bool importPolicy, bool importHtml)
        {
            if (!ConfirmDiscardChanges()) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = importHtml ? "Import browser bookmarks HTML" : importPolicy ? "Import browser favorites JSON" : "Open FavoForge project or browser JSON";
                dialog.Filter = importHtml ? "Browser bookmarks HTML (*.html;*.htm)|*.html;*.htm" : "JSON files (*.json)|*.json";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                LoadedProject loaded = importHtml
                    ? new LoadedProject { Project = ProjectStore.LoadHtml(dialog.FileName) }
                    : ProjectStore.Load(dialog.FileName, importPolicy);
                SetProjectTree(loaded.Project);
                // Only a real project file becomes the current path. Imported policy JSON or HTML
                // opens as untitled and dirty, so it must be saved as a project. Assigned after
                // the tree is set, so a rejected tree keeps the previous path and state.
                projectPath = loaded.IsProject ? Path.GetFullPath(dialog.FileName) : "";
                projectFingerprint = loaded.IsProject ? loaded.Fingerprint : "";
                dirty = !loaded.IsProject;
                UpdateView();
            }
        }

        /// <summary>
        /// The policy text is produced before the dialog opens, so an invalid tree throws without
        /// asking for a file. The export path is checked against the current project path before
        /// anything is written.
        /// </summary>
        private void ExportPolicy()
        {
            string text = JsonCodec.WritePolicy(CurrentProject(), false);
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export Edge / Chrome browser favorites JSON";
                dialog.Filter = "JSON files (*.json)|*.json";
                dialog.DefaultExt = "json";
                dialog.AddExtension = true;
                dialog.FileName = "ManagedFavorites.json";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                ProjectStore.ValidateExportPath(dialog.FileName, projectPath);
                ProjectStore.Write(dialog.FileName, text, false, null);
                status.Text = "Exported: " + dialog.FileName;
            }
        }

        /// <summary>
        /// The export dialog gets a validated snapshot of the tree and the current path, shares
        /// this window's icon, and is disposed when it closes.
        /// </summary>
        private void ExportFirefox()
        {
            using (FirefoxExportForm exporter = new FirefoxExportForm(CurrentProject(), projectPath))
            {
                exporter.Icon = Icon;
                exporter.ShowDialog(this);
            }
        }

        /// <summary>
        /// Backups are looked for in a folder named after the project file plus ".backups". Both
        /// checks run before the unsaved-changes prompt, so a missing folder never prompts.
        /// </summary>
        private void RestoreVersion()
        {
            if (projectPath.Length == 0) throw new IOException("Save or open a project first.");
            string versions = projectPath + ".backups";
            if (!Directory.Exists(versions)) throw new IOException("No earlier versions exist. Versions are created when an existing project is saved again.");
            if (!ConfirmDiscardChanges()) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Restore a previous version (timestamps are UTC)";
                dialog.Filter = "Backup versions (version-*.json)|version-*.json";
                dialog.InitialDirectory = versions;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The backup is loaded with the current project path as well as the chosen file.
                ProjectData restored = ProjectStore.LoadBackup(dialog.FileName, projectPath);
                SetProjectTree(restored);
                // The restored tree is marked dirty because the file on disk still holds the newer
                // content until Save. Path and fingerprint are kept, so that save targets the same
                // file.
                MarkDirty();
                status.Text = "Previous version loaded. Review it, then Save to commit the restore.";
            }
        }

        /// <summary>
        /// New items go inside the root or a selected folder, and beside a selected link. With
        /// nothing selected the root is used. The root test comes first so its null Tag is never
        /// cast.
        /// </summary>
        private TreeNode AddParent()
        {
            TreeNode selected = tree.SelectedNode ?? rootNode;
            return selected == rootNode || ((FavoriteItem)selected.Tag).IsFolder ? selected : selected.Parent;
        }

        /// <summary>
        /// Used by operations that make no sense for the root, such as delete, duplicate and move.
        /// </summary>
        private TreeNode RequireSelectedItem()
        {
            TreeNode selected = tree.SelectedNode;
            if (selected == null || selected == rootNode) throw new InvalidOperationException("Select a folder or link below the root.");
            return selected;
        }

        /// <summary>
        /// RunAction has already applied any pending edit, so selecting the new node below finds
        /// nothing to commit.
        /// </summary>
        private void AddItem(bool folder)
        {
            TreeNode parent = AddParent();
            if (folder)
            {
                // A parent at the depth limit or deeper cannot take another folder, so no folder
                // is created beyond that level. Example: with a limit of 3, a parent at level 2
                // still accepts a folder, which then sits at level 3.
                if (parent.Level >= FavoriteRules.MaxFolderDepth)
                    throw new InvalidOperationException("The maximum of 3 folder levels has been reached.");
                // Only direct subfolders of the parent count; links do not use up this limit.
                if (parent.Nodes.Cast<TreeNode>().Count(node => ((FavoriteItem)node.Tag).IsFolder) >= FavoriteRules.MaxSubfolders)
                    throw new InvalidOperationException("This folder already contains 12 direct subfolders.");
            }
            TreeNode node = CreateNode(folder ? FavoriteItem.Folder("New folder", null) : FavoriteItem.Link("New link", "https://example.com"));
            // Marked so that the first Apply checks the link even if the placeholder URL is kept.
            if (!folder) newLinks.Add(node);
            parent.Nodes.Add(node);
            parent.Expand();
            tree.SelectedNode = node;
            MarkDirty();
            // Focus moves to the name box with its text selected, so typing replaces "New folder"
            // or "New link" right away.
            nameBox.Focus();
            nameBox.SelectAll();
        }

        private void DeleteItem()
        {
            TreeNode node = RequireSelectedItem();
            // For folders the prompt warns that the whole subtree goes with it.
            string message = "Delete '" + node.Text + "'?" + (
                ((FavoriteItem)node.Tag).IsFolder
                    ? Environment.NewLine + "All its subfolders and links will also be deleted."
                    : "");
            if (MessageBox.Show(this, message, "Delete item", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Cancels checks and drops results for the node and every descendant before it leaves
            // the tree.
            RemoveUrlChecks(node);
            TreeNode parent = node.Parent;
            node.Remove();
            // The parent is never null here, because RequireSelectedItem rejects the root.
            tree.SelectedNode = parent;
            MarkDirty();
        }

        private void DuplicateItem()
        {
            TreeNode node = RequireSelectedItem();
            // Copies from items rebuilt out of the current tree, so a folder copy has its children
            // in their current order. ReadNodeItems keeps node order, so node.Index picks the
            // matching item.
            FavoriteItem copy = ReadNodeItems(node.Parent)[node.Index].Copy();
            copy.Name = copy.Name + " (copy)";
            TreeNode duplicate = CreateNode(copy);
            // The copy is placed directly after the original.
            node.Parent.Nodes.Insert(node.Index + 1, duplicate);
            // Validation runs after insertion; if the copy breaks a rule, such as the subfolder
            // limit, it is removed again and the error propagates to RunAction.
            try { CurrentProject(); }
            catch { duplicate.Remove(); throw; }
            tree.SelectedNode = duplicate;
            MarkDirty();
        }

        /// <summary>
        /// Moves the node one place within its parent; at either end nothing happens. Example:
        /// children A B C D with B moving down: next is 2, removing B gives A C D, and inserting at
        /// 2 gives A C B D.
        /// </summary>
        private void MoveInOrder(int offset)
        {
            TreeNode node = tree.SelectedNode;
            if (node == null || node == rootNode) return;
            TreeNode parent = node.Parent;
            int next = node.Index + offset;
            if (next < 0 || next >= parent.Nodes.Count) return;
            // Reordering inside the same parent never changes depth or counts, so no validation is
            // needed.
            node.Remove(); parent.Nodes.Insert(next, node);
            tree.SelectedNode = node;
            MarkDirty();
        }

        /// <summary>
        /// Only the selected root or folder is accepted, and only its direct links move.
        /// </summary>
        private void SortLinks()
        {
            TreeNode parent = tree.SelectedNode;
            if (parent == null || (parent != rootNode && !((FavoriteItem)parent.Tag).IsFolder))
                throw new InvalidOperationException("Select the folder whose direct links you want to sort.");
            TreeNode[] original = parent.Nodes.Cast<TreeNode>().ToArray();
            // Sorted by current culture, ignoring case. OrderBy is stable, so links with equal
            // names keep their relative order.
            TreeNode[] links = original.Where(node => !((FavoriteItem)node.Tag).IsFolder).OrderBy(node => node.Text, StringComparer.CurrentCultureIgnoreCase).ToArray();
            if (links.Length < 2)
            {
                status.Text = "This folder contains fewer than two direct links.";
                return;
            }
            int index = 0;
            // Folders keep their positions and the sorted links fill the remaining slots in order.
            // Example: [b-link, Folder, A-link] becomes [A-link, Folder, b-link].
            TreeNode[] arranged = original.Select(node => ((FavoriteItem)node.Tag).IsFolder ? node : links[index++]).ToArray();
            // An unchanged order leaves the tree and the dirty flag untouched.
            if (original.SequenceEqual(arranged)) { status.Text = "The direct links are already sorted."; return; }
            tree.BeginUpdate();
            try
            {
                // The same node objects are added back, so their check state in the dictionaries
                // stays valid.
                parent.Nodes.Clear();
                parent.Nodes.AddRange(arranged);
                tree.SelectedNode = parent;
            }
            finally
            {
                tree.EndUpdate();
            }
            MarkDirty();
            status.Text = "Sorted " + links.Length + " direct links in '" + parent.Text + "'.";
        }

        /// <summary>
        /// Builds the picker tree from the root and the folders only. The moving node and its whole
        /// subtree are left out, so a folder cannot be moved into itself. The root passes the
        /// filter because its Tag is null, and each picker node's Tag refers to the real node it
        /// mirrors.
        /// </summary>
        private static void AddDestination(TreeNode original, TreeNode source, TreeNodeCollection collection)
        {
            if (original == source || original.Tag != null && !((FavoriteItem)original.Tag).IsFolder) return;
            TreeNode copy = new TreeNode(original.Text) { Tag = original };
            collection.Add(copy);
            foreach (TreeNode child in original.Nodes) AddDestination(child, source, copy.Nodes);
        }

        /// <summary>
        /// The destination picker offers the root and every folder except the moving node and its
        /// subtree.
        /// </summary>
        private void MoveToFolder()
        {
            TreeNode node = RequireSelectedItem();
            using (Form dialog = new Form { Text = "Choose destination folder", Size = new Size(460, 500), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Font = Font })
            using (TreeView picker = new TreeView { Dock = DockStyle.Fill, HideSelection = false })
            using (Button move = new Button { Text = "Move here", Size = new Size(104, 32) })
            using (FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(6), FlowDirection = FlowDirection.RightToLeft })
            {
                AddDestination(rootNode, node, picker.Nodes);
                picker.ExpandAll();
                // The choice is read while the picker is open: Mono clears its selection when the
                // dialog closes.
                TreeNode target = null;
                move.Click += (_, __) => { if (picker.SelectedNode != null) { target = (TreeNode)picker.SelectedNode.Tag; dialog.DialogResult = DialogResult.OK; } };
                buttons.Controls.Add(move);
                dialog.Controls.Add(picker);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = move;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                TreeNode oldParent = node.Parent;
                int oldIndex = node.Index;
                // Choosing the current parent changes nothing and does not mark the project dirty.
                if (target == oldParent) return;
                node.Remove(); target.Nodes.Add(node);
                // The move is validated after it is made. On failure the node goes back to its old
                // index and stays selected before the error propagates.
                try { CurrentProject(); }
                catch { node.Remove(); oldParent.Nodes.Insert(oldIndex, node); tree.SelectedNode = node; throw; }
                target.Expand();
                tree.SelectedNode = node;
                // Reloads the fields explicitly, because the moved node's folder level changed and
                // the item label shows it.
                LoadSelectedFields();
                MarkDirty();
            }
        }

        private void ShowHelp()
        {
            using (HelpForm help = new HelpForm())
            {
                help.Icon = Icon;
                help.ShowDialog(this);
            }
        }

        /// <summary>
        /// "Primary" and "Danger" pick those styles and any other value gives the standard look. A
        /// null action attaches no handler, for buttons that wire their own click handling outside
        /// RunAction.
        /// </summary>
        private Button ActionButton(string name, string text, Action action, string style = "Standard")
        {
            Button button = new Button
            {
                Name = name,
                Text = text,
                Width = 104,
                Height = 32,
                Margin = new Padding(4, 5, 4, 3),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = style == "Primary" ? Accent : Color.White,
                ForeColor = style == "Primary"
                    ? Color.White
                    : style == "Danger" ? Color.FromArgb(181, 54, 61) : Color.FromArgb(32, 49, 64)
            };
            button.FlatAppearance.BorderColor = style == "Primary"
                ? Accent : style == "Danger" ? Color.FromArgb(213, 149, 153) : Color.FromArgb(176, 187, 197);
            if (action != null) button.Click += (_, __) => RunAction(action);
            return button;
        }

        /// <summary>
        /// Vertical groups stack their buttons top-down; horizontal groups lay them out left to
        /// right and scroll sideways. The margin spaces sibling groups in the matching direction,
        /// and the inner flow panel is returned through the out parameter for the buttons.
        /// </summary>
        private static GroupBox CommandGroup(string title, int width, int height, bool vertical, out FlowLayoutPanel flow)
        {
            GroupBox group = new GroupBox
            {
                Text = title,
                Width = width,
                Height = height,
                Margin = new Padding(0, 0, vertical ? 0 : 12, vertical ? 8 : 0),
                ForeColor = Color.FromArgb(61, 76, 89)
            };
            flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(5, 6, 5, 3),
                WrapContents = false,
                FlowDirection = vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight,
                AutoScroll = !vertical,
                BackColor = Color.White
            };
            group.Controls.Add(flow);
            return group;
        }

        /// <summary>
        /// The single column takes the full width; callers add one row style per row.
        /// </summary>
        private static TableLayoutPanel SingleColumn(int rows)
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = rows,
                Margin = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }
            };
        }

        /// <summary>
        /// Builds the whole window. The root table has four rows: a 96-pixel header, a 100-pixel
        /// command row, the content filling the rest, and a 25-pixel status strip, with sizes given
        /// at 96 DPI and scaled by DPI.
        /// </summary>
        private void InitializeLayout()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(1240, 840);
            MinimumSize = new Size(1060, 720);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(241, 244, 247);
            TableLayoutPanel root = SingleColumn(4);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = HeaderColor, Margin = new Padding(0) };
            // The form keeps a clone of the icon loaded from the embedded resource, so it outlives
            // the loaded icon and the stream disposed here.
            using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FavoForge.Assets.FavoForge.ico"))
            using (Icon icon = new Icon(iconStream, 64, 64)) Icon = (Icon)icon.Clone();
            logoBox = new PictureBox
            {
                Location = new Point(18, 16),
                Size = new Size(64, 64),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // An image read with Image.FromStream needs its stream for its whole lifetime. Copying
            // it into a new Bitmap lets the stream be closed right away.
            using (var imageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FavoForge.Assets.FavoForge-Logo.png"))
            using (Image logo = Image.FromStream(imageStream)) logoBox.Image = new Bitmap(logo);
            Label title = new Label { Text = "FavoForge", AutoSize = true, Location = new Point(94, 11), Font = new Font("Segoe UI Semibold", 22F), ForeColor = Color.White };
            Label subtitle = new Label { Text = "Managed browser favorites, made easy.", AutoSize = true, Location = new Point(97, 62), ForeColor = Color.FromArgb(195, 210, 221) };
            Label version = new Label { Text = "v1.5.0", AutoSize = true, Location = new Point(257, 24), ForeColor = Color.FromArgb(139, 207, 211) };
            Panel headerActions = new Panel { Dock = DockStyle.Right, Width = 250 };
            Button helpButton = new Button { Name = "HelpButton", Text = "Help", Size = new Size(104, 32), Location = new Point(132, 14), FlatStyle = FlatStyle.Flat, BackColor = HeaderColor, ForeColor = Color.White };
            helpButton.FlatAppearance.BorderColor = Color.FromArgb(105, 130, 149);
            helpButton.Click += (_, __) => ShowHelp();
            const string copyright = "Copyright ©2026 Teltavex";
            LinkLabel websiteLink = new LinkLabel
            {
                Name = "WebsiteLink",
                Text = copyright,
                Location = new Point(0, 62),
                Size = new Size(236, 18),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(154, 176, 191),
                LinkColor = Color.FromArgb(139, 207, 211),
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Color.FromArgb(139, 207, 211),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            // A LinkLabel starts with one link spanning its whole text; clearing it leaves only
            // the partial link added below.
            websiteLink.Links.Clear();
            // Only the "Teltavex" part of the label is clickable, and it opens the address in the
            // link data.
            websiteLink.Links.Add(copyright.IndexOf("Teltavex", StringComparison.Ordinal), "Teltavex".Length, "https://teltavex.example/");
            websiteLink.AccessibleDescription = "Visit the Teltavex website in your default browser.";
            // The address is carried as the link's LinkData and passed to OpenWebsite on click.
            websiteLink.LinkClicked += (_, args) => OpenWebsite((string)args.Link.LinkData);
            headerActions.Controls.AddRange(new Control[] { helpButton, websiteLink });
            header.Controls.AddRange(new Control[] { logoBox, title, subtitle, version, headerActions });

            FlowLayoutPanel actionsRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 7), WrapContents = false, AutoScroll = true, BackColor = Color.White, Margin = new Padding(0) };
            FlowLayoutPanel projectActions;
            FlowLayoutPanel exportActions;
            GroupBox projectGroup = CommandGroup("Project", 576, 78, false, out projectActions);
            GroupBox exportGroup = CommandGroup("Browser policy", 576, 78, false, out exportActions);
            projectActions.Controls.AddRange(new Control[]
            {
                ActionButton("NewButton", "New", NewProject),
                ActionButton("OpenButton", "Open", () => OpenProject(false, false)),
                ActionButton("SaveButton", "Save", () => SaveProject(false), "Primary"),
                ActionButton("SaveAsButton", "Save as", () => SaveProject(true)),
                ActionButton("RestoreButton", "Restore", RestoreVersion)
            });
            // Kept in a field so CopyForIntune and ResetCopyFeedback can change its text and
            // colors.
            copyButton = ActionButton("CopyButton", "Copy for Intune", CopyForIntune);
            copyFeedbackTimer.Tick += (_, __) => ResetCopyFeedback();
            exportActions.Controls.AddRange(new Control[]
            {
                ActionButton("ImportJsonButton", "Import JSON", () => OpenProject(true, false)),
                ActionButton("ImportHtmlButton", "Import HTML", () => OpenProject(false, true)),
                ActionButton("ExportButton", "Export JSON", ExportPolicy, "Primary"),
                copyButton,
                ActionButton("FirefoxButton", "Firefox export", ExportFirefox)
            });
            actionsRow.Controls.Add(projectGroup);
            actionsRow.Controls.Add(exportGroup);

            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 9), ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            GroupBox treeGroup = new GroupBox { Name = "FavoritesGroup", Text = "Favorites structure", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 44, 0) };
            TableLayoutPanel treeLayout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8), ColumnCount = 2, RowCount = 2 };
            treeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            treeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            treeLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            treeLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            tree.Name = "FavoritesTree";
            tree.Dock = DockStyle.Fill;
            tree.HideSelection = false;
            tree.ShowNodeToolTips = true;
            tree.FullRowSelect = true;
            tree.BorderStyle = BorderStyle.FixedSingle;
            tree.Margin = new Padding(0, 0, 10, 0);
            FlowLayoutPanel itemActions = new FlowLayoutPanel
            {
                Name = "ItemActions",
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            FlowLayoutPanel addActions;
            FlowLayoutPanel arrangeActions;
            FlowLayoutPanel selectedActions;
            GroupBox addGroup = CommandGroup("Add", 140, 116, true, out addActions);
            GroupBox arrangeGroup = CommandGroup("Arrange", 140, 192, true, out arrangeActions);
            GroupBox selectedGroup = CommandGroup("Selected item", 140, 116, true, out selectedActions);
            addActions.Controls.AddRange(new Control[] { ActionButton("AddFolderButton", "Add folder", () => AddItem(true), "Primary"), ActionButton("AddLinkButton", "Add link", () => AddItem(false), "Primary") });
            arrangeActions.Controls.AddRange(new Control[] { ActionButton("MoveUpButton", "Move up", () => MoveInOrder(-1)), ActionButton("MoveDownButton", "Move down", () => MoveInOrder(1)), ActionButton("MoveFolderButton", "Move to folder", MoveToFolder), ActionButton("SortButton", "Sort links A-Z", SortLinks) });
            selectedActions.Controls.AddRange(new Control[] { ActionButton("DuplicateButton", "Duplicate", DuplicateItem), ActionButton("DeleteButton", "Delete", DeleteItem, "Danger") });
            itemActions.Controls.AddRange(new Control[] { addGroup, arrangeGroup, selectedGroup });
            // Widens the button column by a scrollbar width when the stacked groups need more
            // height than there is. The tree group's right margin shrinks by the same amount, so
            // the combined width stays the same. Example at 96 DPI: the groups take 116+192+116
            // plus 8 margin each, so 448 pixels, and a scrollbar is needed once the client height
            // minus 16 padding is below that.
            treeLayout.SizeChanged += (_, __) =>
            {
                var actionsHeight = addGroup.Height + addGroup.Margin.Vertical + arrangeGroup.Height + arrangeGroup.Margin.Vertical + selectedGroup.Height + selectedGroup.Margin.Vertical;
                var needsVerticalScrollbar = treeLayout.ClientSize.Height - treeLayout.Padding.Vertical < actionsHeight;
                var scrollbar = SystemInformation.VerticalScrollBarWidth + 2;
                treeLayout.ColumnStyles[1].Width = addGroup.Width + (needsVerticalScrollbar ? scrollbar : 0);
                // The base margin of 26 scales with DPI. Example: at 144 DPI it becomes 26*144/96
                // = 39.
                treeGroup.Margin = new Padding(0, 0, (int)(26 * CurrentAutoScaleDimensions.Width / 96) + (needsVerticalScrollbar ? 0 : scrollbar), 0);
            };
            treeLayout.Controls.Add(tree, 0, 0);
            treeLayout.Controls.Add(itemActions, 1, 0);
            treeGroup.Controls.Add(treeLayout);
            treeLayout.SetRowSpan(itemActions, 2);

            // The first row holds the check button and the progress bar. The second row spans both
            // columns and shows either the legend or the summary.
            TableLayoutPanel checkRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0, 6, 10, 0)
            };
            checkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            checkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            checkRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            checkRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // No action is passed, so the click bypasses RunAction. CheckUrlsClicked applies
            // fields and reports errors itself, and also acts as the cancel button.
            checkButton = ActionButton("CheckUrlsButton", "Check URLs", null);
            checkButton.Click += CheckUrlsClicked;
            checkProgress.Dock = DockStyle.Fill;
            checkProgress.Margin = new Padding(4, 10, 4, 6);
            checkSummary.Dock = DockStyle.Fill;
            checkSummary.Margin = new Padding(0);
            checkLegend.Controls.AddRange(new Control[]
            {
                new Label { Text = "URL status: ", AutoSize = true, Margin = new Padding(0) },
                new Label { Name = "UrlLegendReachable", Text = "reachable", ForeColor = Color.Black, AutoSize = true, Margin = new Padding(0) },
                new Label { Text = " | ", AutoSize = true, Margin = new Padding(0) },
                new Label { Name = "UrlLegendFailed", Text = "failed", ForeColor = UrlFailedColor, AutoSize = true, Margin = new Padding(0) },
                new Label { Text = " | ", AutoSize = true, Margin = new Padding(0) },
                new Label { Name = "UrlLegendUncertain", Text = "uncertain", ForeColor = UrlUncertainColor, AutoSize = true, Margin = new Padding(0) }
            });
            // The summary label and the legend share this panel; ShowUrlCheckLegend and
            // ShowUrlCheckSummary make exactly one of them visible.
            Panel checkText = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            checkText.Controls.Add(checkSummary);
            checkText.Controls.Add(checkLegend);
            checkRow.Controls.Add(checkButton, 0, 0);
            checkRow.Controls.Add(checkProgress, 1, 0);
            checkRow.Controls.Add(checkText, 0, 1);
            checkRow.SetColumnSpan(checkText, 2);
            treeLayout.Controls.Add(checkRow, 0, 1);

            TableLayoutPanel right = SingleColumn(2);
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 270F));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            GroupBox details = new GroupBox { Name = "DetailsGroup", Text = "Edit selected item", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            TableLayoutPanel detailsLayout = SingleColumn(7);
            detailsLayout.Padding = new Padding(10, 10, 10, 6);
            // Six fixed rows for the item label, the name caption, the name box, the URL label,
            // the URL box and the apply row, then one filling row for the tip, in the same order
            // as the controls added below.
            foreach (int height in new[] { 26, 21, 34, 21, 34, 40 }) detailsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            detailsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            itemLabel.AutoSize = true;
            itemLabel.Dock = DockStyle.Top;
            itemLabel.Margin = new Padding(3, 0, 3, 12);
            itemLabel.Font = new Font("Segoe UI Semibold", 9F);
            itemLabel.ForeColor = Accent;
            nameBox.Name = "NameBox";
            nameBox.Dock = DockStyle.Top;
            nameBox.Margin = new Padding(3, 3, 3, 8);
            urlLabel.Name = "UrlLabel";
            urlLabel.Text = "URL (links only)";
            urlLabel.AutoSize = true;
            urlLabel.Dock = DockStyle.Top;
            urlBox.Name = "UrlBox";
            urlBox.Dock = DockStyle.Top;
            urlBox.Margin = new Padding(3, 3, 3, 8);
            FlowLayoutPanel applyActions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
            applyActions.Controls.Add(ActionButton("ApplyButton", "Apply changes", ApplySelectedFields, "Primary"));
            contextTip.Name = "ContextTip";
            contextTip.AutoSize = true;
            contextTip.Dock = DockStyle.Top;
            contextTip.Margin = new Padding(3, 12, 3, 3);
            contextTip.ForeColor = Color.FromArgb(100, 112, 122);
            // Limits the tip's width so the auto-sized label wraps inside the panel instead of
            // growing sideways. Math.Max keeps the limit at 1 or more, because a width of 0 in
            // MaximumSize means no limit.
            detailsLayout.SizeChanged += (_, __) => contextTip.MaximumSize = new Size(Math.Max(1, detailsLayout.ClientSize.Width - detailsLayout.Padding.Horizontal - contextTip.Margin.Horizontal), 0);
            Control[] controls = { itemLabel, new Label { Text = "Name", AutoSize = true, Dock = DockStyle.Top }, nameBox, urlLabel, urlBox, applyActions, contextTip };
            for (int i = 0; i < controls.Length; i++) detailsLayout.Controls.Add(controls[i], 0, i);
            details.Controls.Add(detailsLayout);
            GroupBox previewGroup = new GroupBox { Text = "JSON preview (read-only)", Dock = DockStyle.Fill, Margin = new Padding(0) };
            Panel previewPadding = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            preview.Name = "JsonPreview";
            preview.Dock = DockStyle.Fill;
            preview.Multiline = true;
            preview.ReadOnly = true;
            preview.ScrollBars = ScrollBars.Both;
            preview.WordWrap = false;
            preview.Font = new Font("Consolas", 8.5F);
            preview.BackColor = Color.FromArgb(248, 249, 250);
            previewPadding.Controls.Add(preview);
            previewGroup.Controls.Add(previewPadding);
            right.Controls.Add(details, 0, 0);
            right.Controls.Add(previewGroup, 0, 1);

            content.Controls.Add(treeGroup, 0, 0);
            content.Controls.Add(right, 1, 0);
            StatusStrip statusStrip = new StatusStrip { Name = "MainStatusStrip", Dock = DockStyle.Fill, SizingGrip = false, BackColor = Color.FromArgb(230, 235, 239), Margin = new Padding(0) };
            // Spring lets the status text take the free space and keeps the folder usage label at
            // the right edge.
            status.Spring = true;
            status.TextAlign = ContentAlignment.MiddleLeft;
            statusStrip.Items.Add(status);
            folderUsage.BorderSides = ToolStripStatusLabelBorderSides.Left;
            folderUsage.Padding = new Padding(10, 0, 10, 0);
            statusStrip.Items.Add(folderUsage);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(actionsRow, 0, 1);
            root.Controls.Add(content, 0, 2);
            root.Controls.Add(statusStrip, 0, 3);
            Controls.Add(root);
            ResumeLayout(true);
        }

        /// <summary>
        /// checksDisposed is set before checks are cancelled, so continuations that finish later
        /// skip their UI updates. The checker is disposed only after its checks have been
        /// cancelled.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                checksDisposed = true;
                ResetUrlChecks();
                urlChecker.Dispose();
                urlDetails.Dispose();
                copyFeedbackTimer.Dispose();
                // The logo bitmap and the icon were created by this form, so it disposes them
                // here.
                if (logoBox != null && logoBox.Image != null) { logoBox.Image.Dispose(); logoBox.Image = null; }
                if (Icon != null) { Icon.Dispose(); Icon = null; }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Puts the policy JSON on the clipboard; this call passes true as the second argument
        /// where the preview passes false. Stopping and restarting the timer makes repeated copies
        /// restart the feedback period.
        /// </summary>
        private void CopyForIntune()
        {
            Clipboard.SetText(JsonCodec.WritePolicy(CurrentProject(), true));
            copyFeedbackTimer.Stop();
            copyButton.Text = "Copied!";
            copyButton.BackColor = Accent;
            copyButton.ForeColor = Color.White;
            status.Text = "JSON copied for Edge Configure favorites or Chrome Managed bookmarks. Use Firefox export for Firefox.";
            copyFeedbackTimer.Start();
        }

        /// <summary>
        /// Restores the standard ActionButton colors. It runs on every edit, so "Copied!" never
        /// stays up after the tree changes.
        /// </summary>
        private void ResetCopyFeedback()
        {
            copyFeedbackTimer.Stop();
            copyButton.Text = "Copy for Intune";
            copyButton.BackColor = Color.White;
            copyButton.ForeColor = Color.FromArgb(32, 49, 64);
        }

        private void ShowUrlCheckLegend()
        {
            checkSummary.Text = "";
            checkSummary.Visible = false;
            checkLegend.Visible = true;
            // The tooltip is cleared while the legend is showing.
            urlDetails.SetToolTip(checkSummary, null);
        }

        private void ShowUrlCheckSummary(string message)
        {
            checkSummary.Text = message;
            checkLegend.Visible = false;
            checkSummary.Visible = true;
            // The summary label cuts long text with an ellipsis, so the tooltip carries the full
            // message.
            urlDetails.SetToolTip(checkSummary, message);
        }

        /// <summary>
        /// While a batch runs, its progress text is left in place. The changed revision lets the
        /// batch replace its final summary with the legend.
        /// </summary>
        private void InvalidateUrlCheckSummary()
        {
            urlCheckRevision++;
            if (batchCheck == null) ShowUrlCheckLegend();
        }

        /// <summary>
        /// Yields link nodes depth-first in tree order, never folders and never the starting node.
        /// The sequence is lazy, so callers that change the tree take a snapshot with ToArray.
        /// </summary>
        private static IEnumerable<TreeNode> LinkNodes(TreeNode parent)
        {
            foreach (TreeNode node in parent.Nodes)
            {
                if (((FavoriteItem)node.Tag).IsFolder) foreach (TreeNode child in LinkNodes(node)) yield return child;
                else yield return node;
            }
        }

        /// <summary>
        /// Cancels the batch and every single check. The dictionary is cleared right after, so each
        /// cancelled check finds no entry of its own when it ends and leaves its node alone.
        /// </summary>
        private void ResetUrlChecks()
        {
            if (batchCheck != null) batchCheck.Cancel();
            foreach (CancellationTokenSource source in pendingChecks.Values.ToArray()) source.Cancel();
            pendingChecks.Clear();
            checkResults.Clear();
            newLinks.Clear();
            checkProgress.Visible = false;
            ShowUrlCheckLegend();
        }

        /// <summary>
        /// Recurses first so that deleting a folder cancels and forgets the checks of all links
        /// inside it.
        /// </summary>
        private void RemoveUrlChecks(TreeNode node)
        {
            foreach (TreeNode child in node.Nodes) RemoveUrlChecks(child);
            CancellationTokenSource source;
            if (pendingChecks.TryGetValue(node, out source))
            {
                source.Cancel();
                pendingChecks.Remove(node);
            }
            checkResults.Remove(node);
            newLinks.Remove(node);
        }

        /// <summary>
        /// Fire-and-forget entry point for a single changed link. It uses no outer token, so only a
        /// newer check for the node or a reset cancels it.
        /// </summary>
        private async void CheckChangedLink(TreeNode node)
        {
            await CheckNodeAsync(node, CancellationToken.None);
        }

        /// <summary>
        /// Checks one link and records its result on the node. The linked token source lets both
        /// the batch token and a newer check for the same node stop it. The URL and root are
        /// captured at the start, so a result arriving after the tree changed can be recognised as
        /// outdated.
        /// </summary>
        private async Task CheckNodeAsync(TreeNode node, CancellationToken cancellationToken)
        {
            CancellationTokenSource existing;
            // A running check for this node is cancelled; when it ends, it sees that the entry no
            // longer belongs to it and leaves the entry alone.
            if (pendingChecks.TryGetValue(node, out existing)) existing.Cancel();
            CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            pendingChecks[node] = operation;
            checkResults.Remove(node);
            string address = ((FavoriteItem)node.Tag).Url;
            TreeNode originalRoot = rootNode;
            node.ForeColor = Color.Black;
            node.ToolTipText = address + Environment.NewLine + "Checking...";
            UpdateSelectedUrlStatus();
            try
            {
                UrlCheckResult result;
                try
                {
                    result = await urlChecker.CheckAsync(address, operation.Token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation returns silently, but the finally block below still runs.
                    return;
                }
                catch (Exception)
                {
                    // Any other failure becomes an uncertain result instead of propagating into
                    // async void callers.
                    result = new UrlCheckResult(UrlCheckState.Uncertain, "The check could not be completed. Try again.");
                }
                // The result is applied only if nothing has changed: the form is not disposed,
                // this check was not cancelled, the tree is the same, the node is still in it (a
                // removed node has no TreeView), and its URL matches the checked one.
                if (!checksDisposed && !operation.IsCancellationRequested && rootNode == originalRoot && node.TreeView == tree && ((FavoriteItem)node.Tag).Url == address)
                {
                    checkResults[node] = result;
                    node.ForeColor = result.State == UrlCheckState.Unreachable ? UrlFailedColor
                        : result.State == UrlCheckState.Uncertain ? UrlUncertainColor : Color.Black;
                    node.ToolTipText = address + Environment.NewLine + result.Message;
                }
            }
            finally
            {
                CancellationTokenSource current;
                // Only the operation that still owns the entry removes it. If no result was
                // stored, for example after a cancelled batch, the node goes back to "Not
                // checked".
                if (pendingChecks.TryGetValue(node, out current) && current == operation)
                {
                    pendingChecks.Remove(node);
                    if (!checksDisposed && !checkResults.ContainsKey(node))
                    {
                        node.ForeColor = Color.Black;
                        node.ToolTipText = address + Environment.NewLine + "Not checked.";
                    }
                }
                // The source is disposed on every path, including cancellation.
                operation.Dispose();
                if (!checksDisposed) UpdateSelectedUrlStatus();
            }
        }

        /// <summary>
        /// Only links get a URL status. A check in flight wins over a stored result, and the stored
        /// state is shown by its enum name, for example "URL | Unreachable".
        /// </summary>
        private void UpdateSelectedUrlStatus()
        {
            TreeNode selected = tree.SelectedNode;
            if (selected == null || selected == rootNode || ((FavoriteItem)selected.Tag).IsFolder) return;
            UrlCheckResult result;
            string state = pendingChecks.ContainsKey(selected) ? "Checking..."
                : checkResults.TryGetValue(selected, out result) ? result.State.ToString() : "Not checked";
            urlLabel.Text = "URL | " + state;
            // The URL box and label get the node's tooltip, which holds the URL and its latest
            // message.
            urlDetails.SetToolTip(urlBox, selected.ToolTipText);
            urlDetails.SetToolTip(urlLabel, selected.ToolTipText);
        }

        /// <summary>
        /// While a batch runs, a click only requests cancellation; the running batch then finishes
        /// and resets the button. Errors are shown here because nothing awaits this async void
        /// handler, and not after disposal.
        /// </summary>
        private async void CheckUrlsClicked(object sender, EventArgs args)
        {
            if (batchCheck != null)
            {
                batchCheck.Cancel();
                return;
            }
            try
            {
                ApplySelectedFields();
                // The pending edit is applied first, so the batch checks the URL the user has
                // typed.
                await CheckAllUrlsAsync();
            }
            catch (Exception error)
            {
                if (!checksDisposed) ShowError(error.Message);
            }
        }

        private async Task CheckAllUrlsAsync()
        {
            // Snapshot of the links at the start. Links added later are not checked in this batch.
            TreeNode[] links = LinkNodes(rootNode).ToArray();
            if (links.Length == 0)
            {
                ShowUrlCheckSummary("No URLs to check.");
                return;
            }
            CancellationTokenSource operation = new CancellationTokenSource();
            batchCheck = operation;
            TreeNode originalRoot = rootNode;
            int originalRevision = urlCheckRevision;
            int completed = 0;
            checkButton.Text = "Cancel check";
            checkProgress.Minimum = 0;
            checkProgress.Maximum = links.Length;
            checkProgress.Value = 0;
            checkProgress.Visible = true;
            ShowUrlCheckSummary("0 / " + links.Length + " checked");
            try
            {
                // Every link check starts at once and all are awaited together. The counter is
                // increased only in continuations on the UI thread, so no locking is needed.
                // Example: with 5 links, after 3 finish the summary reads "3 / 5 checked".
                await Task.WhenAll(links.Select(async node =>
                {
                    await CheckNodeAsync(node, operation.Token);
                    // Progress stops counting once the batch is cancelled or the tree is replaced,
                    // so after a cancel, completed stays at the number finished before it.
                    if (!checksDisposed && !operation.IsCancellationRequested && rootNode == originalRoot)
                    {
                        checkProgress.Value = ++completed;
                        ShowUrlCheckSummary(completed + " / " + links.Length + " checked");
                    }
                }));
                if (!checksDisposed && rootNode == originalRoot)
                {
                    // Only links still in the tree with a stored result are counted; deleted links
                    // and links without a result are left out of the totals.
                    UrlCheckResult[] results = links.Where(node => node.TreeView == tree && checkResults.ContainsKey(node)).Select(node => checkResults[node]).ToArray();
                    // An edit made during the batch means the totals no longer describe the tree,
                    // so the legend is shown instead.
                    if (urlCheckRevision != originalRevision)
                    {
                        ShowUrlCheckLegend();
                        return;
                    }
                    // Example: cancelled after 2 of 5 with one failure gives "Cancelled: 2 / 5 | 1
                    // reachable, 1 failed, 0 uncertain, 0 skipped".
                    ShowUrlCheckSummary((operation.IsCancellationRequested ? "Cancelled: " : "Done: ")
                        + completed + " / " + links.Length + " | "
                        + results.Count(result => result.State == UrlCheckState.Reachable) + " reachable, "
                        + results.Count(result => result.State == UrlCheckState.Unreachable) + " failed, "
                        + results.Count(result => result.State == UrlCheckState.Uncertain) + " uncertain, "
                        + results.Count(result => result.State == UrlCheckState.Skipped) + " skipped");
                }
            }
            finally
            {
                // Clearing batchCheck lets the next click start a new batch. Button and progress
                // updates are skipped once the form is disposed.
                batchCheck = null;
                operation.Dispose();
                if (!checksDisposed)
                {
                    checkButton.Text = "Check URLs";
                    checkProgress.Visible = false;
                }
            }
        }
    }
}
