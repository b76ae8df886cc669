/*
 * Shows a dialog that gives one project to Firefox in two forms. The first is the indented
 * policies.json text, built once in the constructor and written to a file the user picks. The
 * second is the Intune OMA-URI and its value, shown in read-only boxes whose buttons copy their
 * text to the clipboard. The save button runs SavePolicies, which asks for a path, checks it
 * against the open project's path, writes the stored text and then shows the saved path in the top
 * label. Every button comes from DialogButton, which ties a click to a plain action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FavoForge.Core;

namespace FavoForge
{
    /// <summary>
    /// Gives the project to Firefox: the policies.json file, saved to a separate file, and for
    /// Intune the OMA-URI with its value, each copied to the clipboard.
    /// </summary>
    internal sealed class FirefoxExportForm : Form
    {
        /// <summary>
        /// Computed once in the constructor, so Save writes this text rather than serializing the
        /// project again.
        /// </summary>
        private readonly string policies;
        /// <summary>
        /// Passed to ValidateExportPath so that the chosen save target is checked against the open
        /// project's own file path.
        /// </summary>
        private readonly string projectPath;
        /// <summary>
        /// Kept as a field because SavePolicies replaces its text with the path of the file just
        /// saved.
        /// </summary>
        private readonly Label fileLabel = new Label { Name = "PoliciesLabel", Text = "Firefox policies.json with ManagedBookmarks", AutoSize = true, Anchor = AnchorStyles.Left };

        public FirefoxExportForm(ProjectData project, string projectPath)
        {
            this.projectPath = projectPath;
            policies = JsonCodec.WriteFirefox(project);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Firefox export";
            Size = new Size(680, 460);
            MinimumSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            // The left column takes the remaining width for text, and the right column is a fixed
            // 130 pixels, wide enough for the 124-pixel buttons.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 2, RowCount = 6 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            // Row styles are applied in the order they are added, so these four fixed heights go
            // to rows 0 to 3 (file label, OMA-URI caption, OMA-URI box, value caption). Row 4
            // holds the value box and takes all remaining height, and row 5 holds Close.
            foreach (int height in new[] { 42, 24, 36, 24 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            TextBox omaUri = new TextBox { Name = "OmaUriBox", Text = JsonCodec.FirefoxOmaUri, ReadOnly = true, Dock = DockStyle.Fill };
            TextBox value = new TextBox { Name = "IntuneValueBox", Text = JsonCodec.WriteFirefoxIntune(project), ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            Button close = DialogButton("CloseButton", "Close", Close);
            layout.Controls.Add(fileLabel, 0, 0);
            layout.Controls.Add(DialogButton("SavePoliciesButton", "Save policies.json", SavePolicies), 1, 0);
            layout.Controls.Add(new Label { Text = "Intune OMA-URI", AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom }, 0, 1);
            layout.Controls.Add(omaUri, 0, 2);
            // Copies the box's current text, so the clipboard receives exactly what the dialog
            // shows.
            layout.Controls.Add(DialogButton("CopyOmaUriButton", "Copy OMA-URI", () => Clipboard.SetText(omaUri.Text)), 1, 2);
            layout.Controls.Add(new Label { Text = "Intune value (String)", AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom }, 0, 3);
            layout.Controls.Add(value, 0, 4);
            layout.Controls.Add(DialogButton("CopyValueButton", "Copy value", () => Clipboard.SetText(value.Text)), 1, 4);
            layout.Controls.Add(close, 1, 5);
            Controls.Add(layout);
            // Escape closes the dialog through the same button as a click on Close.
            CancelButton = close;
        }

        private static Button DialogButton(string name, string text, Action action)
        {
            Button button = new Button { Name = name, Text = text, Size = new Size(124, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // Sender and event arguments are discarded, so callers can pass parameterless methods
            // such as Close or SavePolicies.
            button.Click += (_, __) => action();
            return button;
        }

        private void SavePolicies()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save Firefox policies.json";
                dialog.Filter = "JSON files (*.json)|*.json";
                dialog.DefaultExt = "json";
                dialog.AddExtension = true;
                dialog.FileName = "policies.json";
                // Cancelling the file dialog returns before anything is written, and the label is
                // left unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Validation runs before the write, so the file is only written when the check
                    // returns normally. Any exception from the check or the write ends up in the
                    // error box, and the label keeps its old text.
                    ProjectStore.ValidateExportPath(dialog.FileName, projectPath);
                    ProjectStore.Write(dialog.FileName, policies, false, null);
                    fileLabel.Text = "Saved: " + dialog.FileName;
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, error.Message, "FavoForge", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
