/*
 * Plain data classes for the get_categories reply: a flat category list in which each entry names
 * its parent by number and carries an integer order index.
 */
using System.Collections.Generic;

namespace Draderel.Marketplace.Shopgate.Json_Objects.Categories
{
    /// <summary>
    /// Reply of get_categories.
    /// </summary>
    public class Get_categories
    {
        public List<Category> categories { get; set; }
    }

    public class Category
    {
        public string category_number { get; set; }

        public string parent_category_number { get; set; }

        public string name { get; set; }

        public int order_index { get; set; }
    }
}
