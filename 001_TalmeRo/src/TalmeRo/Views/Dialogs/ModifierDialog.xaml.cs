/*
 * Shows a picker for one item's modifier groups, builds a card grid of check or radio buttons per
 * group, and records each group's controls in _controls. The ticked state lives only in those
 * buttons: Chosen reads it back, UnitPrice prices it, and Refresh redraws the quantity and total
 * after every click or quantity change. OnAdd checks each group's minimum in _groups order, then
 * copies the chosen options into Selected and calls Accept. After acceptance, callers read
 * Selected, Quantity and Note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs;

/// <summary>
/// Modifier picker shown when a modified item is added to the order.
/// </summary>
public partial class ModifierDialog : DialogWindow
{
    private readonly Item _item;
    private readonly List<ModifierGroup> _groups;
    /// <summary>
    /// Holds each group's option controls in option order; it is the only way back from a clicked
    /// control to its group, and the source for every selection count.
    /// </summary>
    private readonly Dictionary<ModifierGroup, List<Control>> _controls = new();
    /// <summary>
    /// OnLess and OnMore keep this between 1 and 99.
    /// </summary>
    private int _quantity = 1;

    /// <summary>
    /// Stays empty until OnAdd passes validation.
    /// </summary>
    public List<ModifierOption> Selected { get; private set; } = [];

    public ModifierDialog(Item item, List<ModifierGroup> groups)
    {
        InitializeComponent();
        _item = item;
        _groups = groups;

        Title = item.DefaultName;
        DescriptionText.Text = item.DefaultDescription ?? "";
        DescriptionText.Visibility = string.IsNullOrWhiteSpace(item.DefaultDescription)
            ? Visibility.Collapsed : Visibility.Visible;

        // Every group must be built before Refresh, because UnitPrice reads the controls
        // registered in _controls.
        foreach (var g in groups) Groups.Children.Add(BuildGroup(g));
        Refresh();
    }

    /// <summary>
    /// Each option is a bordered card holding its radio/check button.
    /// </summary>
    private static FrameworkElement OptionCard(Control choice, FrameworkElement content)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(10, 4, 8, 4),
            Margin = new Thickness(0, 0, 8, 8),
            Child = choice
        };

        // The ToggleButton adds another inset for its indicator, so hand it
        // content that already reserves the room.
        choice.MinHeight = 52;
        choice.Cursor = Cursors.Hand;

        if (choice is System.Windows.Controls.Primitives.ToggleButton tb)
        {
            tb.Checked += (_, _) => Highlight();
            tb.Unchecked += (_, _) => Highlight();
        }

        // Keeps the content narrower than the card: a card 200 wide gives content 200 - 21 - 32 =
        // 147, and Math.Max stops a card narrower than 53 from producing a negative width.
        card.SizeChanged += (_, e) =>
            content.Width = Math.Max(0, e.NewSize.Width - 21 - 32);

        // The caller sets IsChecked before this method attaches the handlers, so those earlier
        // Checked events went unheard; this call paints the starting colours.
        Highlight();

        void Highlight()
        {
            // Any control that is not a ToggleButton always shows the unselected brushes.
            var selected = choice is System.Windows.Controls.Primitives.ToggleButton t && t.IsChecked == true;
            card.SetResourceReference(Border.BackgroundProperty,
                selected ? "Brush.AccentSoft" : "Brush.Card");
            card.SetResourceReference(Border.BorderBrushProperty,
                selected ? "Brush.Accent" : "Brush.Border");
        }

        return card;
    }

    private FrameworkElement BuildGroup(ModifierGroup group)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

        // A multiple group with a maximum shows "choose up to" that number, a multiple group
        // without one shows "choose any", and a single-choice group shows "choose one".
        var rule = group.IsMultiple
            ? group.MaxSelections.HasValue ? Loc.F("Modifier.ChooseUpTo", group.MaxSelections.Value) : Loc.T("Modifier.ChooseAny")
            : Loc.T("Modifier.ChooseOne");

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        // "Required" is an error state, so the constraint gets the red wash;
        // "Optional" stays neutral.
        var badge = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(8, 1, 8, 1),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.SetResourceReference(Border.BackgroundProperty,
            group.IsRequired ? "Brush.DangerSoft" : "Brush.Muted");
        var badgeText = new TextBlock
        {
            Text = Loc.T(group.IsRequired ? "Modifier.Required" : "Modifier.Optional"),
            FontSize = 12,
            FontWeight = FontWeights.Medium
        };
        badgeText.SetResourceReference(TextBlock.ForegroundProperty,
            group.IsRequired ? "Brush.DangerText" : "Brush.TextMuted");
        badge.Child = badgeText;

        var nameText = new TextBlock
        {
            Text = group.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        };
        var ruleText = new TextBlock
        {
            Text = rule,
            Style = (Style)FindResource("Hint"),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(nameText);
        left.Children.Add(badge);
        left.Children.Add(ruleText);

        header.Children.Add(left);
        panel.Children.Add(header);

        var controls = new List<Control>();

        // Options run in a three-column grid.
        const int columns = 3;
        // The grid's right margin of -8 cancels the 8-pixel right margin each card carries, so the
        // last column lines up with the header.
        var optionGrid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = columns,
            Margin = new Thickness(0, 0, -8, 0)
        };
        panel.Children.Add(optionGrid);

        foreach (var option in group.Options)
        {
            // A zero adjustment yields an empty string, so no price line is added below; a
            // positive one gets an explicit "+".
            var adj = option.PriceAdjustment == 0 ? "" :
                (option.PriceAdjustment > 0 ? "+" : "") + Loc.Money(option.PriceAdjustment);

            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock
            {
                Text = option.Name,
                FontWeight = FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (adj.Length > 0)
            {
                var price = new TextBlock { Text = adj, FontSize = 13, FontWeight = FontWeights.SemiBold };
                price.SetResourceReference(TextBlock.ForegroundProperty, "Brush.AccentText");
                content.Children.Add(price);
            }

            Control choice;
            if (group.IsMultiple)
            {
                var check = new CheckBox { Content = content, Tag = option, IsChecked = option.IsDefault };
                check.Click += OnOptionClick;
                choice = check;
            }
            else
            {
                // Radios sharing a GroupName exclude one another, which makes each group a
                // single-choice set.
                var radio = new RadioButton { Content = content, Tag = option, GroupName = group.Id, IsChecked = option.IsDefault };
                radio.Click += OnOptionClick;
                choice = radio;
            }
            controls.Add(choice);
            optionGrid.Children.Add(OptionCard(choice, content));
        }

        // A required single-choice group must not start with nothing ticked,
        // so the first option is picked when no default is set.
        if (!group.IsMultiple && group.IsRequired && controls.Count > 0
            && controls.OfType<RadioButton>().All(r => r.IsChecked != true))
        {
            ((RadioButton)controls[0]).IsChecked = true;
        }

        _controls[group] = controls;
        return panel;
    }

    private IEnumerable<ModifierOption> Chosen()
        => _controls.Values.SelectMany(l => l)
            .Where(c => c is ToggleButton { IsChecked: true })
            .Select(c => (ModifierOption)c.Tag);

    private void OnOptionClick(object sender, RoutedEventArgs e)
    {
        var control = (Control)sender;
        // Each control is registered in exactly one group's list, so this linear search finds its
        // owning group.
        var group = _controls.First(kv => kv.Value.Contains(control)).Key;

        // Single-choice groups manage themselves via radio buttons.
        if (group.IsMultiple && group.MaxSelections.HasValue)
        {
            // Click fires after the box has toggled, so the count already includes the new tick.
            // With a maximum of 2 and two boxes ticked, a third click counts 3 > 2 and is undone.
            if (((ToggleButton)control).IsChecked == true
                && _controls[group].Count(c => ((ToggleButton)c).IsChecked == true) > group.MaxSelections.Value)
            {
                ((ToggleButton)control).IsChecked = false;
            }
        }

        Refresh();
    }

    private void Refresh()
    {
        QuantityText.Text = _quantity.ToString();
        // The button shows the line total, for example a unit price of 4.50 at quantity 3 shows
        // 13.50.
        AddButton.Content = Loc.F("Order.AddToOrder", Loc.Money(UnitPrice * _quantity));
        // Any change hides a validation message left over from an earlier failed Add.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void OnLess(object sender, RoutedEventArgs e) { if (_quantity > 1) _quantity--; Refresh(); }
    private void OnMore(object sender, RoutedEventArgs e) { if (_quantity < 99) _quantity++; Refresh(); }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        foreach (var g in _groups)
        {
            // A required group needs at least one tick even when MinSelections is 0; a required
            // group with MinSelections 2 needs 2; an optional group needs exactly MinSelections.
            // The first group that falls short shows its error and stops the add.
            var count = _controls[g].Count(c => ((ToggleButton)c).IsChecked == true);
            var min = g.IsRequired ? Math.Max(1, g.MinSelections) : g.MinSelections;

            if (count < min)
            {
                ErrorText.Text = Loc.F("Modifier.MinError", g.Name, min);
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
        }

        // Selected is filled only after every group has passed, so a failed add leaves it empty.
        Selected = Chosen().ToList();
        Accept();
    }

    public int Quantity => _quantity;
    public string? Note => NoteBox.Text.NullIfBlank();

    /// <summary>
    /// Recomputed from the controls on every read: a base of 8.00 with options of +1.50 and -0.50
    /// gives 9.00 before Money.Round.
    /// </summary>
    public decimal UnitPrice =>
        Money.Round(_item.BasePrice + Chosen().Sum(o => o.PriceAdjustment));
}
