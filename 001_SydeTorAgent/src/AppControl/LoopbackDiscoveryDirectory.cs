/*
 * Keeps one JSON endpoint record and one token file per app in a directory, each file named from
 * the sanitized app name. A record is live only while its process runs with the same start time,
 * which catches reused process ids. Publish refuses to replace another live process's record, and
 * writes go through a temporary file that is then moved over the target. Find and the default List
 * delete stale records, while List(true) only skips them.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SydeTor.Agent.AppControl;

/// Per-app loopback discovery records and tokens. A record whose process has ended or was restarted is discarded.
public sealed class LoopbackDiscoveryDirectory{
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 public LoopbackDiscoveryDirectory(string directory) => Directory=directory;
 public string Directory{get;}
 public string PathFor(string app) => Path.Combine(Directory,Sanitize(app)+".json");
 public bool Publish(AppControlEndpoint endpoint){
  System.IO.Directory.CreateDirectory(Directory);
  var path=PathFor(endpoint.App);
  var existing=Read(path);
  // A record from the same process id, or from a dead or restarted one, may be overwritten.
  if(existing is not null&&existing.ProcessId!=endpoint.ProcessId&&IsLive(existing))return false;
  // Records the start time when the caller gave none, so a later IsLive can detect a reused
  // process id.
  endpoint=endpoint with{ProcessStartUtc=endpoint.ProcessStartUtc??StartTime(endpoint.ProcessId)};
  WritePrivate(path,JsonSerializer.Serialize(endpoint,Json));
  return true;
 }
 public string GetOrCreateToken(string app,Func<string> create){
  System.IO.Directory.CreateDirectory(Directory);
  var path=Path.Combine(Directory,Sanitize(app)+".token");
  // An existing token is reused only if it is at least 32 characters after trimming; a shorter or
  // unreadable one is replaced with a newly created token.
  try{if(File.Exists(path)){var existing=File.ReadAllText(path).Trim();if(existing.Length>=32)return existing;}}catch(IOException){}catch(UnauthorizedAccessException){}
  var created=create();WritePrivate(path,created);return created;
 }
 /// Replaced atomically through a temporary file; readable and writable by the owner only on Unix.
 private void WritePrivate(string path,string content){
  // A random name keeps concurrent writers apart, and CreateNew fails rather than reuse an
  // existing file.
  var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  var options=new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None};
  if(!OperatingSystem.IsWindows())options.UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite;
  using(var stream=new FileStream(temporary,options))using(var writer=new StreamWriter(stream))writer.Write(content);
  File.Move(temporary,path,true);
 }
 /// <summary>
 /// Deletes only a missing or unreadable record or one owned by processId, so a newer publisher's
 /// record survives.
 /// </summary>
 public void Withdraw(string app,int processId){ try{var path=PathFor(app);var existing=Read(path);if(existing is not null&&existing.ProcessId!=processId)return;File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){} }
 public AppControlEndpoint? Find(string app){
  var path=PathFor(app);var existing=Read(path);if(existing is null)return null;
  if(IsLive(existing))return existing;
  try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}
  return null;
 }
 /// <summary>
 /// Each file goes through Find, which removes stale records as a side effect.
 /// </summary>
 public IReadOnlyList<AppControlEndpoint> List()=>System.IO.Directory.Exists(Directory)?System.IO.Directory.EnumerateFiles(Directory,"*.json").Select(f=>Find(Path.GetFileNameWithoutExtension(f))!).OfType<AppControlEndpoint>().ToList():[];
 /// Read-only listing for discovery-only directories: live records are returned and stale files are left in place.
 public IReadOnlyList<AppControlEndpoint> List(bool readOnly)=>!readOnly?List():System.IO.Directory.Exists(Directory)?System.IO.Directory.EnumerateFiles(Directory,"*.json").Select(Read).OfType<AppControlEndpoint>().Where(IsLive).ToList():[];
 /// <summary>
 /// With no recorded start, any running process counts as live; otherwise a start recorded at 10.5
 /// s against 11.9 s now differs by 1.4 s and is live, while 3 s apart is not.
 /// </summary>
 public static bool IsLive(AppControlEndpoint endpoint){var now=StartTime(endpoint.ProcessId);return now is not null&&(endpoint.ProcessStartUtc is not {} then||Math.Abs((now.Value-then).TotalSeconds)<2);}
 /// <summary>
 /// A missing file, malformed JSON or an I/O error gives null.
 /// </summary>
 private static AppControlEndpoint? Read(string path){try{return File.Exists(path)?JsonSerializer.Deserialize<AppControlEndpoint>(File.ReadAllText(path),Json):null;}catch(JsonException){return null;}catch(IOException){return null;}}
 private static DateTimeOffset? StartTime(int processId)
 {
  try
  {
   using var process=Process.GetProcessById(processId);
   // An exited process counts as absent.
   return process.HasExited ? null : new DateTimeOffset(process.StartTime.ToUniversalTime(),TimeSpan.Zero);
  }
  catch(ArgumentException){return null;}catch(InvalidOperationException){return null;}catch(System.ComponentModel.Win32Exception){return null;}catch(NotSupportedException){return null;}
 }
 /// <summary>
 /// For example, "My App!" becomes "myapp"; an empty result or one longer than 40 characters
 /// throws.
 /// </summary>
 private static string Sanitize(string app){var safe=new string(app.ToLowerInvariant().Where(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'_').ToArray());if(safe.Length is 0 or>40)throw new ArgumentException("Invalid app name.",nameof(app));return safe;}
}
