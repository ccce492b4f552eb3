/*
 * Manages the menu in three tabs: items, categories and modifier groups. _tab picks the visible
 * view and which loader runs, and Load refetches the categories before redrawing the tab. On the
 * items tab, category chips and the search box filter one list fetched in full. Edits that can
 * change categories call Load, and edits to items or groups reload only their own tab.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Pages
{
    public partial class MenuPage : PageBase
    {
        /// <summary>
        /// Holds one of the three literal values below; ShowTab and OnAdd compare against these
        /// exact strings.
        /// </summary>
        private string _tab = "items";  // items | categories | modifiers
        /// <summary>
        /// Otherwise it holds a category Id, compared against Item.CategoryId.
        /// </summary>
        private string _categoryFilter;  // null = all, "" = no category
        private List<Category> _categories = new List<Category>();

        public MenuPage()
        {
            InitializeComponent();
        }

        public override void OnNavigatedTo() => Load();

        private void Load()
        {
            // Cached here because both the items chips and the categories tab read it, so any
            // category change must go through Load.
            _categories = AppHost.Services.Menu.Categories(true);
            ShowTab();
        }

        private void OnTab(object sender, RoutedEventArgs e)
        {
            _tab = ItemsTab.IsChecked == true ? "items" : CategoriesTab.IsChecked == true ? "categories" : "modifiers";
            ShowTab();
        }

        private void ShowTab()
        {
            ItemsView.Visibility = _tab == "items" ? Visibility.Visible : Visibility.Collapsed;
            CategoriesView.Visibility = _tab == "categories" ? Visibility.Visible : Visibility.Collapsed;
            ModifiersView.Visibility = _tab == "modifiers" ? Visibility.Visible : Visibility.Collapsed;
            // Hidden instead of Collapsed keeps the search box's space in the layout on the other
            // tabs.
            SearchBox.Visibility = _tab == "items" ? Visibility.Visible : Visibility.Hidden;
            AddButton.Content = Loc.T(_tab == "items" ? "Menu.AddItem" : _tab == "categories" ? "Menu.AddCategory" : "Menu.AddGroup");
            switch (_tab)
            {
                case "items": LoadItems(); break;
                case "categories": LoadCategories(); break;
                default: LoadGroups(); break;
            }
        }

        // ---------------------------------------------------------------- items

        private void LoadItems()
        {
            // The chips are rebuilt on each load, so a renamed or moved category shows up at once.
            CategoryFilter.Children.Clear();
            AddChip(Loc.T("Menu.AllCategories"), null);
            foreach (var category in _categories) AddChip(category.DefaultName, category.Id);
            var all = AppHost.Services.Menu.Items(null, null, false);
            // The "no category" chip appears only while at least one item has a null CategoryId.
            if (all.Any(i => i.CategoryId == null)) AddChip(Loc.T("Menu.NoCategory"), "");

            var query = SearchBox.Text.Trim();
            var items = all
                .Where(i => _categoryFilter == null || i.CategoryId == (_categoryFilter == "" ? null : _categoryFilter))
                .Where(i => query.Length == 0 || i.DefaultName.ContainsIgnoreCase(query) || (i.DefaultDescription ?? "").ContainsIgnoreCase(query))
                .ToList();
            ItemList.ItemsSource = items.Select(i => new ItemTile(i)).ToList();
            ItemsEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddChip(string text, string value)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("Segment"), GroupName = "MenuCategory", Content = text,
                IsChecked = _categoryFilter == value
            };
            // Each chip's closure captures its own value, and the reload it starts rebuilds every
            // chip with the new checked state.
            button.Click += (s, e) => { _categoryFilter = value; LoadItems(); };
            CategoryFilter.Children.Add(button);
        }

        /// <summary>
        /// The IsLoaded check skips filtering before the page has loaded, and other tabs ignore the
        /// text.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e) { if (_tab == "items" && IsLoaded) LoadItems(); }

        private void OnEditItem(object sender, RoutedEventArgs e)
        {
            var tile = (ItemTile)((FrameworkElement)sender).DataContext;
            if (new ItemDialog(tile.Item, null) { Owner = MainWindow.Current }.ShowModal()) LoadItems();
        }

        private void OnToggleSoldOut(object sender, RoutedEventArgs e)
        {
            var tile = (ItemTile)((FrameworkElement)sender).DataContext;
            // Flips the availability: an available item becomes sold out, and a sold-out item
            // becomes available.
            AppHost.Services.Menu.SetItemAvailable(tile.Id, !tile.Item.IsAvailable);
            // The message key comes from tile.Item.IsAvailable: when true, the sold-out text is
            // shown.
            Toast.Show(Loc.F(tile.Item.IsAvailable ? "Menu.MarkedSoldOut" : "Menu.MarkedAvailable", tile.Name), ToastKind.Info);
            LoadItems();
        }

        private void OnDeleteItem(object sender, RoutedEventArgs e)
        {
            var tile = (ItemTile)((FrameworkElement)sender).DataContext;
            if (!Prompt.Confirm(Loc.F("Menu.DeleteItemConfirm", tile.Name), Loc.T("Menu.DeleteItem"), true, Loc.T("Common.Delete"))) return;
            if (Prompt.Try(() => AppHost.Services.Menu.DeleteItem(tile.Id)))
            {
                // The item's images are removed only after the item delete succeeds.
                ItemImages.Delete(tile.Item.ImageLargeUrl, tile.Item.ImageSmallUrl);
                LoadItems();
            }
        }

        // ----------------------------------------------------------- categories

        private void LoadCategories()
        {
            // Each row also gets its index in _categories.
            CategoryList.ItemsSource = _categories.Select((c, i) => new CategoryRow(c, i)).ToList();
            CategoriesEmpty.Visibility = _categories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static Category CategoryOf(object sender) => ((CategoryRow)((FrameworkElement)sender).DataContext).Category;

        private void OnEditCategory(object sender, RoutedEventArgs e)
        {
            // A full Load is needed because the cached _categories and the item chips depend on
            // categories.
            if (new CategoryDialog(CategoryOf(sender)) { Owner = MainWindow.Current }.ShowModal()) Load();
        }

        private void OnCategoryUp(object sender, RoutedEventArgs e) => MoveCategory(CategoryOf(sender), -1);
        private void OnCategoryDown(object sender, RoutedEventArgs e) => MoveCategory(CategoryOf(sender), 1);

        /// <summary>
        /// The direction is -1 for up and 1 for down; Load refetches so the new order shows.
        /// </summary>
        private void MoveCategory(Category category, int direction)
        {
            AppHost.Services.Menu.MoveCategory(category.Id, direction);
            Load();
        }

        private void OnDeleteCategory(object sender, RoutedEventArgs e)
        {
            var category = CategoryOf(sender);
            if (!Prompt.Confirm(Loc.F("Menu.DeleteCategoryConfirm", category.DefaultName), Loc.T("Menu.DeleteCategory"), true, Loc.T("Common.Delete"))) return;
            if (Prompt.Try(() => AppHost.Services.Menu.DeleteCategory(category.Id))) Load();
        }

        // ---------------------------------------------------------- modifiers

        private void LoadGroups()
        {
            var groups = AppHost.Services.Menu.ModifierGroups(true);
            GroupList.ItemsSource = groups.Select(g => new GroupRow(g)).ToList();
            GroupsEmpty.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static ModifierGroup GroupOf(object sender) => ((GroupRow)((FrameworkElement)sender).DataContext).Group;

        private void OnEditGroup(object sender, RoutedEventArgs e)
        {
            // Groups don't touch _categories, so only the group list reloads.
            if (new ModifierGroupDialog(GroupOf(sender)) { Owner = MainWindow.Current }.ShowModal()) LoadGroups();
        }

        private void OnDeleteGroup(object sender, RoutedEventArgs e)
        {
            var group = GroupOf(sender);
            if (!Prompt.Confirm(Loc.F("Menu.DeleteGroupConfirm", group.Name), Loc.T("Menu.DeleteGroup"), true, Loc.T("Common.Delete"))) return;
            if (Prompt.Try(() => AppHost.Services.Menu.DeleteModifierGroup(group.Id))) LoadGroups();
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            bool added;
            switch (_tab)
            {
                case "items":
                    // A new item starts in the selected chip's category; the "all" and "no
                    // category" chips (null and "") both give null.
                    added = new ItemDialog(new Item(), string.IsNullOrEmpty(_categoryFilter) ? null : _categoryFilter)
                    { Owner = MainWindow.Current }.ShowModal();
                    break;
                case "categories":
                    added = new CategoryDialog(new Category()) { Owner = MainWindow.Current }.ShowModal();
                    break;
                default:
                    added = new ModifierGroupDialog(new ModifierGroup()) { Owner = MainWindow.Current }.ShowModal();
                    break;
            }
            // A full Load refreshes the cached categories as well as the current tab.
            if (added) Load();
        }
    }
}
