/*
 * Holds the relay connection profile and the rules that decide whether a profile may be used. Read
 * takes a small plain JSON file, while Save and Load keep the profile as JSON encrypted for the
 * current Windows user. Every path that produces or stores a profile calls Validate, so no invalid
 * profile is returned or written. Validate relies on RelayAddress.Allowed for the server, which
 * the manifest helpers also use for hosts named by a signed release.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace DreamViewer {
 public class NetworkProfile{
  public string key; public string server="10.0.0.253"; public int port=51087;
 }
 public static class Profiles{
  public static string Folder{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DreamViewer");}}
  public static void Validate(NetworkProfile p){
   // The key must be exactly 64 lowercase hex characters; a null key is tested as empty, so it
   // fails.
   if(p==null || !RelayAddress.Allowed(p.server) || p.port<1 || p.port>65535 || !Regex.IsMatch(p.key??"",@"\A[a-f0-9]{64}\z"))
    throw new InvalidDataException("This network file is invalid. Use a private DreamViewer setup file from your configured PC.");
  }
  public static NetworkProfile Read(string path){
   // Size is checked before reading, so a large file is rejected without being loaded.
   if(new FileInfo(path).Length>4096)throw new InvalidDataException("Network file is too large");
   var p=new JavaScriptSerializer().Deserialize<NetworkProfile>(File.ReadAllText(path));
   Validate(p);
   return p;
  }
  public static void Save(NetworkProfile p){
   Validate(p);
   Directory.CreateDirectory(Folder);
   byte[] b=System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(p));
   // CurrentUser scope means only the same Windows account can decrypt network.bin.
   byte[] protectedData=ProtectedData.Protect(b,null,DataProtectionScope.CurrentUser);
   string temporary=Path.Combine(Folder,"network.new");
   // Writing to network.new first and then replacing or moving it means a failed write leaves any
   // existing network.bin intact.
   File.WriteAllBytes(temporary,protectedData);
   string target=Path.Combine(Folder,"network.bin");
   if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);
  }
  public static NetworkProfile Load(){
   string p=Path.Combine(Folder,"network.bin");
   if(File.Exists(p)){
    byte[] b=ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser);
    var n=new JavaScriptSerializer().Deserialize<NetworkProfile>(System.Text.Encoding.UTF8.GetString(b));
    Validate(n);
    return n;
   }
   // Fallback for an older key-only file: its decrypted text becomes the key, server and port keep
   // their defaults, and Save runs Validate, so a bad key throws.
   string old=Path.Combine(Folder,"relay-key.bin");
   if(!File.Exists(old))return null;
   byte[] o=ProtectedData.Unprotect(File.ReadAllBytes(old),null,DataProtectionScope.CurrentUser);
   var migrated=new NetworkProfile{key=System.Text.Encoding.UTF8.GetString(o)};Save(migrated);return migrated;
  }
 }
 public static class RelayAddress {
  public const string PublicHost="relay-host.example";
  public static bool Allowed(string address){
   if(address==null)return false;
   string a=address.Trim();
   // Rejecting spaces, slashes and colons rules out URLs, paths and host:port text.
   if(a.Length==0 || a.IndexOf(' ')>=0 || a.IndexOf('/')>=0 || a.IndexOf('\\')>=0 || a.IndexOf(':')>=0)return false;
   if(string.Equals(a,PublicHost,StringComparison.OrdinalIgnoreCase))return true;
   IPAddress ip;
   if(!IPAddress.TryParse(a,out ip)||ip.AddressFamily!=AddressFamily.InterNetwork)return false;
   if(a=="127.0.0.1")return true;
   byte[] b=ip.GetAddressBytes();
   if(b[0]==10 && b[1]==0 && b[2]==0 && b[3]>0 && b[3]<255)return a==b[0]+"."+b[1]+"."+b[2]+"."+b[3];
   return false;
  }
  public static string HostFromVerifiedManifest(string host){
   if(host==null || host.Trim().Length==0)return null;
   string h=host.Trim();
   if(!Allowed(h))throw new IOException("The signed release names a relay this program will not use.");
   // A case-insensitive match returns the constant, so callers get one fixed spelling.
   if(string.Equals(h,PublicHost,StringComparison.OrdinalIgnoreCase))return PublicHost;
   return h;
  }
  public static int PortFromVerifiedManifest(int port){
   // Zero passes through unchanged, while any other out-of-range value throws.
   if(port==0)return 0;
   if(port<1 || port>65535)throw new IOException("The signed release names a relay port this program will not use.");
   return port;
  }
 }
}
