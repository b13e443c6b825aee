using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DreamViewerSetup;
using Xunit;
namespace DreamViewer.Tests {
 // Runs the built setup under mono as a new user would: a fresh HOME, so that LocalApplicationData is
 // HOME/.local/share, and a fresh TMPDIR for a silent run's error file.
 public class SetupTests {
  static readonly string Bin=AppDomain.CurrentDomain.BaseDirectory,Root=Path.GetFullPath(Path.Combine(Bin,"../../../../.."));
  static readonly string Setup=typeof(UpdateHandoff).Assembly.Location;
  static string Built(string project,string file){return Path.Combine(Root,"stubs",project,"bin",new DirectoryInfo(Bin).Parent.Name,"net48",file);}
  internal static string Temp(){string d=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
  readonly string home=Temp(),temp=Temp();
  string Dir{get{return Path.Combine(home,".local","share","Programs","DreamViewer");}}
  string Error{get{return File.ReadAllText(Path.Combine(temp,"DreamViewer-setup-error.txt"));}}
  string[] Installed(){return Directory.Exists(Dir)?Directory.GetFiles(Dir).Select(Path.GetFileName).ToArray():new string[0];}
  int Run(string exe,string args){
   var i=new ProcessStartInfo("mono","\""+exe+"\" "+args){UseShellExecute=false};
   i.EnvironmentVariables.Remove("XDG_DATA_HOME");
   i.EnvironmentVariables["HOME"]=home;i.EnvironmentVariables["TMPDIR"]=temp;
   i.EnvironmentVariables["MONO_PATH"]=Path.GetDirectoryName(Built("System.ServiceProcess","System.ServiceProcess.dll"));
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
   Assert.Equal(0,Run(Path.Combine(Dir,"Uninstall.exe"),"--uninstall --silent"));
   Assert.Equal(new[]{"Uninstall.exe"},Installed());
  }
 }
}
