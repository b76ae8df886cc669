using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FavoForge.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FavoForge.Tests
{
    /// <summary>Answers HTTP requests from a function, for UrlChecker without a network.</summary>
    internal sealed class FakeHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer;
        public FakeHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) { this.answer = answer; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) { return answer(request, cancellationToken); }
    }

    /// <summary>
    /// A MainForm on the test thread's message loop, as the program shows it, with its named
    /// controls and a way to answer the modal dialogs its commands open.
    /// </summary>
    internal sealed class Ui : IDisposable
    {
        public readonly MainForm Form;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "favoforge-" + Guid.NewGuid().ToString("N"));

        public Ui(FakeHandler handler = null)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Directory.CreateDirectory(Folder);
            // Mono's file dialog falls back to the desktop folder when its last folder is gone.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Form = new MainForm(new UrlChecker(handler ?? new FakeHandler((request, token) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK))), TimeSpan.FromSeconds(5)));
            Form.Show();
            Application.DoEvents();
        }

        public T Find<T>(string name) where T : Control { return (T)Form.Controls.Find(name, true).Single(); }
        public TreeView Tree { get { return Find<TreeView>("FavoritesTree"); } }
        public TreeNode Root { get { return Tree.Nodes[0]; } }
        public string Preview { get { return Find<TextBox>("JsonPreview").Text; } }
        public string Status { get { return Find<StatusStrip>("MainStatusStrip").Items[0].Text; } }
        public string FilePath(string name) { return Path.Combine(Folder, name); }

        /// <summary>Clicks a button and answers each dialog it opens in turn; returns their messages.</summary>
        public List<string> Click(string button, params Action<Form>[] answers) { return Dialogs.Answer(() => Find<Button>(button).PerformClick(), answers); }

        public string Usage { get { return Find<StatusStrip>("MainStatusStrip").Items["FolderUsage"].Text; } }
        public void Select(TreeNode node) { Tree.SelectedNode = node; }

        /// <summary>Adds a folder, or a link when a URL is given, inside the parent and names it.</summary>
        public TreeNode Add(TreeNode parent, string name, string url = null)
        {
            Select(parent);
            Click(url == null ? "AddFolderButton" : "AddLinkButton");
            TreeNode node = Tree.SelectedNode;
            Edit(node, name, url);
            return node;
        }

        /// <summary>Writes a project file and opens it with the Open command.</summary>
        public string Open(ProjectData project)
        {
            string path = FilePath("Team.favoforge.json");
            File.WriteAllText(path, JsonCodec.WriteProject(project));
            Click("OpenButton", Dialogs.PickFile(path));
            return path;
        }

        /// <summary>Selects a node, types its name and URL and applies them.</summary>
        public List<string> Edit(TreeNode node, string name, string url = null, params Action<Form>[] answers)
        {
            Select(node);
            Find<TextBox>("NameBox").Text = name;
            if (url != null) Find<TextBox>("UrlBox").Text = url;
            return Click("ApplyButton", answers);
        }

        /// <summary>Pumps the message loop until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition()) { Assert.True(DateTime.UtcNow < deadline, "Timed out."); Application.DoEvents(); Thread.Sleep(10); }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// While an action runs, a timer on the same message loop hands each modal dialog that opens to
    /// the next answer; a dialog with no answer left is cancelled and fails the test.
    /// </summary>
    internal static class Dialogs
    {
        public static List<string> Answer(Action action, params Action<Form>[] answers)
        {
            var pending = new Queue<Action<Form>>(answers);
            var messages = new List<string>();
            var handled = new HashSet<Form>();
            var unexpected = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (_, __) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && !handled.Contains(form));
                    if (dialog == null) return;
                    handled.Add(dialog);
                    FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    string message = text != null ? (string)text.GetValue(dialog) : dialog.Text;
                    messages.Add(message);
                    Action<Form> answer = pending.Count > 0 ? pending.Dequeue() : null;
                    // Answered after the tick returns, so that dialogs an answer opens get their own tick.
                    dialog.BeginInvoke((Action)(() =>
                    {
                        try { if (answer == null) throw new InvalidOperationException("Unexpected dialog: " + message); answer(dialog); }
                        catch (Exception error) { unexpected.Add(error.Message); dialog.DialogResult = DialogResult.Cancel; }
                    }));
                };
                timer.Start();
                action();
            }
            Assert.Empty(unexpected);
            Assert.Empty(pending);
            return messages;
        }

        /// <summary>Clicks the dialog's button with this text, as a message box's Yes, No or OK.</summary>
        public static Action<Form> Press(string text)
        {
            return dialog => All(dialog).OfType<Button>().First(button => button.Text.Replace("&", "") == text).PerformClick();
        }

        /// <summary>Types a path into a file dialog and accepts it.</summary>
        public static Action<Form> PickFile(string path)
        {
            return dialog =>
            {
                All(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown && box.GetType() == typeof(ComboBox)).Text = path;
                dialog.AcceptButton.PerformClick();
            };
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
        }
    }
}
