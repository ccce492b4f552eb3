/*
 * Plain data shapes for a store template. A template carries tables with a number, capacity and
 * area, and menu categories that each hold named, priced items. StoreTemplates only wraps a list
 * of templates, and ItemCount is the one computed value.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarraRia.Core.Services
{
    public class TemplateTable
    {
        public string Number { get; set; }
        public int Capacity { get; set; }
        public string Area { get; set; }
    }

    public class TemplateItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal Price { get; set; }
    }

    public class TemplateCategory
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public List<TemplateItem> Items { get; set; } = new List<TemplateItem>();
    }

    public class StoreTemplate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string RestaurantType { get; set; }
        public List<TemplateTable> Tables { get; set; } = new List<TemplateTable>();
        public List<TemplateCategory> Categories { get; set; } = new List<TemplateCategory>();
        /// <summary>
        /// Recomputed on every read by summing item counts across categories, so categories of 3
        /// and 4 items give 7, and an empty category list gives 0.
        /// </summary>
        public int ItemCount => Categories.Sum(c => c.Items.Count);
    }

    public class StoreTemplates
    {
        public List<StoreTemplate> Templates { get; set; } = new List<StoreTemplate>();
    }
}
