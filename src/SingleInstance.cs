using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Threading;

namespace Garlavex {
internal sealed class SingleInstance : IDisposable {
 private static readonly Version FirstSupported = new Version(0,4,10,0);
 internal SingleInstance() { using (var identity=WindowsIdentity.GetCurrent()) scope="Local\\Quaritia.UzaktanDestek."+identity.User.Value; mutex=new Mutex(false,scope); }
 internal string Start(Version version) {
  // First it waits 500 ms. Then it signals older copies and waits up to 4.5 s more.
  if(!Acquire(500)) { RequestOlderInstanceExit(version); if(!Acquire(4500)) return "MiroRel zaten açık. Aktif bağlantıyı korumak için yeni pencere başlatılmadı. Sürüm değiştirmek için tepsiden Çıkış’ı seçin.";}
  // Versions below FirstSupported have no exit event, so this polls every 150 ms for up to 2.5 s.
  var waited=Stopwatch.StartNew(); while(HasLegacyInstance()) { if(waited.ElapsedMilliseconds>=2500) return "Önceki MiroRel sürümü açık. Sistem tepsisinden Çıkış’ı seçip yeni sürümü tekrar açın."; Thread.Sleep(150); }
  exitSignal=new EventWaitHandle(false,EventResetMode.AutoReset,SignalName(version));
  return null;
 }
 internal bool HasExitRequest() { return exitSignal!=null && exitSignal.WaitOne(0); }
 private readonly string scope; private readonly Mutex mutex; private EventWaitHandle exitSignal; private bool ownsMutex;
 /// <summary>
 /// An abandoned mutex still passes ownership to this thread.
 /// </summary>
 private bool Acquire(int timeout) { try { ownsMutex=mutex.WaitOne(timeout);} catch(AbandonedMutexException) { ownsMutex=true; } return ownsMutex; }
 private string SignalName(Version version) { return scope+".Exit."+version.ToString(4); }
 private void RequestOlderInstanceExit(Version version) {
  FindInstance(delegate(Version other) {
   // Only versions from FirstSupported up to, but not including, this one are asked to exit.
   if(other<FirstSupported || other>=version) return false;
   try { using(var exit=EventWaitHandle.OpenExisting(SignalName(other))) exit.Set(); return true; } catch(WaitHandleCannotBeOpenedException) { return false; }
  });
 }
 private static bool HasLegacyInstance() { return FindInstance(delegate(Version version) { return version<FirstSupported; }); }
 private static bool FindInstance(Func<Version,bool> match) {
  int current, session;
  using (var currentProcess=Process.GetCurrentProcess()) { current=currentProcess.Id; session=currentProcess.SessionId; }
  bool found=false;
  foreach(var candidate in Process.GetProcesses()) using(candidate) {
   try {
    // Once a match is found, the loop keeps going so that every Process gets disposed.
    if(found || candidate.Id==current) continue;
    var name=candidate.ProcessName; if(!name.StartsWith("MiroRel",StringComparison.OrdinalIgnoreCase) && !name.StartsWith("PelralioDestek",StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Quaritia Uzaktan Destek",StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Garlavex Uzaktan Destek",StringComparison.OrdinalIgnoreCase)) continue;
    if(candidate.SessionId!=session) continue;
    // MainModule can throw for processes it cannot read. The exceptions below skip that candidate.
    var info=candidate.MainModule.FileVersionInfo;
    if(info.ProductName!="MiroRel" && info.ProductName!="PelralioDestek" && info.ProductName!="Quaritia Uzaktan Destek" && info.ProductName!="Garlavex Uzaktan Destek") continue;
    var version=new Version(info.FileMajorPart,info.FileMinorPart,info.FileBuildPart,info.FilePrivatePart);
    if(match(version)) found=true;
   } catch(Exception ex) { if(!(ex is Win32Exception) && !(ex is IOException) && !(ex is InvalidOperationException) && !(ex is UnauthorizedAccessException) && !(ex is SecurityException)) throw; }
  }
  return found;
 }
 /// <summary>
 /// ReleaseMutex is called only when the mutex is owned, because releasing an unowned mutex throws.
 /// </summary>
 public void Dispose() { if(exitSignal!=null) exitSignal.Dispose(); if(ownsMutex) mutex.ReleaseMutex(); mutex.Dispose(); }
}
}
