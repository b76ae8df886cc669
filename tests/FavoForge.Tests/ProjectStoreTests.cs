using System;
using System.IO;
using System.Linq;
using System.Text;
using FavoForge.Core;
using Xunit;

namespace FavoForge.Tests
{
    public class ProjectStoreTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "favoforge-" + Guid.NewGuid().ToString("N"));
        private readonly string project;

        public ProjectStoreTests()
        {
            Directory.CreateDirectory(folder);
            project = Path.Combine(folder, "Team.favoforge.json");
        }

        public void Dispose() { Directory.Delete(folder, true); }

        private static string Text(string rootName) { return JsonCodec.WriteProject(new ProjectData(rootName)); }

        [Fact]
        public void SavesKeepTheTwentyNewestBackups()
        {
            SaveResult saved = ProjectStore.Write(project, Text("Save 0"), true);
            Assert.False(Directory.Exists(project + ".backups"));
            for (int index = 1; index <= 21; index++) saved = ProjectStore.Write(project, Text("Save " + index), true, saved.Fingerprint);
            string[] backups = Directory.GetFiles(project + ".backups").OrderBy(path => path, StringComparer.Ordinal).ToArray();
            Assert.Equal(20, backups.Length);
            Assert.All(backups, path => Assert.StartsWith("version-", Path.GetFileName(path)));
            Assert.Equal(new[] { "Save 1", "Save 20" }, new[] { backups.First(), backups.Last() }.Select(path => ProjectStore.Load(path).Project.RootName));
            Assert.Equal("Save 21", ProjectStore.Load(project).Project.RootName);
            Assert.Equal(saved.Fingerprint, ProjectStore.Load(project).Fingerprint);
            Assert.Equal("", saved.Warning);
        }

        [Fact]
        public void RefusesASaveOverAFileThatChangedOrWentAway()
        {
            string loaded = ProjectStore.Write(project, Text("Team"), true).Fingerprint;
            File.WriteAllText(project, Text("Other"));
            const string changed = "The project changed on disk or was deleted. Reopen it, or use Save As to save a separate copy.";
            Assert.Equal(changed, Assert.Throws<IOException>(() => ProjectStore.Write(project, Text("Mine"), true, loaded)).Message);
            File.Delete(project);
            Assert.Equal(changed, Assert.Throws<IOException>(() => ProjectStore.Write(project, Text("Mine"), true, loaded)).Message);
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void RefusesASaveWhileAnotherHoldsTheLockOrWithoutAFolder()
        {
            using (File.Create(project + ".lock"))
                Assert.StartsWith("Could not lock the project for saving.", Assert.Throws<IOException>(() => ProjectStore.Write(project, Text("Team"), true)).Message);
            Assert.Equal("The destination directory does not exist.", Assert.Throws<IOException>(() => ProjectStore.Write(Path.Combine(folder, "missing", "a.json"), "[]", false)).Message);
        }

        [Fact]
        public void ExportsGoToASeparateFile()
        {
            ProjectStore.ValidateExportPath(Path.Combine(folder, "ManagedFavorites.json"), project);
            ProjectStore.ValidateExportPath(Path.Combine(folder, "ManagedFavorites.json"), "");
            Assert.Equal("Export to a separate file; do not overwrite the editable project.", Assert.Throws<IOException>(() => ProjectStore.ValidateExportPath(Path.Combine(folder, "..", Path.GetFileName(folder), "Team.favoforge.json"), project)).Message);
            Assert.Equal("Choose an export filename without the .favoforge.json project suffix.", Assert.Throws<IOException>(() => ProjectStore.ValidateExportPath(Path.Combine(folder, "Other.FAVOFORGE.json"), project)).Message);
        }

        [Fact]
        public void BackupsLoadOnlyFromTheProjectsOwnFolder()
        {
            string backups = Directory.CreateDirectory(project + ".backups").FullName;
            string backup = Path.Combine(backups, "version-1.json");
            File.WriteAllText(backup, Text("Earlier"));
            Assert.Equal("Earlier", ProjectStore.LoadBackup(backup, project).RootName);
            string elsewhere = Path.Combine(folder, "version-1.json");
            File.Copy(backup, elsewhere);
            Assert.Equal("Select a backup from the current project's backup folder.", Assert.Throws<IOException>(() => ProjectStore.LoadBackup(elsewhere, project)).Message);
            File.WriteAllText(backup, "[{\"toplevel_name\":\"Policy\"}]");
            Assert.Equal("The selected backup is not a FavoForge project.", Assert.Throws<FormatException>(() => ProjectStore.LoadBackup(backup, project)).Message);
        }

        [Fact]
        public void DecodesByByteOrderMarkAndCapsTheSize()
        {
            string text = Text("Équipe \uD83D\uDE00");
            foreach (Encoding encoding in new Encoding[] { new UTF8Encoding(false), new UTF8Encoding(true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true), new UTF32Encoding(false, true), new UTF32Encoding(true, true) })
            {
                File.WriteAllBytes(project, encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray());
                Assert.Equal("Équipe \uD83D\uDE00", ProjectStore.Load(project).Project.RootName);
            }
            File.WriteAllBytes(project, Encoding.UTF8.GetBytes(text).Concat(new byte[] { 0xC3 }).ToArray());
            Assert.StartsWith("The input file contains invalid text encoding.", Assert.Throws<FormatException>(() => ProjectStore.Load(project)).Message);
            using (FileStream stream = File.Create(project)) stream.SetLength(ProjectStore.MaxInputBytes + 1);
            Assert.Equal("The input file is larger than 16 MiB.", Assert.Throws<FormatException>(() => ProjectStore.Load(project)).Message);
            Assert.Equal("The input file is larger than 16 MiB.", Assert.Throws<FormatException>(() => ProjectStore.LoadHtml(project)).Message);
        }
    }
}
