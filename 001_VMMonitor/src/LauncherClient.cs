/*
 * Runs the launcher executable that sits beside the app and reads the small JSON result file it
 * writes into the desktop profile. UpdateWhileRunning tags each launch with a fresh request id and
 * the current process id, passed as environment variables. It then polls every half second for one
 * of three signals: a result carrying that id, a failing exit, or the launcher's busy event.
 * LastCheckMessage turns the same file into a status line for the user.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VMMonitor {
 static class LauncherClient {
  internal static string PathToLauncher{get{return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"VMMonitorLauncher.exe");}}
  /// <summary>
  /// The launcher is used only outside fixture mode and when updates are not skipped.
  /// </summary>
  internal static bool Enabled{get{return !Edition.SkipUpdate&&!Edition.IsFixture;}}
  static ProcessStartInfo Command(string arguments){return new ProcessStartInfo(PathToLauncher,arguments){UseShellExecute=false,WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory};}
  /// <summary>
  /// Returns false when starting throws one of the listed exceptions or yields no process;
  /// disposing the handle does not stop the child.
  /// </summary>
  internal static bool TryStart(string arguments){try{using(var process=Process.Start(Command(arguments)))return process!=null;}catch(Exception exception) when(exception is System.ComponentModel.Win32Exception||exception is InvalidOperationException||exception is IOException){return false;}}
  /// <summary>
  /// A missing event means no worker is running; WaitOne(0) checks the signal without blocking.
  /// </summary>
  static bool WorkerBusy(){EventWaitHandle busy;if(!EventWaitHandle.TryOpenExisting(Edition.EventName("LauncherBusy"),out busy))return false;using(busy)return busy.WaitOne(0);}
  /// <summary>
  /// Sharing ReadWrite and Delete lets the read succeed while the launcher rewrites or replaces the
  /// file. Files over 16384 bytes and the listed errors give null.
  /// </summary>
  static System.Collections.Generic.Dictionary<string,object> ReadResult(string file){try{using(var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var reader=new StreamReader(stream)){if(stream.Length>16384)return null;return Data.Parse(reader.ReadToEnd());}}catch(Exception exception) when(exception is IOException||exception is UnauthorizedAccessException||exception is ArgumentException||exception is InvalidOperationException){return null;}}
  /// <summary>
  /// Returns an empty string for a missing file, a timestamp that is not positive or not
  /// representable, or an unknown status.
  /// </summary>
  internal static string LastCheckMessage(){var result=ReadResult(Path.Combine(Edition.DesktopProfile,"launcher-result.json"));long at;if(result==null||!long.TryParse(Data.L(result,"at",""),out at)||at<=0||at>DateTimeOffset.MaxValue.ToUnixTimeSeconds())return "";var checkedAt=DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().ToString("g");switch(Data.L(result,"status","")){case "installed":return "Помощник установил версию "+Data.L(result,"version","")+" · "+checkedAt;case "current":return "Помощник проверил обновления · "+checkedAt;case "failed":return "Последняя проверка или установка не удалась · "+checkedAt+". Проверка повторится автоматически.";default:return "";}}
  /// <summary>
  /// Exit code 0 alone is not final. The loop returns "deferred" only after the launcher has exited
  /// and either the busy event was seen and has cleared, or 8 seconds have passed. Example: the
  /// launcher exits at 2 s, busy is seen at 2.5 s and clears at 30 s with no matching result, so
  /// the method returns "deferred". Cancellation surfaces from Task.Delay as an exception.
  /// </summary>
  internal static async Task<string> UpdateWhileRunning(bool tray,CancellationToken cancellation){var request=Guid.NewGuid().ToString("N");var info=Command(tray?"--background --tray":"--background");using(var owner=Process.GetCurrentProcess())info.EnvironmentVariables["VMMON_LAUNCH_OWNER_PID"]=owner.Id.ToString(CultureInfo.InvariantCulture);info.EnvironmentVariables["VMMON_LAUNCH_REQUEST"]=request;cancellation.ThrowIfCancellationRequested();var file=Path.Combine(Edition.DesktopProfile,"launcher-result.json");using(var launcher=Process.Start(info)){if(launcher==null)throw new IOException("Не удалось запустить помощник обновлений.");bool sawWorker=false;var started=Stopwatch.StartNew();while(true){await Task.Delay(500,cancellation);var result=ReadResult(file);if(result!=null&&Data.L(result,"request","")==request)return Data.L(result,"status","");if(launcher.HasExited&&launcher.ExitCode!=0)return "failed";if(WorkerBusy())sawWorker=true;else if(launcher.HasExited&&(sawWorker||started.Elapsed>=TimeSpan.FromSeconds(8)))break;}return "deferred";}}
 }
}
