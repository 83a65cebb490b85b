/*
 * Base for per-shop article tasks, keyed by task type, shop and an optional modulo split. Each
 * instance owns a unicorn connection and a wawi connection: OnCreate opens both and OnDestroy
 * closes both, so work done between those calls can use them. Save and Delete write and remove the
 * task's status row under the same key, and they log database failures instead of throwing.
 * Equals, GetHashCode and ToString all build on the same type, shop and split triple.
 */
namespace Draderel.Scheduler.Tasks
{
  using Draderel.Marketplace;
  using Draderel.Common;
  using Draderel.Common.Database.Unicorn;
  using Draderel.Common.Settings;
  using Draderel.Common.Database;
  using Draderel.Scheduler.Executor;
  using Draderel.Utils;
  using System;
  using Draderel.Common.Logging;

  public abstract class TaskArtikel : Task
  {

    /// <summary>
    /// Both connectors exist from construction, but they stay unconnected until OnCreate; wawi then
    /// uses shopSettings.JtlAccess, so shopSettings must be non-null by then.
    /// </summary>
    protected readonly DatabaseConnector wawi = new DatabaseConnector();
    protected readonly DatabaseConnector unicorn = new DatabaseConnector();

    protected readonly UShop shop;
    protected readonly ApplicationSettings applicationSettings;
    protected readonly ShopSettings shopSettings;
    protected readonly ModuloSplit split;

    protected TaskArtikel(UShop shop, ShopSettings shopSettings, ApplicationSettings appSettings, ModuloSplit split)
    {
      // Falls back to loading settings through a connection of its own, as unicorn is not yet
      // connected at this point.
      if (appSettings == null)
        appSettings = DatabaseConnector.DoWith(SettingsConnector.LoadSettings, new UnicornLogin());

      this.shop = shop;
      this.shopSettings = shopSettings;
      this.split = split;
      this.applicationSettings = appSettings;
    }

    public override void Save(DatabaseConnector uni, string executor, string status)
    {
      try
      {
        // This is set before the database write, so it holds the new executor even when saving
        // fails.
        lastExecutor = executor;
        // The key is shop, concrete type, an empty string and split.Id, the same as in Delete.
        // With a null split, the split.Id access throws inside the try and ends as a logged
        // warning.
        UTask.Save(uni, shop, GetType(), string.Empty, split.Id, executor, status);
      }
      catch (Exception e)
      {
        Log.Warning("Could not save task status {0} to database", status);
        Log.Warning(e);
      }
    }

    public override void Delete(DatabaseConnector uni)
    {
      try
      {
        UTask.Delete(uni, shop, GetType(), string.Empty, split.Id);
      }
      catch (Exception e)
      {
        Log.Warning("Could not delete task from database");
        Log.Warning(e);
      }
    }

    /// <summary>
    /// The base runs first and unicorn is connected before wawi; OnDestroy undoes these in the
    /// opposite order before calling the base.
    /// </summary>
    public override void OnCreate()
    {
      base.OnCreate();
      unicorn.Connect(new UnicornLogin(), false);
      wawi.Connect(shopSettings.JtlAccess, false);
    }

    public override void OnDestroy()
    {
      unicorn.Disconnect();
      wawi.Disconnect();
      base.OnDestroy();
    }

    public override bool Equals(object obj)
    {
      var task = obj as TaskArtikel;

      // Splits match when both are null or equal, so TaskX for shop 3 without a split differs from
      // TaskX for shop 3 with split id 1.
      return task != null &&
             GetType() == task.GetType() &&
             Object.Equals(shop, task.shop) &&
             (split == task.split || (split != null && task.split != null && split.Equals(task.split)));
    }

    public override int GetHashCode()
    {
      // Builds a key such as "TaskX:mp:3:4:1" for shop 3 with split modulo 4 and id 1; this needs
      // shop to be non-null, and the split part is left out when there is no split.
      return (split == null
        ? new Object[] { GetType().Name, shop.Marketplace, shop.Id }
        : new Object[] { GetType().Name, shop.Marketplace, shop.Id, split.Modulo, split.Id }).Implode(":").GetHashCode();
    }

    /// <summary>
    /// With modulo 4 and id 1 this gives "TaskX (id % 4 = 1)".
    /// </summary>
    public override string ToString()
    {
      if (split == null)
        return GetType().Name;
      return string.Format("{0} (id % {1} = {2})", GetType().Name, split.Modulo, split.Id);
    }
  }
}
