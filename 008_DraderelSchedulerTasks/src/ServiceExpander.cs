/*
 * Windows service base that carries a licence flag and mail address as public fields;
 * TaskCheckLicence sets LicenceActive.
 */
namespace Draderel.Scheduler.Tasks
{
  using Draderel.Scheduler;
  using Draderel.Scheduler.Executor;
  using Draderel.Common.Logging;
  using System.ServiceProcess;
  public class ServiceExpander : ServiceBase
  {
    public bool LicenceActive;
    public string LicenceMail;
  }
}
