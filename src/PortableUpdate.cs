using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Reflection;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Garlavex {
internal static class PortableUpdate {
 internal const string ApplyMode="--apply-update", FinishMode="--finish-update";
 internal static void Start(string verifiedPackage,string hash,IntPtr owner) {
  // The helper is a copy of the package next to the EXE. Its arguments are the mode, this process
  // ID, the update ID, the EXE name and the hash. If it fails to start, the copy is deleted.
  var current=Application.ExecutablePath; var id=Guid.NewGuid().ToString("N"); var folder=Path.GetDirectoryName(current); var helper=HelperPath(folder,id); var copied=false; using(var process=Process.GetCurrentProcess()) { var arguments=ApplyMode+" "+process.Id+" "+id+" \""+Path.GetFileName(current)+"\" "+hash; try { File.Copy(verifiedPackage,helper); copied=true; SupportForm.MarkInternetDownload(helper); using(var started=Process.Start(new ProcessStartInfo(helper,arguments){UseShellExecute=true,ErrorDialog=true,ErrorDialogParentHandle=owner,WorkingDirectory=folder})) { if(started==null) throw new InvalidOperationException(); } } catch { if(copied) DeleteTemporary(helper); throw; } }
 }
 internal static void Apply(string[] args) {
  var current=Application.ExecutablePath; var folder=Path.GetDirectoryName(current); int parentId; Guid id;
  // Runs only as the helper named for this ID, with a bare ".exe" file name and exactly five
  // arguments. Anything else returns without changes.
  if(args.Length!=5 || !int.TryParse(args[1],out parentId) || parentId<=0 || !Guid.TryParseExact(args[2],"N",out id) || !SamePath(current,HelperPath(folder,args[2])) || !string.Equals(args[3],Path.GetFileName(args[3]),StringComparison.Ordinal) || !string.Equals(Path.GetExtension(args[3]),".exe",StringComparison.OrdinalIgnoreCase)) return;
  var previous=Path.Combine(folder,args[3]); var currentVersion=typeof(PortableUpdate).Assembly.GetName().Version;
  // The new file name comes from this build's three-part version.
  var destination=Path.Combine(folder,new UpdateManifest{Version=currentVersion.ToString(3)}.FileName);
  var payload=Path.Combine(folder,".quaritia-payload-"+args[2]+".exe"); var backup=Path.Combine(folder,".quaritia-backup-"+args[2]+".exe"); bool payloadCopied=false;
  // The order matters: the old process must have exited, the target must be an older release, and
  // no backup may be left over before anything moves. An existing destination with other contents
  // stops the update and leaves every file in place.
  try { if(SamePath(current,previous) || !WaitForPreviousInstance(parentId,previous) || !IsEarlierRelease(previous) || File.Exists(backup)) throw new InvalidOperationException(); if(!HashMatches(current,args[4])) throw new InvalidDataException(); if(!SamePath(previous,destination) && File.Exists(destination) && !UsableDestination(destination,args[4])) { MessageBox.Show("Aynı adlı farklı bir dosya var. Bu dosyayı başka bir konuma taşıyıp güncellemeyi tekrar deneyin.\n\n"+destination,"MiroRel güncellemesi",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; } File.Copy(current,payload); payloadCopied=true; SupportForm.MarkInternetDownload(payload); InstallAndLaunch(payload,previous,destination,backup,args[4],delegate { SupportForm.MarkInternetDownload(destination); LaunchAndWait(destination,folder,args[2]); }); } catch(Exception ex) { if(!IsUpdateError(ex)) throw; var message=File.Exists(backup)?"Önceki sürümün yedeği bu dosyada: "+backup:"Güncelleme tamamlanamadı. Önceki EXE yerinde. MiroRel’i aynı dosyadan açabilirsiniz."; var win32=ex as Win32Exception; if(win32!=null) message+=" Windows kodu: "+win32.NativeErrorCode; MessageBox.Show(message,"MiroRel güncellemesi",MessageBoxButtons.OK,MessageBoxIcon.Warning); } finally { if(payloadCopied) DeleteTemporary(payload); }
 }
 internal static void InstallAndLaunch(string payload,string previous,string destination,string backup,string hash,Action launch) {
  if(SamePath(previous,destination)) {
   // Moves the old EXE to the backup and the payload into its place. If launch fails, the backup
   // is restored over it.
   File.Replace(payload,previous,backup);
   try { launch(); }
   catch { File.Replace(backup,previous,null); throw; }
   DeleteTemporary(backup);
   return;
  }
  bool destinationExisted=File.Exists(destination);
  if(destinationExisted && !UsableDestination(destination,hash)) throw new IOException();
  bool previousBacked=false,destinationInstalled=false;
  // After the old EXE becomes the backup, an existing destination is hashed again before launch.
  // On failure, the backup is moved back, and the destination is deleted only if this run
  // installed it and it still matches the hash.
  try { File.Move(previous,backup); previousBacked=true; if(!destinationExisted) { File.Move(payload,destination); destinationInstalled=true; } else if(!UsableDestination(destination,hash)) throw new IOException(); launch(); }
  catch { try { if(previousBacked) File.Move(backup,previous);} finally { if(destinationInstalled) DeleteInstalledFile(destination,hash); } throw;}
  DeleteTemporary(backup);
 }
 private static void DeleteInstalledFile(string path,string hash) { try { if(File.Exists(path) && UsableDestination(path,hash)) DeleteTemporary(path); } catch(Exception ex) { if(!IsUpdateError(ex)) throw; } }
 private static string ReadyEventName(string id) { return @"Local\PelralioDestek.UpdateReady."+id; }
 /// <summary>
 /// The ready event must be newly created; if it already exists, the update aborts. The new copy
 /// has 15 s to signal while still running. If it exits or times out, it is killed and the
 /// exception rolls the install back.
 /// </summary>
 private static void LaunchAndWait(string destination,string folder,string id) { bool created; using(var ready=new EventWaitHandle(false,EventResetMode.ManualReset,ReadyEventName(id),out created)) using(var process=Process.GetCurrentProcess()) { if(!created) throw new InvalidOperationException(); var startInfo=new ProcessStartInfo(destination,FinishMode+" "+process.Id+" "+id){UseShellExecute=true,WorkingDirectory=folder}; using(var started=Process.Start(startInfo)) { if(started==null) throw new InvalidOperationException(); var timer=Stopwatch.StartNew(); while(timer.ElapsedMilliseconds<15000) { if(ready.WaitOne(100) && !started.HasExited) return; if(started.HasExited) throw new InvalidOperationException(); } try { started.Kill(); started.WaitForExit(3000);} catch(InvalidOperationException) {} throw new InvalidOperationException(); }}}
 private static bool UsableDestination(string path,string hash) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint)==0 && HashMatches(path,hash); }
 /// <summary>
 /// The hash is compared as uppercase hex with the dashes removed, ignoring case. "AB-CD" becomes
 /// "ABCD".
 /// </summary>
 private static bool HashMatches(string path,string expected) { using(var stream=File.OpenRead(path)) using(var sha=SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),expected,StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Signals the helper, then deletes the helper EXE in the background once the process that started
 /// this copy has exited. It makes up to 10 attempts, 150 ms apart.
 /// </summary>
 internal static void Finish(string[] args) { int parentId; Guid id; if(args.Length!=3 || !int.TryParse(args[1],out parentId) || parentId<=0 || !Guid.TryParseExact(args[2],"N",out id)) return; EventWaitHandle ready; if(!EventWaitHandle.TryOpenExisting(ReadyEventName(args[2]),out ready)) return; using(ready) ready.Set(); var helper=HelperPath(Path.GetDirectoryName(Application.ExecutablePath),args[2]); Task.Run(delegate { for(int attempt=0; attempt<10 && File.Exists(helper); attempt++) { if(!WaitForPreviousInstance(parentId,helper)) return; DeleteTemporary(helper); if(File.Exists(helper)) Thread.Sleep(150); } }); }
 /// <summary>
 /// Returns true if the process is gone. A live process whose ID now belongs to a different EXE
 /// returns false, so a reused ID is never taken for the old instance.
 /// </summary>
 private static bool WaitForPreviousInstance(int processId,string path) { Process previous; try { previous=Process.GetProcessById(processId); } catch(ArgumentException) { return true; } using(previous) { try { return previous.HasExited || (SamePath(previous.MainModule.FileName,path) && previous.WaitForExit(15000)); } catch(InvalidOperationException) { return previous.HasExited; } catch(Win32Exception) { if(previous.HasExited) return true; throw; } } }
 /// <summary>
 /// Reparse points are refused. The product name must be a known one and the assembly version lower
 /// than this build's.
 /// </summary>
 private static bool IsEarlierRelease(string path) { if((File.GetAttributes(path) & FileAttributes.ReparsePoint)!=0) return false; var info=FileVersionInfo.GetVersionInfo(path); var product=info.ProductName; return (product=="MiroRel" || product=="PelralioDestek" || product=="Quaritia Uzaktan Destek" || product=="Garlavex Uzaktan Destek") && AssemblyName.GetAssemblyName(path).Version<typeof(PortableUpdate).Assembly.GetName().Version; }
 private static bool SamePath(string first,string second) { return string.Equals(first,second,StringComparison.OrdinalIgnoreCase); }
 private static string HelperPath(string directory,string id) { return Path.Combine(directory,".quaritia-update-"+id+".exe"); }
 /// <summary>
 /// These failures are shown or ignored; all others propagate.
 /// </summary>
 private static bool IsUpdateError(Exception ex) { return ex is IOException || ex is InvalidDataException || ex is BadImageFormatException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is Win32Exception || ex is SecurityException; }
 private static void DeleteTemporary(string path) { try { File.Delete(path); } catch(Exception ex) { if(!IsUpdateError(ex)) throw; } }
}
}
