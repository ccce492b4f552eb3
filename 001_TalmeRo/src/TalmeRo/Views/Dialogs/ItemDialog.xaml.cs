/*
 * Edits a copy of an item and keeps its photo files in step with the choices made in the dialog.
 * The constructor fills the controls, the category list and one checkbox per active modifier
 * group. For new items it also suggests a code, and OnCategoryChanged refreshes that suggestion
 * until the user types a code. A chosen photo is imported to disk at once in two sizes and tracked
 * in _newLarge/_newSmall. Those files are deleted when replaced, removed, or left behind by a
 * close without acceptance. OnSave writes the controls back into the copy and saves it with the
 * checked group ids; only after that succeeds are the original photo files deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarraRia.Core.Imaging;
using GarraRia.Core.Models;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>New item, or an edit of any item on the card. Keeps the photo in step with what was chosen here,
    /// until save: a photo added and then abandoned must not be left lying in the pictures folder.</summary>
    public partial class ItemDialog : DialogWindow
    {
        /// <summary>
        /// Only this clone is written to; the item passed in is only read, so cancelling leaves it
        /// as it was.
        /// </summary>
        private readonly Item _edit;
        private readonly bool _isNew;
        /// <summary>
        /// The original photo paths are kept aside so they can be deleted after a save that
        /// replaced or removed the photo.
        /// </summary>
        private readonly string _originalLarge;
        private readonly string _originalSmall;

        /// <summary>
        /// Paths of images imported during this dialog and not yet saved; null while nothing has
        /// been imported.
        /// </summary>
        private string _newLarge;
        private string _newSmall;
        /// <summary>
        /// Set by Remove and cleared by a later Choose; with _newLarge it decides whether save
        /// clears or replaces the item's image paths.
        /// </summary>
        private bool _removePhoto;
        /// <summary>
        /// _codeEdited records any code change not made while _suggesting is set, so programmatic
        /// suggestions are never mistaken for typing.
        /// </summary>
        private bool _codeEdited;
        private bool _suggesting;

        public ItemDialog(Item item, string defaultCategoryId = null)
        {
            InitializeComponent();
            // An item without a name counts as new, which decides the title, the code suggestion
            // and whether attached groups are loaded.
            _isNew = string.IsNullOrEmpty(item.DefaultName);
            _edit = item.Clone();
            if (_isNew && defaultCategoryId != null) _edit.CategoryId = defaultCategoryId;
            _originalLarge = item.ImageLargeUrl;
            _originalSmall = item.ImageSmallUrl;

            Title = Loc.T(_isNew ? "Menu.AddItem" : "Menu.EditItem");

            var menu = AppHost.Services.Menu;
            // The first choice, with an empty Id, stands for no category; save and
            // OnCategoryChanged turn "" back into null.
            var categories = new List<CategoryChoice> { new CategoryChoice { Id = "", Name = Loc.T("Menu.NoCategory") } };
            categories.AddRange(menu.Categories(includeInactive: true).Select(c => new CategoryChoice { Id = c.Id, Name = c.DefaultName }));
            CategoryBox.ItemsSource = categories;
            CategoryBox.SelectedValue = _edit.CategoryId ?? "";

            // A stored code is kept as is; with no code, a new item gets a suggestion and an
            // existing one starts empty.
            CodeBox.Text = _edit.Code ?? (_isNew ? menu.SuggestItemCode(_edit.CategoryId) : "");
            // Attached after the code is first filled, so the initial suggestion does not set
            // _codeEdited.
            CodeBox.TextChanged += (s, e) => { if (!_suggesting) _codeEdited = true; };
            // Subscribed after SelectedValue is set above, so loading the item's category does not
            // trigger a renumber.
            CategoryBox.SelectionChanged += OnCategoryChanged;

            NameBox.Text = _edit.DefaultName;
            PriceBox.Value = _edit.BasePrice;
            DescriptionBox.Text = _edit.DefaultDescription;
            RecommendedBox.IsChecked = _edit.IsRecommended;
            BestSellerBox.IsChecked = _edit.IsBestSeller;
            SpicyBox.IsChecked = _edit.IsSpicy;
            VegetarianBox.IsChecked = _edit.IsVegetarian;
            VeganBox.IsChecked = _edit.IsVegan;
            GlutenFreeBox.IsChecked = _edit.IsGlutenFree;
            AvailableBox.IsChecked = _edit.IsAvailable;
            ActiveBox.IsChecked = _edit.IsActive;

            // New items have no group links yet; an edit loads the ids already attached.
            var attached = _isNew ? new List<string>() : menu.ItemGroupIds(_edit.Id);
            // Only active groups get a checkbox, and Tag carries the group id that OnSave reads
            // back.
            foreach (var group in menu.ModifierGroups(includeInactive: false))
            {
                GroupChecks.Children.Add(new CheckBox
                {
                    Content = group.Name,
                    Tag = group.Id,
                    IsChecked = attached.Contains(group.Id),
                    Margin = new Thickness(0, 0, 18, 6)
                });
            }
            NoGroupsText.Visibility = GroupChecks.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            UpdatePhoto();
        }

        private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isNew || _codeEdited) return;   // never renumber behind a number already typed
            var category = CategoryBox.SelectedValue as string;
            _suggesting = true;
            // A suggestion of null shows as an empty code rather than leaving the old one.
            CodeBox.Text = AppHost.Services.Menu.SuggestItemCode(string.IsNullOrEmpty(category) ? null : category) ?? "";
            _suggesting = false;
        }

        // Only digits make a code: anything else is refused as it is typed.
        private void OnCodeInput(object sender, TextCompositionEventArgs e)
        {
            // If any character is not a digit, the whole input is refused, not just that
            // character.
            e.Handled = e.Text.Any(c => c < '0' || c > '9');
        }

        /// <summary>The thumbnail when there is one, the name's initials where there is none.</summary>
        private void UpdatePhoto()
        {
            // Removal hides every photo; otherwise a newly chosen thumbnail wins over the
            // original, e.g. new null and original "a.jpg" shows "a.jpg".
            var small = _removePhoto ? null : _newSmall ?? _originalSmall;
            Photo.Source = (ImageSource)new ImagePathConverter().Convert(small, typeof(ImageSource), "340", System.Globalization.CultureInfo.InvariantCulture);
            // When the converter gives no image, initials are shown instead and Remove is
            // disabled.
            var has = Photo.Source != null;
            InitialsText.Text = has ? "" : Initials.Of(NameBox.Text);
            InitialsText.Foreground = ViewModels.ThemeColors.Initials(_edit.Id);
            RemovePhotoButton.IsEnabled = has;
        }

        // One image, stored in two sizes.
        private void OnChoosePhoto(object sender, RoutedEventArgs e)
        {
            var path = FileDialogs.OpenFile("Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*");
            if (path == null) return;

            try
            {
                // Import comes before Delete, so a file that fails to import leaves the previous
                // choice in place; element 0 is the large path and 1 the small.
                var saved = ItemImages.Import(path, _edit.Id);
                // Only images imported in this dialog are deleted here; the originals stay until a
                // save succeeds.
                ItemImages.Delete(_newLarge, _newSmall);
                _newLarge = saved[0];
                _newSmall = saved[1];
                _removePhoto = false;
                UpdatePhoto();
            }
            catch (InvalidOperationException)
            {
                Prompt.Error(Loc.T("Menu.NotAnImage"));
            }
        }

        private void OnRemovePhoto(object sender, RoutedEventArgs e)
        {
            // Session imports are deleted at once, but the originals are only flagged through
            // _removePhoto.
            ItemImages.Delete(_newLarge, _newSmall);
            _newLarge = _newSmall = null;
            _removePhoto = true;
            UpdatePhoto();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            _edit.DefaultName = NameBox.Text;
            _edit.Code = CodeBox.Text;
            _edit.CategoryId = string.IsNullOrEmpty(CategoryBox.SelectedValue as string) ? null : (string)CategoryBox.SelectedValue;
            // An empty price box is saved as 0.
            _edit.BasePrice = PriceBox.Value ?? 0;
            _edit.DefaultDescription = DescriptionBox.Text;
            _edit.IsRecommended = RecommendedBox.IsChecked == true;
            _edit.IsBestSeller = BestSellerBox.IsChecked == true;
            _edit.IsSpicy = SpicyBox.IsChecked == true;
            _edit.IsVegetarian = VegetarianBox.IsChecked == true;
            _edit.IsVegan = VeganBox.IsChecked == true;
            _edit.IsGlutenFree = GlutenFreeBox.IsChecked == true;
            _edit.IsAvailable = AvailableBox.IsChecked == true;
            _edit.IsActive = ActiveBox.IsChecked == true;
            // A new photo takes precedence over removal; with neither, the item keeps its existing
            // image paths.
            if (_newLarge != null) { _edit.ImageLargeUrl = _newLarge; _edit.ImageSmallUrl = _newSmall; }
            else if (_removePhoto) { _edit.ImageLargeUrl = null; _edit.ImageSmallUrl = null; }

            var groups = GroupChecks.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();

            // On a failed save the dialog stays open and the new images stay on disk for another
            // try.
            if (!Prompt.Try(() => AppHost.Services.Menu.SaveItem(_edit, groups))) return;

            // Only once the save stood: until then `_originalSmall` may be all the menu has to show, and only now
            // that is no longer true of the photos the item used to have.
            if (_newLarge != null || _removePhoto) ItemImages.Delete(_originalLarge, _originalSmall);
            Accept();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Any close without DialogResult true, such as cancel or the title bar, deletes this
            // session's imports.
            if (DialogResult != true) ItemImages.Delete(_newLarge, _newSmall);
        }

        private class CategoryChoice
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    }
}
