/*
 * Loops over all active shops and has each connector that supports status detection check its
 * status, always returning 0.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Marketplace;
using Draderel.Scheduler.Executor;

namespace Draderel.Scheduler.Tasks.Tasks
{
  public class TaskDetectStatus : Task
  {
    protected override int DoWork()
    {
      DatabaseConnector.DoWith(unicorn =>
      {
        foreach (var shop in UShop.GetActiveShops(unicorn))
        {
          MarketplaceConnector connector = MarketplaceConnectors.Create(shop);
          // OnCreate runs before Supports is queried.
          connector.OnCreate();
          if (connector.Supports(Features.StatusDetection))
          {
            connector.CheckStatus();
          }
        }
      }, new UnicornLogin());

      return 0;
    }
  }
}
