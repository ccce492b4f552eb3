/*
 * Builds the rows for the category and option-group lists in menu editing. CategoryRow takes its
 * brushes and icon from a CategoryTile built from the same category and index, so a list row looks
 * like the matching tile. GroupRow turns the group's options into name and price-text pairs, and
 * its selection-type text covers the single and multiple cases.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.ViewModels
{
    /// <summary>카테고리 목록의 행. 배경색·아이콘은 카테고리 타일과 같다.</summary>
    public class CategoryRow
    {
        public CategoryRow(Category category, int index)
        {
            Category = category;
            // The category and its index go through the tile's own construction, so the row cannot
            // drift from the tile's colours or icon.
            var tile = new CategoryTile(category, index);
            Background = tile.Background;
            Foreground = tile.Foreground;
            Icon = tile.Icon;
        }

        public Category Category { get; }
        public string Name => Category.DefaultName;
        public Brush Background { get; }
        public Brush Foreground { get; }
        public Geometry Icon { get; }
        public string CountText => Loc.F("Menu.ItemCount", Category.ItemCount);
    }

    /// <summary>옵션 그룹 목록의 행.</summary>
    public class GroupRow
    {
        public GroupRow(ModifierGroup group)
        {
            Group = group;
            // The options are copied into a list here, so options added to or removed from the
            // group later do not show in this row.
            Options = group.Options.Select(o => new OptionRowView
            {
                Name = o.Name,
                PriceText = o.PriceAdjustment == 0 ? "" : (o.PriceAdjustment > 0 ? "+" : "") + Loc.Money(o.PriceAdjustment),
            }).ToList();
        }

        public ModifierGroup Group { get; }
        public string Name => Group.Name;
        public bool IsRequired => Group.IsRequired;

        /// <summary>
        /// Three cases: single select, multiple with no limit when MaxSelections is null, or
        /// multiple up to MaxSelections (for example "up to 3").
        /// </summary>
        public string TypeText => Group.IsMultiple
            ? (Group.MaxSelections == null ? Loc.T("Menu.SelectMultiple") : Loc.F("Menu.MultipleUpTo", Group.MaxSelections.Value))
            : Loc.T("Menu.SelectSingle");

        public List<OptionRowView> Options { get; }
    }

    public class OptionRowView
    {
        public string Name { get; set; }
        public string PriceText { get; set; }
    }
}
