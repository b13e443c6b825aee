// Stand-in for the DreamViewer application, which is not in this source: it answers only what setup calls.
using System;
using System.Windows.Forms;
namespace DreamViewer {
 internal static class Program {
  [STAThread]static int Main(string[] args){
   // The unattended host belongs to the real application, so these end at once.
   if(args.Length>0 && (args[0]=="--disable-host" || args[0]=="--refresh-host"))return 0;
   NetworkProfile p=Profiles.Load();
   MessageBox.Show(p==null?"No network file has been imported.":"Relay server "+p.server+", port "+p.port+".","DreamViewer");
   return 0;
  }
 }
}
