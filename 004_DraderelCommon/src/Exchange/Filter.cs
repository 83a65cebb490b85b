using System.Collections.Generic;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Common.Exchange
{
   /// <summary>
   /// Base for shop filter rules. Subclasses decide in Apply how a rule changes an article. Create
   /// is the only shown way to get an instance.
   /// </summary>
   public abstract class Filter
   {
      public enum Target
      {
         Article,
         Category
      }

      public enum FilterAction
      {
         Activate,
         Deactivate
      }

      /// <summary>
      /// -1 marks a filter that has no database id yet. Position uses the same -1 for no phase
      /// assigned.
      /// </summary>
      protected long id = -1;
      private Target filterTarget;
      protected byte type;
      protected bool isActive;
      protected FilterAction action;
      protected int position = -1;
      protected int shopId;
      /// <summary>
      /// Only a getter is exposed for this map, so callers change its entries but never replace the
      /// instance.
      /// </summary>
      protected Dictionary<byte, string> filterNames = new Dictionary<byte, string>();
      protected Dictionary<string, object> options = new Dictionary<string, object>();

      /// <summary>
      /// Wendet die Filterregel auf den angegebenen Artikel an
      /// </summary>
      public abstract void Apply(Artikel artikel);

      /// <summary>
      /// DatenbankId
      /// </summary>
      public long Id
      {
         get
         {
            return id;
         }
         set
         {
            id = value;
         }
      }

      /// <summary>
      /// Zwischenschicht, falls neue Filter nach und nach hinzukommen. Alte Filter werden dann nach anderen Feldern untersucht.
      /// </summary>
      public virtual byte Type
      {
         get
         {
            return type;
         }
         set
         {
            type = value;
         }
      }

      public Target FilterTarget
      {
         get
         {
            return filterTarget;
         }
         set
         {
            filterTarget = value;
         }
      }

      /// <summary>
      /// Aktivierungsstatus des Filters
      /// </summary>
      public bool IsActive
      {
         get
         {
            return isActive;
         }
         set
         {
            isActive = value;
         }
      }

      /// <summary>
      /// Typ einer Option, welche nach der Anwendung des Filters auferlegt wird
      /// </summary>
      public FilterAction Action
      {
         get
         {
            return action;
         }
         set
         {
            action = value;
         }
      }

      /// <summary>
      /// bool-Wandler-Property für Action
      /// </summary>
      public bool Value
      {
         get
         {
            // True only for Activate. Deactivate, the only other member, maps to false.
            return          action ==   FilterAction.Activate;
         }
      }

      /// <summary>
      /// Phasenposition des Filters während der Anwendung
      /// </summary>
      public int Position
      {
         get
         {
            return position;
         }
         set
         {
            position = value;
         }
      }

      /// <summary>
      /// Bezug zum Shop des Filters 
      /// </summary>
      public int ShopId
      {
         get
         {
            return shopId;
         }
         set
         {
            shopId = value;
         }
      }

      public Dictionary<byte, string> FilterNames
      {
         get
         {
            return filterNames;
         }
      }

      /// <summary>
      /// Optionen, die für diesen Filter gelten
      /// </summary>
      public Dictionary<string, object> Options
      {
         get
         {
            return options;
         }
         set
         {
            options = value;
         }
      }

      /// <summary>
      /// Erstellt einen neuen Filter
      /// </summary>
      public static Filter Create(Target target, int shop)
      {
         // Both targets produce the same FilterArtikel, so the target is not stored on the result.
         // FilterTarget keeps its default of Article until set.
         if(                   target == Target.Article ||
                               target == Target.Category)
         {
            // The initializer sets the protected field directly, which is allowed because Create
            // is declared inside Filter.
            return new FilterArtikel()
                         {
                            shopId = shop
                         };
         }
         // Only reached for a Target value outside the enum, such as an int cast, so callers must
         // expect null.
         return null;
      }
   }
}
