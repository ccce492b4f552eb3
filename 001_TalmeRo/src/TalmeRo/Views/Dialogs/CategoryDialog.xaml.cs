/*
 * Edits a copy of a category, and this code never writes to the category passed in. The
 * constructor copies the fields, fills the name and code boxes, loads the icon list from
 * IconNames.Choices and the colour list from Palette, and then draws the preview. OnPreview
 * redraws the badge, and the constructor and every name change call it. OnSave writes the controls
 * back onto the copy and hands it to the menu service.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarraRia.Core.Models;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;

namespace GarraRia.Views.Dialogs
{
	/// <summary>
	/// A category's icon is chosen from a named set and its badge colour from the palette below.
	/// </summary>
	public partial class CategoryDialog : DialogWindow
	{
		private readonly Category _edit;

		/// <summary>
		/// Badge background colours offered for a category.
		/// </summary>
		public static readonly string[] Palette = {
			"#FFF7ED", "#F0FDF4", "#FEFCE8", "#EFF6FF", "#F5F3FF", "#FEF2F2",
			"#FFB3B3", "#FFD8B3", "#D4EDDA", "#B3E5E0", "#B3D9E6", "#C7D2FE", "#E5E7EB"
		};

		public CategoryDialog(Category category)
		{
			InitializeComponent();
			// This is a field-by-field copy, so a Category field not listed here keeps whatever a
			// new Category gives it.
			_edit = new Category
			{
				Id = category.Id, MerchantId = category.MerchantId, Code = category.Code,
				DefaultName = category.DefaultName, DefaultDescription = category.DefaultDescription,
				ImageUrl = category.ImageUrl, IconName = category.IconName,
				IconBackgroundColor = category.IconBackgroundColor,
				SortOrder = category.SortOrder, IsActive = category.IsActive, CreatedAt = category.CreatedAt
			};
			Title = Loc.T(string.IsNullOrEmpty(category.DefaultName) ? "Menu.AddCategory" : "Menu.EditCategory");

			NameBox.Text = _edit.DefaultName;
			CodeBox.Text = _edit.Code ?? "";
			NameBox.TextChanged += (s, e) => OnPreview(null, null);

			Icons.ItemsSource = IconNames.Choices.Select(n => new IconChoice
			{
				Name = n, Geometry = IconNames.Resolve(n)
			}).ToList();
			// A null icon name falls back to "utensils-crossed". If the name is not among the
			// choices, index 1 is selected.
			var iconIndex = System.Array.IndexOf(IconNames.Choices, _edit.IconName ?? "utensils-crossed");
			Icons.SelectedIndex = iconIndex >= 0 ? iconIndex : 1;

			Colors.ItemsSource = Palette;
			// The stored colour is upper-cased before matching, so "#fff7ed" selects "#FFF7ED". A
			// null or unlisted colour selects the first entry.
			var colorIndex = System.Array.IndexOf(Palette, (_edit.IconBackgroundColor ?? Palette[0]).ToUpperInvariant());
			Colors.SelectedIndex = colorIndex >= 0 ? colorIndex : 0;
			OnPreview(null, null);
		}

		private void OnPreview(object sender, SelectionChangedEventArgs e)
		{
			if (PreviewBadge == null || Icons.SelectedItem == null || Colors.SelectedItem == null) return;
			PreviewBadge.Background = ThemeColors.PaletteBackground((string)Colors.SelectedItem);
			PreviewIcon.Data = ((IconChoice)Icons.SelectedItem).Geometry;
			// The icon ink follows the theme resource rather than a hardcoded colour.
			PreviewIcon.SetResourceReference(Control.ForegroundProperty, "Brush.TextSecondary");
			PreviewName.Text = string.IsNullOrWhiteSpace(NameBox.Text) ? Loc.T("Menu.CategoryName") : NameBox.Text;
		}

		private void OnCodeInput(object sender, TextCompositionEventArgs e)
		{
			// Blocks the whole input when any character falls outside 0–9, so typing "1a" is
			// rejected as one unit.
			e.Handled = e.Text.Any(c => c < '0' || c > '9');
		}

		private void OnSave(object sender, RoutedEventArgs e)
		{
			_edit.DefaultName = NameBox.Text;
			_edit.Code = CodeBox.Text;
			_edit.IconName = (Icons.SelectedItem as IconChoice)?.Name;
			_edit.IconBackgroundColor = Colors.SelectedItem as string;
			// A false result from Prompt.Try keeps the dialog open, with the edits still in the
			// controls.
			if (!Prompt.Try(() => AppHost.Services.Menu.SaveCategory(_edit))) return;
			Accept();
		}

		public class IconChoice
		{
			public string Name { get; set; }
			public Geometry Geometry { get; set; }
		}
	}
}
