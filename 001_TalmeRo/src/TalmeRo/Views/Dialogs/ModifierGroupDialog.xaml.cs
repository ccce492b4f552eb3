/*
 * Edits a ModifierGroup in place. The constructor copies the group's name, selection type,
 * required flag, maximum and options into the controls and into an observable list of OptionRow
 * items bound to OptionList. The add and remove handlers edit that list, and it is never left
 * empty. On save, the control values are written back onto the same group object, rows with blank
 * names are dropped, and the group goes to the menu service; the dialog accepts only if that call
 * succeeds.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs;

/// <summary>
/// Create or edit a modifier group and its options (manager only).
/// </summary>
public partial class ModifierGroupDialog : DialogWindow
{
    public class OptionRow : BindableBase
    {
        private string _name = null!;
        private decimal? _price;
        private bool _isDefault;

        public string? Id { get; set; }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public decimal? Price { get => _price; set => SetProperty(ref _price, value); }
        public bool IsDefault { get => _isDefault; set => SetProperty(ref _isDefault, value); }
    }

    private readonly ModifierGroup _edit;
    private readonly ObservableCollection<OptionRow> _options = new();

    public ModifierGroupDialog(ModifierGroup group)
    {
        InitializeComponent();
        _edit = group;
        Title = Loc.T(string.IsNullOrEmpty(group.Name) ? "Menu.AddGroup" : "Menu.EditGroup");

        NameBox.Text = group.Name;
        MultipleRadio.IsChecked = group.IsMultiple;
        SingleRadio.IsChecked = !group.IsMultiple;
        RequiredBox.IsChecked = group.IsRequired;
        // A missing maximum shows as 0, and OnSave turns 0 back into null.
        MaxBox.Value = group.MaxSelections ?? 0;

        foreach (var o in group.Options)
            _options.Add(new OptionRow { Id = o.Id, Name = o.Name, Price = o.PriceAdjustment, IsDefault = o.IsDefault });

        // Adds a blank row so a new group starts with one option to fill in.
        if (_options.Count == 0) _options.Add(new OptionRow());
        OptionList.ItemsSource = _options;
        // Sets MaxPanel's first visibility from the radio state just loaded.
        OnType(null, null);
    }

    private void OnType(object? sender, RoutedEventArgs? e)
        => MaxPanel.Visibility = MultipleRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void OnAddOption(object sender, RoutedEventArgs e) => _options.Add(new OptionRow());

    private void OnRemoveOption(object sender, RoutedEventArgs e)
    {
        // Each remove button's DataContext is the row it belongs to.
        _options.Remove((OptionRow)((FrameworkElement)sender).DataContext);
        if (_options.Count == 0) _options.Add(new OptionRow());
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        _edit.Name = NameBox.Text;
        _edit.SelectionType = MultipleRadio.IsChecked == true
            ? "MULTIPLE"
            : "SINGLE";
        _edit.IsRequired = RequiredBox.IsChecked == true;

        var max = (int)(MaxBox.Value ?? 0);
        _edit.MaxSelections = _edit.IsMultiple && max > 0 ? max : null;

        // A single-choice group keeps at most its first default.
        var defaults = _options.Where(o => o.IsDefault).ToList();
        // The defaults are cleared on the rows themselves. For example, if rows 2 and 4 are
        // defaults, row 4 is unchecked.
        if (!_edit.IsMultiple && defaults.Count > 1)
            foreach (var d in defaults.Skip(1)) d.IsDefault = false;

        // A null price is saved as 0.
        _edit.Options = _options
            .Where(o => !string.IsNullOrWhiteSpace(o.Name))
            .Select(o => new ModifierOption
            {
                Id = o.Id,
                GroupId = _edit.Id,
                Name = o.Name,
                PriceAdjustment = o.Price ?? 0,
                IsDefault = o.IsDefault
            })
            .ToList();

        if (Prompt.Try(() => AppHost.Services.Menu.SaveModifierGroup(_edit))) Accept();
    }
}
