using System.Collections.Generic;
using System.Linq;

namespace Draderel.Common.Settings
{
    /// <summary>
    /// The feedback texts of a shop: the keys of its feedback group (ShopSettings.FeedbackSettings).
    /// Keys is read once, so the caller may reorder the list it gets.
    /// </summary>
    public class FeedbackSettings : Access.Access
    {
        private List<string> keys;

        public List<string> Keys => this.keys ?? (this.keys = GroupKeys().ToList());
    }
}
