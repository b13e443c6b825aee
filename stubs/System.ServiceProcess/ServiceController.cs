// Stand-in for the Windows service manager, which Mono lacks: with its folder on MONO_PATH, Mono loads it in place of its own System.ServiceProcess. No Windows service exists here.
namespace System.ServiceProcess {
 public class ServiceController : IDisposable {
  public string ServiceName{get;private set;}
  public static ServiceController[] GetServices(){return new ServiceController[0];}
  public void Dispose(){}
 }
}
