using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DreamViewerSetup;
using Xunit;
namespace DreamViewer.Tests {
 // Runs the built setup under mono as a new user would: a fresh HOME, so that LocalApplicationData is
 // HOME/.local/share, and a fresh TMPDIR for a silent run's error file.
 public class SetupTests {
  /// <summary>
  /// Root is five levels above the test output folder; the stub projects and README.md are found
  /// from there.
  /// </summary>
  static readonly string Bin=AppDomain.CurrentDomain.BaseDirectory,Root=Path.GetFullPath(Path.Combine(Bin,"../../../../.."));
  static readonly string Setup=typeof(UpdateHandoff).Assembly.Location;
  /// <summary>
  /// Reuses the name of the folder above the test output folder as the stubs' configuration folder,
  /// so the stubs must be built in the same configuration as the tests.
  /// </summary>
  static string Built(string project,string file){return Path.Combine(Root,"stubs",project,"bin",new DirectoryInfo(Bin).Parent.Name,"net48",file);}
  internal static string Temp(){string d=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
  readonly string home=Temp(),temp=Temp();
  string Dir{get{return Path.Combine(home,".local","share","Programs","DreamViewer");}}
  string Error{get{return File.ReadAllText(Path.Combine(temp,"DreamViewer-setup-error.txt"));}}
  /// <summary>
  /// Gives an empty array when the install folder is missing, so Assert.Empty holds whether setup
  /// never created it or left it empty.
  /// </summary>
  string[] Installed(){return Directory.Exists(Dir)?Directory.GetFiles(Dir).Select(Path.GetFileName).ToArray():new string[0];}
  int Run(string exe,string args){
   var i=new ProcessStartInfo("mono","\""+exe+"\" "+args){UseShellExecute=false};
   // Without XDG_DATA_HOME, LocalApplicationData comes from the fresh HOME, so Dir matches the
   // folder setup uses.
   i.EnvironmentVariables.Remove("XDG_DATA_HOME");
   i.EnvironmentVariables["HOME"]=home;i.EnvironmentVariables["TMPDIR"]=temp;
   i.EnvironmentVariables["MONO_PATH"]=Path.GetDirectoryName(Built("System.ServiceProcess","System.ServiceProcess.dll"));
   // Waits with no timeout, so a hung setup hangs the test.
   using(var p=Process.Start(i)){p.WaitForExit();return p.ExitCode;}
  }
  [Fact] public void SilentInstallPutsThePayloadAndUninstallerInPlace(){
   // Under Mono setup stops at the Start-menu shortcut step, which needs the WScript.Shell COM class,
   // after the files are in place; so the exit code is not asserted.
   Run(Setup,"--silent");
   Assert.Equal(File.ReadAllBytes(Built("DreamViewer","DreamViewer.exe")),File.ReadAllBytes(Path.Combine(Dir,"DreamViewer.exe")));
   Assert.Equal(File.ReadAllBytes(Built("DreamViewer","DreamViewer.exe.config")),File.ReadAllBytes(Path.Combine(Dir,"DreamViewer.exe.config")));
   Assert.Equal(File.ReadAllBytes(Path.Combine(Root,"README.md")),File.ReadAllBytes(Path.Combine(Dir,"README.md")));
   Assert.True(File.Exists(Path.Combine(Dir,"Uninstall.exe")));
  }
  [Fact] public void SilentUninstallRemovesThePayloadAndKeepsTheUninstaller(){
   Run(Setup,"--silent");
   // The uninstaller runs from the installed copy and must exit with code 0.
   Assert.Equal(0,Run(Path.Combine(Dir,"Uninstall.exe"),"--uninstall --silent"));
   Assert.Equal(new[]{"Uninstall.exe"},Installed());
  }
  [Fact] public void AnInvalidNetworkFileStopsSetupBeforeAnythingIsInstalled(){
   string own=Temp(),exe=Path.Combine(own,"DreamViewerSetup.exe");
   // The network file must sit beside the setup executable, so the setup is copied to a folder of
   // its own rather than using the shared build output.
   File.Copy(Setup,exe);
   // The key "abc" is not a valid key, so setup must refuse the file.
   File.WriteAllText(Path.Combine(own,"network.dreamnetwork"),"{\"key\":\"abc\",\"server\":\"10.0.0.1\",\"port\":51087}");
   Assert.Equal(1,Run(exe,"--silent"));
   Assert.StartsWith("This network file is invalid",Error);
   Assert.Empty(Installed());
  }
  [Fact] public void ARunningDreamViewerStopsSetupBeforeAnythingIsInstalled(){
   // Mono names a native process after its executable, so this copy of sleep is a process named DreamViewer.
   string app=Path.Combine(Temp(),"DreamViewer");
   File.Copy("/bin/sleep",app);
   using(var p=Process.Start(new ProcessStartInfo(app,"60"){UseShellExecute=false})){
    // The sleep copy is killed in finally, so it does not outlive a failing assertion.
    try{Assert.Equal(1,Run(Setup,"--silent"));}finally{p.Kill();}
   }
   Assert.StartsWith(UpdateHandoff.StillRunningMessage,Error);
   Assert.Empty(Installed());
  }
 }
 public class UpdateHandoffTests {
  [Fact] public void MessageForCallsAnExitedProcessClosingAndShowsOtherErrors(){
   var exited=new Win32Exception(299);
   // Null, InvalidOperationException, the code-299 Win32Exception alone or wrapped, and a message
   // naming ReadProcessMemory all give ClosingMessage.
   foreach(var e in new[]{null,new InvalidOperationException(),exited,new Exception("x",exited),new Exception("ReadProcessMemory failed")})
    Assert.Equal(UpdateHandoff.ClosingMessage,UpdateHandoff.MessageFor(e));
   Assert.Equal("Disk full",UpdateHandoff.MessageFor(new IOException("Disk full")));
  }
  [Fact] public void RetryWaitsAfterEachFailureButTheLastAndThenReportsLocked(){
   var waits=new List<int>();int calls=0;
   // Call 1 throws and waits(0), call 2 throws and waits(1), call 3 succeeds: the wait callback
   // gets the index of the failed attempt.
   UpdateHandoff.Retry(delegate{calls++;if(calls==1)throw new IOException();if(calls==2)throw new UnauthorizedAccessException();},3,waits.Add);
   Assert.Equal(new[]{0,1},waits);Assert.Equal(3,calls);
   waits.Clear();Exception last=null;
   // With 2 attempts that both fail, only the first is followed by a wait, then an IOException
   // with LockedMessage wraps the last failure.
   var locked=Assert.Throws<IOException>(()=>UpdateHandoff.Retry(delegate{throw last=new UnauthorizedAccessException();},2,waits.Add));
   Assert.Equal(new[]{0},waits);Assert.Equal(UpdateHandoff.LockedMessage,locked.Message);Assert.Same(last,locked.InnerException);
   Assert.Throws<ArgumentNullException>(()=>UpdateHandoff.Retry(null,1,null));
   // Zero attempts is refused before the action runs.
   Assert.Throws<ArgumentOutOfRangeException>(()=>UpdateHandoff.Retry(delegate{},0,null));
  }
  [Fact] public void ReplaceInstalledFileKeepsABackupOrMovesIntoPlace(){
   string d=SetupTests.Temp(),source=Path.Combine(d,"new"),target=Path.Combine(d,"target"),backup=Path.Combine(d,"backup");
   File.WriteAllText(source,"2");File.WriteAllText(target,"1");
   UpdateHandoff.ReplaceInstalledFile(source,target,backup);
   Assert.Equal("2",File.ReadAllText(target));Assert.Equal("1",File.ReadAllText(backup));
   File.WriteAllText(source,"3");File.Delete(target);
   // With no existing target, the source is moved into place, so it no longer exists afterwards.
   UpdateHandoff.ReplaceInstalledFile(source,target,backup);
   Assert.Equal("3",File.ReadAllText(target));Assert.False(File.Exists(source));
  }
  [Fact] public void WaitForPidWaitsForTheLauncherAndGivesUpWhileItStillRuns(){
   using(var quick=Process.Start(new ProcessStartInfo("sleep","0.3"){UseShellExecute=false})){UpdateHandoff.WaitForPid(quick.Id,10000);Assert.True(quick.HasExited);}
   using(var slow=Process.Start(new ProcessStartInfo("sleep","30"){UseShellExecute=false})){
    try{Assert.Equal(UpdateHandoff.StillRunningMessage,Assert.Throws<IOException>(()=>UpdateHandoff.WaitForPid(slow.Id,300)).Message);}finally{slow.Kill();}
   }
   // A pid that matches no running process makes WaitForPid return without throwing.
   UpdateHandoff.WaitForPid(int.MaxValue,60000);
  }
 }
}
