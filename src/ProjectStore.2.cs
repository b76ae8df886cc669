using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace FavoForge.Core
{
    internal sealed class LoadedProject { public ProjectData Project { get; set; } public bool IsProject { get; set; } public string Fingerprint { get; set; } }
    internal sealed class SaveResult { public string Fingerprint { get; set; } public string Warning { get; set; } }
    internal static class ProjectStore
    {
        private const string BackupTimestampFormat = "yyyyMMdd-HHmmss-fffffff";

        /// <summary>
        /// Builds a unique, ordered backup name. If the clock reads no later than the newest
        /// backup, the time is moved one tick past it, so lexical order stays chronological.
        /// </summary>
        private static string CreateBackupPath(string directory)
        {
            DateTime now = DateTime.UtcNow;

            string newest = Directory.GetFiles(directory, "version-*.json")
                .Select(path => Path.GetFileName(path))
                .OrderByDescending(name => name, StringComparer.Ordinal)
                .FirstOrDefault();
            DateTime newestTimestamp;
            if (newest != null && newest.Length >= "version-".Length + BackupTimestampFormat.Length &&
                DateTime.TryParseExact(newest.Substring("version-".Length, BackupTimestampFormat.Length),
                    BackupTimestampFormat, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out newestTimestamp) && now <= newestTimestamp)
            {
                // The format has seven fractional digits, so one tick is the smallest step that
                // still changes the name.
                now = newestTimestamp.AddTicks(1);
            }
            string timestamp = now.ToString(BackupTimestampFormat,
                System.Globalization.CultureInfo.InvariantCulture);

            return Path.Combine(directory,
                "version-" + timestamp + "-" + Guid.NewGuid().ToString("N") + ".json");
        }
        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
        public static string Fingerprint(string path)
        {
            // An empty fingerprint means the file is missing, so a save expecting a real hash
            // fails once the file is deleted.
            if (!File.Exists(path)) return "";
            return Hash(File.ReadAllBytes(path));
        }
        public static LoadedProject Load(string path, bool policyOnly = false)
        {
            byte[] raw = File.ReadAllBytes(path);
            string text;
            // The hash is taken from the raw bytes, BOM included, so it matches Fingerprint on the
            // same file.
            using (var stream = new MemoryStream(raw)) using (var reader = new StreamReader(stream, Encoding.UTF8, true)) text = reader.ReadToEnd();
            bool isProject;
            var project = JsonCodec.Read(text, policyOnly, out isProject);
            return new LoadedProject { Project = project, IsProject = isProject, Fingerprint = Hash(raw) };
        }
        public static bool SamePath(string first, string second)
        {
            return String.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        public static void ValidateExportPath(string path, string projectPath)
        {
            if (!String.IsNullOrEmpty(projectPath) && SamePath(path, projectPath))
                throw new IOException("Export to a separate file; do not overwrite the editable project.");
            if (path.EndsWith(".favoforge.json", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Choose an export filename without the .favoforge.json project suffix.");
        }
        /// <summary>
        /// Writes to a temporary file in the same directory and then swaps it in. When an expected
        /// fingerprint is given, the save is refused if the target changed since it was loaded.
        /// </summary>
        public static SaveResult Write(string path, string text, bool keepBackup, string expectedFingerprint = null)
        {
            string finalPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(finalPath);
            if (!Directory.Exists(directory)) throw new IOException("The destination directory does not exist.");
            string temp = Path.Combine(directory, Path.GetRandomFileName());
            string backupDir = finalPath + ".backups";
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            var result = new SaveResult { Fingerprint = Hash(bytes), Warning = "" };
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                // The check runs after the temporary file is flushed, which keeps the gap before
                // the Replace short.
                if (expectedFingerprint != null && !String.Equals(Fingerprint(finalPath), expectedFingerprint, StringComparison.Ordinal))
                    throw new IOException("The project changed on disk or was deleted. Reopen it, or use Save As to save a separate copy.");
                if (File.Exists(finalPath))
                {
                    string backup = null;
                    if (keepBackup) { Directory.CreateDirectory(backupDir); backup = CreateBackupPath(backupDir); }
                    // File.Replace moves the old target to the backup path when one is given; with
                    // a null backup path, no backup is kept.
                    File.Replace(temp, finalPath, backup);
                }
                else File.Move(temp, finalPath);
                // Only the newest 20 backups are kept; a failure to prune becomes a warning and
                // does not fail the save.
                if (keepBackup && Directory.Exists(backupDir))
                {
                    try
                    {
                        // Zero-padded timestamps make lexical order chronological.
                        foreach (string old in Directory.GetFiles(backupDir, "version-*.json")
                            .OrderByDescending(value => Path.GetFileName(value), StringComparer.Ordinal).Skip(20))
                            File.Delete(old);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    { result.Warning = "Project saved, but old backups could not be removed: " + ex.Message; }
                }
                return result;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
