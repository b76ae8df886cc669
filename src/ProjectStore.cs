/*
 * Loads project and HTML bookmark files as size-capped raw bytes, decodes them by byte order mark,
 * and hashes the exact bytes read. Write saves UTF-8 text through a flushed temporary file in the
 * destination folder, then moves or replaces the target. When keepBackup is set, it takes a lock
 * file first, and a replace keeps the previous file as a timestamped backup. A fingerprint
 * returned by Load or Write can be passed back as expectedFingerprint, so a save fails if the disk
 * copy changed in between. After a backup save, all but the newest twenty backups are removed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FavoForge.Core {
 internal static class ProjectStore {
  public const int MaxInputBytes=16777216;
  /// <summary>
  /// UTF-32 is tried before UTF-16 because the UTF-32 little-endian mark FF FE 00 00 begins with
  /// the UTF-16 little-endian mark FF FE. All of these throw on invalid bytes, and the final UTF-8
  /// entry also decodes input that has no mark.
  /// </summary>
  static readonly Encoding[] InputEncodings={new UTF32Encoding(false,true,true),new UTF32Encoding(true,true,true),new UnicodeEncoding(false,true,true),new UnicodeEncoding(true,true,true),new UTF8Encoding(true,true)};
  const string BackupTimestampFormat="yyyyMMdd-HHmmss-fffffff";
  /// <summary>
  /// Names are "version-" (8 characters), a fixed-width UTC stamp, then a GUID, so ordinal name
  /// order is time order. If the clock shows a time no later than the newest backup, the stamp
  /// becomes that backup's time plus one tick, so the new name still sorts last.
  /// </summary>
  static string CreateBackupPath(string directory){var stamp=DateTime.UtcNow;var last=Directory.GetFiles(directory,"version-*.json").Select(path=>Path.GetFileName(path)).OrderByDescending(name=>name,StringComparer.Ordinal).FirstOrDefault();DateTime previous;if(last!=null&&last.Length>=8+BackupTimestampFormat.Length&&DateTime.TryParseExact(last.Substring(8,BackupTimestampFormat.Length),BackupTimestampFormat,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out previous)&&stamp<=previous)stamp=previous.AddTicks(1);return Path.Combine(directory,"version-"+stamp.ToString(BackupTimestampFormat,CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N")+".json");}
  static string Hash(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
  public static string Fingerprint(string path){using(var stream=OpenExisting(path,FileShare.Read))return Fingerprint(stream);}
  /// <summary>
  /// A missing file gives an empty result, which never equals a 64-character SHA-256 hex string.
  /// </summary>
  static string Fingerprint(FileStream stream){if(stream==null)return"";using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
  static FileStream OpenExisting(string path,FileShare share){try{return new FileStream(path,FileMode.Open,FileAccess.Read,share);}catch(FileNotFoundException){return null;}}
  /// <summary>
  /// Exactly Length bytes are read, then one more read must hit end of file; a file that grew or
  /// shrank meanwhile raises IOException. The size cap keeps the int cast in range.
  /// </summary>
  static byte[] ReadInput(string path){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var reader=new BinaryReader(stream)){var length=stream.Length;if(length>MaxInputBytes)throw new FormatException("The input file is larger than 16 MiB.");var bytes=reader.ReadBytes((int)length);if(bytes.Length!=length||stream.ReadByte()!=-1)throw new IOException("The input file changed while it was being read. Open it again.");return bytes;}}
  static string DecodeInput(byte[] bytes){try{foreach(var encoding in InputEncodings){var preamble=encoding.GetPreamble();if(bytes.Take(preamble.Length).SequenceEqual(preamble))return encoding.GetString(bytes,preamble.Length,bytes.Length-preamble.Length);}return InputEncodings[InputEncodings.Length-1].GetString(bytes);}catch(DecoderFallbackException ex){throw new FormatException("The input file contains invalid text encoding. Use UTF-8 or a UTF-16/UTF-32 file with a byte order mark.",ex);}}
  /// <summary>
  /// Hashes the raw bytes rather than the decoded text, so the value matches Fingerprint(path) for
  /// an unchanged file.
  /// </summary>
  public static LoadedProject Load(string path,bool policyOnly=false){var bytes=ReadInput(path);var text=DecodeInput(bytes);bool isProject;var data=JsonCodec.Read(text,policyOnly,out isProject);return new LoadedProject{Project=data,IsProject=isProject,Fingerprint=Hash(bytes)};}
  public static ProjectData LoadHtml(string path){return HtmlBookmarkReader.Read(DecodeInput(ReadInput(path)));}
  /// <summary>
  /// The backup must sit directly in the project's ".backups" folder; paths are compared
  /// case-insensitively after full resolution.
  /// </summary>
  public static ProjectData LoadBackup(string path,string projectPath){if(!SamePath(Path.GetDirectoryName(Path.GetFullPath(path)),projectPath+".backups"))throw new IOException("Select a backup from the current project's backup folder.");var loaded=Load(path);if(!loaded.IsProject)throw new FormatException("The selected backup is not a FavoForge project.");return loaded.Project;}
  public static bool SamePath(string first,string second){return string.Equals(Path.GetFullPath(first),Path.GetFullPath(second),StringComparison.OrdinalIgnoreCase);}
  public static void ValidateExportPath(string path,string projectPath){if(!string.IsNullOrEmpty(projectPath)&&SamePath(path,projectPath))throw new IOException("Export to a separate file; do not overwrite the editable project.");if(path.EndsWith(".favoforge.json",StringComparison.OrdinalIgnoreCase))throw new IOException("Choose an export filename without the .favoforge.json project suffix.");}
  /// <summary>
  /// CreateNew fails while another save holds the lock, and DeleteOnClose removes the lock file
  /// when it is disposed.
  /// </summary>
  static FileStream AcquireSaveLock(string path){try{return new FileStream(path+".lock",FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.DeleteOnClose);}catch(IOException ex){throw new IOException("Could not lock the project for saving. Check the destination or try again when the other save has finished.",ex);}}
  public static SaveResult Write(string path,string text,bool keepBackup,string expectedFingerprint=null){
   var full=Path.GetFullPath(path);var folder=Path.GetDirectoryName(full);if(!Directory.Exists(folder))throw new IOException("The destination directory does not exist.");
   var temp=Path.Combine(folder,Path.GetRandomFileName());var backups=full+".backups";var encoding=new UTF8Encoding(false,true);
   if(keepBackup&&encoding.GetByteCount(text)>MaxInputBytes)throw new FormatException("The project exceeds the 16 MiB project file limit.");
   var bytes=encoding.GetBytes(text);
   var result=new SaveResult{Fingerprint=Hash(bytes),Warning=""};var tempCreated=false;
    try{
     // The temporary file is complete and flushed to disk before the lock is taken. tempCreated is
     // set only after creation succeeds, so the finally block deletes only a file this call
     // created.
     using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){tempCreated=true;stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
     // Disposing a null resource is a no-op, so saves without backups take no lock.
     using(keepBackup?AcquireSaveLock(full):null){
      // FileShare.Delete lets File.Replace swap the file while this handle stays open, so the
      // fingerprint check and the replace share one open handle.
      using(var current=OpenExisting(full,FileShare.Read|FileShare.Delete)){
       if(expectedFingerprint!=null&&((current!=null&&current.Length>MaxInputBytes)||!string.Equals(Fingerprint(current),expectedFingerprint,StringComparison.Ordinal)))throw new IOException("The project changed on disk or was deleted. Reopen it, or use Save As to save a separate copy.");
       if(current==null)File.Move(temp,full);
       else{
        string backup=null;
        if(keepBackup){Directory.CreateDirectory(backups);backup=CreateBackupPath(backups);}
        // The old contents move to the backup path; a null backup discards them.
        File.Replace(temp,full,backup);
       }
      }
      // Names sort newest first, so Skip keeps the newest BackupRetention (twenty). Cleanup errors
      // only set a warning because the save has already succeeded.
      if(keepBackup&&Directory.Exists(backups))try{foreach(var old in Directory.GetFiles(backups,"version-*.json").OrderByDescending(value=>Path.GetFileName(value),StringComparer.Ordinal).Skip(FavoriteRules.BackupRetention))File.Delete(old);}catch(IOException ex){result.Warning="Project saved, but old backups could not be removed: "+ex.Message;}catch(UnauthorizedAccessException ex){result.Warning="Project saved, but old backups could not be removed: "+ex.Message;}
     }
    }
    finally{if(tempCreated&&File.Exists(temp))File.Delete(temp);}
   return result;
  }
 }
 internal enum UrlCheckState{Reachable,Unreachable,Uncertain,Skipped}
}
