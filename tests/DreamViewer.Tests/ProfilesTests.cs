/*
 * Tests for the network-profile store and the relay-address checks. Each ProfilesTests case points
 * XDG_DATA_HOME at its own empty folder so that Profiles.Folder is empty. The cases then cover
 * reading an imported JSON file, a save and load round trip, and the migration of a legacy
 * protected key. RelayAddressTests call the static checks directly: which hosts are allowed, and
 * how manifest hosts and ports are accepted or rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
namespace DreamViewer.Tests {
 // LocalApplicationData is pointed at a fresh folder through XDG_DATA_HOME for each test, and restored after it.
 public class ProfilesTests : IDisposable {
  const string Key="0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
  /// <summary>
  /// xUnit builds a new instance for each test, so each case gets its own data folder, and the
  /// saved value is put back in Dispose.
  /// </summary>
  readonly string old=Environment.GetEnvironmentVariable("XDG_DATA_HOME"),data=SetupTests.Temp();
  public ProfilesTests(){Environment.SetEnvironmentVariable("XDG_DATA_HOME",data);}
  public void Dispose(){Environment.SetEnvironmentVariable("XDG_DATA_HOME",old);}
  /// <summary>
  /// The file name is fixed, so each call overwrites the previous file and returns its path for
  /// Profiles.Read.
  /// </summary>
  string Write(string json){string p=Path.Combine(data,"network.dreamnetwork");File.WriteAllText(p,json);return p;}
  /// <summary>
  /// Puts the three fields in a fixed order so one Assert.Equal compares them all.
  /// </summary>
  static object[] Fields(NetworkProfile p){return new object[]{p.key,p.server,p.port};}
  [Fact] public void ReadTakesAValidFileAndRefusesAnInvalidOne(){
   Assert.Equal(new object[]{Key,"10.0.0.7",4000},Fields(Profiles.Read(Write("{\"key\":\""+Key+"\",\"server\":\"10.0.0.7\",\"port\":4000}"))));
   foreach(string bad in new[]{"{\"key\":\""+Key+"\"}"+new string(' ',4096),"{\"key\":\""+Key.ToUpperInvariant()+"\"}","{\"key\":\""+Key+"\\n\"}",
    "{\"key\":\""+Key+"\",\"server\":\"10.0.1.5\"}","{\"key\":\""+Key+"\",\"port\":0}","{\"key\":\""+Key+"\",\"port\":65536}"})
    Assert.Throws<InvalidDataException>(()=>Profiles.Read(Write(bad)));
  }
  [Fact] public void SaveThenLoadGivesTheProfileBackWithTheKeyProtected(){
   Profiles.Save(new NetworkProfile{key=Key,server="10.0.0.9",port=1});
   Profiles.Save(new NetworkProfile{key=Key,server="127.0.0.1",port=7});
   Assert.Equal(new object[]{Key,"127.0.0.1",7},Fields(Profiles.Load()));
   // The saved file must not hold the key as readable UTF-8 text.
   Assert.DoesNotContain(Key,Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Profiles.Folder,"network.bin"))));
  }
  [Fact] public void LoadMigratesALegacyKeyAndRefusesAMalformedOne(){
   Assert.Null(Profiles.Load());
   string legacy=Path.Combine(Profiles.Folder,"relay-key.bin");
   // File.WriteAllBytes does not create folders, so the profile folder is made first.
   Directory.CreateDirectory(Profiles.Folder);
   File.WriteAllBytes(legacy,ProtectedData.Protect(Encoding.UTF8.GetBytes("abc"),null,DataProtectionScope.CurrentUser));
   // A legacy key that is not in the 64-hex-digit form makes Load throw.
   Assert.Throws<InvalidDataException>(()=>Profiles.Load());
   File.WriteAllBytes(legacy,ProtectedData.Protect(Encoding.UTF8.GetBytes(Key),null,DataProtectionScope.CurrentUser));
   Assert.Equal(new object[]{Key,"10.0.0.253",51087},Fields(Profiles.Load()));
   Assert.True(File.Exists(Path.Combine(Profiles.Folder,"network.bin")));
  }
 }
 public class RelayAddressTests {
  [Fact] public void AllowedTakesThePublicHostLoopbackAndCanonical10000Hosts(){
   foreach(string a in new[]{"relay-host.example","RELAY-Host.Example"," relay-host.example ","127.0.0.1","10.0.0.1","10.0.0.254"})Assert.True(RelayAddress.Allowed(a),a);
   foreach(string a in new[]{null,"","10.0.0.0","10.0.0.255","10.0.1.5","10.0.0.05","10.0.0.1:51087","fe80::1","relay host","relay-host.example/x","relay-host.example\\x"})
    Assert.False(RelayAddress.Allowed(a),a);
  }
  [Fact] public void ManifestRelayIsCheckedAndTakesTheConstantsCasing(){
   Assert.Null(RelayAddress.HostFromVerifiedManifest(" "));
   Assert.Equal(RelayAddress.PublicHost,RelayAddress.HostFromVerifiedManifest(" Relay-HOST.example"));
   Assert.Throws<IOException>(()=>RelayAddress.HostFromVerifiedManifest("10.0.1.5"));
   // Manifest ports 0 to 65535 pass through unchanged, although Read refuses port 0 in a network
   // file.
   Assert.Equal(new[]{0,1,65535},new[]{0,1,65535}.Select(RelayAddress.PortFromVerifiedManifest));
   foreach(int port in new[]{-1,65536})Assert.Throws<IOException>(()=>RelayAddress.PortFromVerifiedManifest(port));
  }
 }
}
