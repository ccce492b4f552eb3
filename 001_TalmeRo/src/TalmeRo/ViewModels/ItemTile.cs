/*
 * Wraps one Item for display binding, passing its fields through as read-only properties, with a
 * few inverted or derived flags and a letter-tile brush.
 */
using System.Windows.Media;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.ViewModels
{
    /// <summary>
    /// 품목 타일. 이미지가 없으면 글자타일을 쓴다 — 배경은 <see cref="ThemeColors.Initials"/>의 색이다.
    /// </summary>
    public class ItemTile
    {
        public ItemTile(Item item)
        {
            Item = item;
            // Item must not be null, since item.Id is read here; the brush is computed once, so it
            // reflects the theme at construction.
            InitialsBrush = ThemeColors.Initials(item.Id);
        }

        public Item Item { get; }
        public string Id => Item.Id;
        public string Name => Item.DefaultName;
        public string Code => Item.Code;
        public bool HasCode => !string.IsNullOrEmpty(Item.Code);
        public decimal Price => Item.BasePrice;
        public string Image => Item.ImageSmallUrl;
        public bool HasImage => !string.IsNullOrEmpty(Item.ImageSmallUrl);
        public string Initials => Item.Initials;
        public Brush InitialsBrush { get; }
        /// <summary>
        /// Both flags invert the model: unavailable means sold out, inactive means hidden.
        /// </summary>
        public bool IsSoldOut => !Item.IsAvailable;
        public bool IsHidden => !Item.IsActive;
        public string CategoryName => Item.CategoryName;
        public bool IsSpicy => Item.IsSpicy;
        public bool IsBestSeller => Item.IsBestSeller;
        public bool IsRecommended => Item.IsRecommended;
        public bool HasModifiers => Item.HasModifiers;
        public string Description => Item.DefaultDescription;
    }
}
