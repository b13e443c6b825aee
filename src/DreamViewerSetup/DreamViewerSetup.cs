/*
 * Installs, updates or removes DreamViewer for the current Windows account, with the mode chosen
 * by arguments to Main. An install reads an optional network file next to the setup program. It
 * then extracts the embedded files into a staging folder and swaps each one into place, keeping a
 * backup. Afterwards it copies itself as the uninstaller, adds a shortcut and an uninstall
 * registry entry, saves the profile and refreshes any host service. On an update, Main first waits
 * for the launching process to exit. UpdateHandoff supplies this wait, the retried file swap and
 * the mapping of errors to user messages. Any failure ends with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using DreamViewer;
namespace DreamViewerSetup {
 internal static class Setup {
  [STAThread]static int Main(string[] args){
   Application.EnableVisualStyles();
   string version=Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
   // Update mode needs exactly two arguments, "--update" and the launcher's process id; with any
   // other count, update stays false.
   bool update=args.Length==2 && args[0]=="--update";
   bool silent=Array.IndexOf(args,"--silent")>=0;
   bool uninstall=Array.IndexOf(args,"--uninstall")>=0;
   string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","DreamViewer");
   string shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"DreamViewer.lnk");
   try {
    if(uninstall){
     if(!silent && MessageBox.Show("Uninstall DreamViewer? Your saved scripts and audit log will be kept.","DreamViewer",MessageBoxButtons.YesNo)!=DialogResult.Yes)return 0;
     bool hostInstalled=false;foreach(ServiceController s in ServiceController.GetServices())using(s){if(s.ServiceName=="DreamViewerHost")hostInstalled=true;}
     if(hostInstalled){
      // The installed program is started elevated to turn off the host service, and a nonzero exit
      // stops the uninstall before any file is deleted.
      var p=Process.Start(new ProcessStartInfo(Path.Combine(dir,"DreamViewer.exe"),"--disable-host"){UseShellExecute=true,Verb="runas"});
      p.WaitForExit();
      if(p.ExitCode!=0)throw new Exception("Disable the unattended host before uninstalling DreamViewer.");
     }
     // Only these three files go; Uninstall.exe and data under LocalAppData stay.
     foreach(string f in new[]{"DreamViewer.exe","DreamViewer.exe.config","README.md"}){string p=Path.Combine(dir,f);if(File.Exists(p))File.Delete(p);}
     if(File.Exists(shortcut))File.Delete(shortcut);
     // Passing false means a missing entry is not an error.
     using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall",true))if(key!=null)key.DeleteSubKeyTree("DreamViewer",false);
     if(!silent)MessageBox.Show("DreamViewer removed. Saved scripts and audit logs remain in LocalAppData\\DreamViewer. The uninstaller itself remains in the installation folder.");
     return 0;
    }
    if(!silent && !update && MessageBox.Show("Install DreamViewer "+version+" for your Windows account?\n\n"+dir+"\n\nPrivate remote support for your local network.","DreamViewer Setup",MessageBoxButtons.OKCancel)!=DialogResult.OK)return 0;
    if(update){
     int launcher;if(!int.TryParse(args[1],out launcher)||launcher<1)throw new Exception("Invalid update request.");
     UpdateHandoff.WaitForPid(launcher,30000);
    }
    // Any DreamViewer process still alive aborts setup. An exception raised while inspecting a
    // process that is exiting is ignored when ExitedDuringInspection accepts it.
    foreach(var existing in Process.GetProcessesByName("DreamViewer"))using(existing){try{if(!existing.HasExited){throw new IOException(UpdateHandoff.StillRunningMessage);}}catch(Exception ex){if(!UpdateHandoff.ExitedDuringInspection(ex))throw;}}
    string networkFile=Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"network.dreamnetwork");
    // The network file is read and validated before anything on disk changes, so a bad file fails
    // setup early.
    NetworkProfile profile=File.Exists(networkFile)?Profiles.Read(networkFile):null;
    Directory.CreateDirectory(dir);
    // Staging sits inside the install folder so File.Replace works on the same volume, and the
    // GUID keeps concurrent runs apart.
    string staging=Path.Combine(dir,".setup-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(staging);
    var installed=new System.Collections.Generic.List<string>();
    try{
     foreach(string f in new[]{"DreamViewer.exe","DreamViewer.exe.config","README.md"}){
      using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(f)){if(s==null)throw new Exception("Missing package resource: "+f);using(var o=File.Create(Path.Combine(staging,f)))s.CopyTo(o);}
     }
     try{
      foreach(string name in new[]{"DreamViewer.exe","DreamViewer.exe.config","README.md"}){
       string target=Path.Combine(dir,name);
       UpdateHandoff.ReplaceInstalledFile(Path.Combine(staging,name),target,Path.Combine(staging,name+".backup"));
       installed.Add(name);
      }
     }catch{
      // Rollback touches only files already swapped in: each is restored from its backup, or
      // deleted when there was no earlier copy. This runs before the finally block removes
      // staging, so the backups still exist.
      foreach(string name in installed){string backup=Path.Combine(staging,name+".backup");string target=Path.Combine(dir,name);
       if(File.Exists(backup))File.Copy(backup,target,true);else File.Delete(target);}
      throw;
     }
    }finally{
     // Cleanup failure is ignored so it cannot hide the real result.
     try{Directory.Delete(staging,true);}catch{}
    }
    string uninstaller=Path.Combine(dir,"Uninstall.exe");
    // The copy is skipped when setup already runs as Uninstall.exe, since copying a file onto
    // itself would fail.
    if(!string.Equals(Application.ExecutablePath,uninstaller,StringComparison.OrdinalIgnoreCase))File.Copy(Application.ExecutablePath,uninstaller,true);

    // The shortcut is made through the WScript.Shell COM object using late binding.
    Type t=Type.GetTypeFromProgID("WScript.Shell");
    dynamic shell=Activator.CreateInstance(t);
    dynamic sc=shell.CreateShortcut(shortcut);
    sc.TargetPath=Path.Combine(dir,"DreamViewer.exe");
    sc.WorkingDirectory=dir;
    sc.Description="DreamViewer remote support";
    sc.Save();
    using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DreamViewer")){
     key.SetValue("DisplayName","DreamViewer");
     key.SetValue("DisplayVersion",version);
     key.SetValue("Publisher","DreamViewer");
     key.SetValue("InstallLocation",dir);
     // The quoted path plus "--uninstall" is what Main reads as uninstall mode.
     key.SetValue("UninstallString","\""+uninstaller+"\" --uninstall");
     key.SetValue("DisplayIcon",Path.Combine(dir,"DreamViewer.exe"));
     key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
    }
    if(profile!=null)Profiles.Save(profile);
    bool hostInstalled2=false;foreach(ServiceController s in ServiceController.GetServices())using(s){if(s.ServiceName=="DreamViewerHost")hostInstalled2=true;}
    if(hostInstalled2){
     // Refreshing the host needs elevation; a nonzero exit reports that the app files were updated
     // but the host was not.
     var p=Process.Start(new ProcessStartInfo(Path.Combine(dir,"DreamViewer.exe"),"--refresh-host"){UseShellExecute=true,Verb="runas"});
     using(p){p.WaitForExit();if(p.ExitCode!=0)throw new Exception("Application updated, but unattended host update failed. Use Computers > Enable / export access to retry.");}
    }
    // Updates relaunch the app without asking.
    if (update){Process.Start(Path.Combine(dir,"DreamViewer.exe"));return 0;}
    if(!silent && MessageBox.Show("DreamViewer installed. Open it now?","DreamViewer",MessageBoxButtons.YesNo)==DialogResult.Yes)Process.Start(Path.Combine(dir,"DreamViewer.exe"));
    return 0;
   }catch(Exception ex){
    string message=UpdateHandoff.MessageFor(ex);
    if(!silent)MessageBox.Show(message,"DreamViewer Setup error");
    else File.WriteAllText(Path.Combine(Path.GetTempPath(),"DreamViewer-setup-error.txt"),message+Environment.NewLine+ex.ToString());
    return 1;
   }
  }
 }
 public static class UpdateHandoff {
  public const string ClosingMessage="DreamViewer was still closing. Click OK, open DreamViewer, and check for updates again.";
  public const string StillRunningMessage="DreamViewer is still running. Close it and check for updates again.";
  public const string LockedMessage="DreamViewer files were still in use. Close DreamViewer and check for updates again.";
  /// <summary>
  /// Native error 299 and any InvalidOperationException both count as the process having gone
  /// during inspection.
  /// </summary>
  public static bool ExitedDuringInspection(Exception ex){var w=ex as System.ComponentModel.Win32Exception;if(w!=null && w.NativeErrorCode==299)return true;return ex is InvalidOperationException;}
  public static string MessageFor(Exception ex){
   if(ex==null)return ClosingMessage;
   if(ExitedDuringInspection(ex))return ClosingMessage;
   var inner=ex.InnerException as System.ComponentModel.Win32Exception;
   if(inner!=null && inner.NativeErrorCode==299)return ClosingMessage;
   // A message mentioning ReadProcessMemory is treated the same way and mapped to the closing
   // message.
   if(!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("ReadProcessMemory",StringComparison.Ordinal)>=0)return ClosingMessage;
   return ex.Message;
  }
  /// <summary>
  /// Returns if the id is unknown, the process has already exited or it exits within timeoutMs;
  /// otherwise it throws with StillRunningMessage.
  /// </summary>
  public static void WaitForPid(int pid,int timeoutMs){
   Process original=null;
   try{original=Process.GetProcessById(pid);}
   catch(ArgumentException){return;}
   catch(InvalidOperationException){return;}
   catch(System.ComponentModel.Win32Exception ex){if(ExitedDuringInspection(ex))return;throw;}
   using(original){
    try{if(original.HasExited)return;}catch(InvalidOperationException){return;}catch(System.ComponentModel.Win32Exception ex){if(ExitedDuringInspection(ex))return;throw;}
    try{if(original.WaitForExit(timeoutMs))return;}catch(InvalidOperationException){return;}catch(System.ComponentModel.Win32Exception ex){if(ExitedDuringInspection(ex))return;throw;}
    throw new IOException(StillRunningMessage);
   }
  }
  public static void Retry(Action action,int attempts,Action<int> wait){
   if(action==null)throw new ArgumentNullException("action");
   if(attempts<1)throw new ArgumentOutOfRangeException("attempts");
   // Only IO and access errors are retried, and other exceptions escape at once. The last failure
   // is wrapped with LockedMessage, so wait runs after each failed attempt except the final one.
   for(int i=0;i<attempts;i++){
    try{action();return;}
    catch(IOException ex){if(i==attempts-1)throw new IOException(LockedMessage,ex);}
    catch(UnauthorizedAccessException ex){if(i==attempts-1)throw new IOException(LockedMessage,ex);}
    if(wait!=null)wait(i);
   }
  }
  public static void ReplaceInstalledFile(string source,string target,string backup){
   Retry(delegate{
    if(File.Exists(target))File.Replace(source,target,backup);
    else File.Move(source,target);
   },8,delegate(int attempt){System.Threading.Thread.Sleep(200*(attempt+1));});
  }
 }
}
