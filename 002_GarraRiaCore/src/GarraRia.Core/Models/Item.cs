/*
 * Holds one menu item row: price, images, dietary and promotion flags, and sales count. It belongs
 * to a merchant and a category. Name, CategoryName, Initials and HasModifiers are not stored.
 * Initials and Name are derived from DefaultName, and the other two are left for callers to fill.
 */
using System;
using GarraRia.Core.Data;
using GarraRia.Core.Imaging;

namespace GarraRia.Core.Models
{
    [Table("items")]
    public class Item
    {
        public string Id { get; set; } = Ids.New();
        public string MerchantId { get; set; }
        public string CategoryId { get; set; }
        public string Code { get; set; }
        public string DefaultName { get; set; }
        public string DefaultDescription { get; set; }
        public decimal BasePrice { get; set; }
        /// <summary>
        /// Nullable, unlike BasePrice, so an item with no earlier price carries null here rather
        /// than zero.
        /// </summary>
        public decimal? OriginalPrice { get; set; }
        public string ImageLargeUrl { get; set; }
        public string ImageSmallUrl { get; set; }
        public bool IsAvailable { get; set; } = true;
        public bool IsRecommended { get; set; }
        public bool IsBestSeller { get; set; }
        public bool IsSpicy { get; set; }
        public bool IsVegetarian { get; set; }
        public bool IsVegan { get; set; }
        public bool IsGlutenFree { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public int TotalSold { get; set; }
        public string Allergens { get; set; }
        public string NutritionalInfo { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
        [NotMapped] public string Name { get { return DefaultName; } }
        [NotMapped] public string CategoryName { get; set; }
        /// <summary>
        /// Recomputed through Initials.Of on every read, so it always follows the current
        /// DefaultName.
        /// </summary>
        [NotMapped] public string Initials { get { return GarraRia.Core.Imaging.Initials.Of(DefaultName); } }
        [NotMapped] public bool HasModifiers { get; set; }
        /// <summary>
        /// A shallow MemberwiseClone. Every field is a string, bool, number or date, so reassigning
        /// a property on the copy never changes the original.
        /// </summary>
        public Item Clone() { return (Item)MemberwiseClone(); }
    }
}
