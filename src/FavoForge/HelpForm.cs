/*
 * Shows a fixed help text in a read-only box with one Close button. The text is joined from
 * HelpLines, and the numbers in its Limits lines are taken from the FavoriteRules constants, so
 * the shown limits follow those constants. The 16 MiB file size is typed into the text directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FavoForge.Core;

namespace FavoForge
{
    /// <summary>
    /// A short read-only text on what the commands do and the limits the project rules enforce.
    /// </summary>
    internal sealed class HelpForm : Form
    {
        /// <summary>
        /// After joining with the platform newline, empty strings become blank lines and the lines
        /// with two leading spaces appear indented under their heading. The constants are
        /// concatenated when the class is initialized, so the array is built once per run.
        /// </summary>
        private static readonly string[] HelpLines =
        {
            "FavoForge edits the managed favorites that browsers receive by policy: a tree of folders and links under one named root.",
            "",
            "Project",
            "  New starts an empty project. Open reads a .favoforge.json project or browser favorites JSON.",
            "  Save writes the project and keeps the replaced file in <project>.backups; Save as writes it under another name.",
            "  Restore loads an earlier version from that backup folder. Save to keep it.",
            "",
            "Browser policy",
            "  Import JSON reads an Edge / Chrome favorites array or a Firefox policies.json that holds only ManagedBookmarks.",
            "  Import HTML reads a browser bookmarks HTML export. Imports open untitled: save them as a project.",
            "  Export JSON writes the Edge / Chrome policy array to a separate file.",
            "  Copy for Intune puts the compact policy JSON on the clipboard.",
            "  Firefox export gives the Firefox policies.json and the Intune OMA-URI with its value.",
            "",
            "Favorites structure",
            "  Add folder and Add link add inside the selected folder, or beside the selected link.",
            "  Move up, Move down and Move to folder rearrange items; Sort links A-Z sorts a folder's direct links.",
            "  Duplicate copies the selected item, Delete removes it with everything inside.",
            "  Edit the name and URL on the right, then click Apply changes.",
            "  Check URLs checks every link; red means failed, amber uncertain.",
            "",
            "Limits",
            "  At most " + FavoriteRules.MaxFolderDepth + " folder levels below the root.",
            "  At most " + FavoriteRules.MaxSubfolders + " direct subfolders in each folder.",
            "  At most " + FavoriteRules.MaxItems + " folders and links in a project.",
            "  URLs up to " + FavoriteRules.MaxUrlLength + " characters; files up to 16 MiB.",
            "  The newest " + FavoriteRules.BackupRetention + " backups are kept."
        };

        public HelpForm()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "FavoForge help";
            Size = new Size(720, 560);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            // A read-only text box otherwise gets the grey control colour, and White overrides it.
            TextBox text = new TextBox { Name = "HelpText", Text = string.Join(Environment.NewLine, HelpLines), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
            // With DialogResult set to OK, a click closes the modal form without needing a Click
            // handler.
            Button close = new Button { Name = "CloseButton", Text = "Close", Size = new Size(104, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.OK };
            // Flowing right to left puts the single button at the right edge of the bottom strip.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(6), FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(close);
            // The Fill box is added before the Bottom panel, so the panel claims its 46-pixel
            // strip first and the box fills what remains instead of running under the button.
            Controls.Add(text);
            Controls.Add(buttons);
            // Enter and Escape both close the form through this one button, and focus starts on it
            // rather than in the text box.
            AcceptButton = close;
            CancelButton = close;
            ActiveControl = close;
        }
    }
}
