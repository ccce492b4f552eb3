/*
 * Drives a point-of-sale ordering page. It builds category and item tiles from the menu service,
 * filters them by category or search text, and collects chosen items into an observable cart.
 * Every add, remove or clear on that cart runs UpdateCart, which recomputes the totals, the count
 * badge and the customer display. Items reach the cart from a tile click, the code pad dialog or
 * Enter in the search box, and all three go through TryOrder, which opens the modifier dialog when
 * needed. The table or takeout choice lives in _tableId, _tableName and _takeout; RefreshTable
 * redraws it, and Send requires it before it submits the cart, prints to the kitchen and
 * optionally starts payment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using GarraRia.Devices;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Pages;

public partial class OrderPage
{
    /// <summary>
    /// Adding, removing or clearing lines raises CollectionChanged and so runs UpdateCart, but
    /// changing the quantity or note of an existing line does not. Every path that edits a line in
    /// place therefore calls UpdateCart itself or ends with a Remove.
    /// </summary>
    private readonly ObservableCollection<CartLine> _cart = new();
    /// <summary>
    /// Null means no category filter. An empty string selects items whose CategoryId is null, and
    /// any other value is a category id (see ShowItems).
    /// </summary>
    private string? _categoryId;
    private string? _tableId, _tableName;
    /// <summary>
    /// _loading is set while LoadMenu swaps the category tiles. The SelectionChanged events this
    /// causes then don't refilter half-built data, and ShowItems runs once at the end.
    /// </summary>
    private bool _takeout, _loading;
    /// <summary>
    /// Starts as null, so the first LoadMenu always rebuilds, because MenuSignature never returns
    /// null.
    /// </summary>
    private string? _menuSignature;
    private bool _narrow;
    private List<ItemTile> _items = new();

    public OrderPage()
    {
        InitializeComponent();
        CartList.ItemsSource = _cart;
        _cart.CollectionChanged += (_, _) => UpdateCart();
        SearchBox.PreviewKeyDown += OnSearchKey;
        // the cart column widens on large displays so receipt details aren't tiny;
        // below the threshold the table button drops its label and keeps only the chevron
        SizeChanged += (_, e) =>
        {
            // For example, a width of 1024 gives a 340-wide cart column and 1280 gives 400. The
            // width is set on every resize, but the table button is rebuilt only when the width
            // crosses 1100.
            var narrow = e.NewSize.Width < 1100;
            CartColumn.Width = new System.Windows.GridLength(narrow ? 340 : 400);
            if (narrow == _narrow) return;
            _narrow = narrow;
            RefreshTable();
        };
    }

    public override void OnNavigatedTo()
    {
        LoadMenu();
        RefreshTable();
        // Focus is queued at Input priority, so it runs after the higher-priority layout and
        // render work that the navigation has already queued.
        Dispatcher.BeginInvoke(() => SearchBox.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    // Reloads every time the page is shown, but only repaints the menu UI when the displayed data actually changed.
    private void LoadMenu()
    {
        var svc = AppHost.Services.Menu;
        var categories = svc.Categories();
        var items = svc.Items(onlyActive: true);
        var signature = MenuSignature(categories, items);
        // The menu is unchanged and the theme is the same, so the existing tiles, category
        // selection and filter are kept as they are.
        if (signature == _menuSignature) return;
        _menuSignature = signature;

        _loading = true;
        _items = items.Select(i => new ItemTile(i)).ToList();
        var tiles = new List<CategoryTile> { CategoryTile.All() };
        var n = 0;
        // Only categories that own at least one active item get a tile, and n gives each one a
        // running index. For example, with categories A, B and C where B has no items, A gets 0, C
        // gets 1 and an Uncategorized tile would get 2.
        foreach (var c in categories.Where(c => items.Any(i => i.CategoryId == c.Id)))
            tiles.Add(new CategoryTile(c, n++));
        // With no categories at all the All tile already lists every item, so the Uncategorized
        // tile appears only when real categories exist alongside items that have none.
        if (items.Any(i => i.CategoryId is null) && categories.Count > 0)
            tiles.Add(CategoryTile.Uncategorized(n));
        CategoryList.ItemsSource = tiles;
        // The previous category stays selected if its tile still exists; otherwise the All tile is
        // used. The next line copies the result back so that _categoryId matches the fallback.
        CategoryList.SelectedItem = tiles.FirstOrDefault(t => t.Filter == _categoryId) ?? tiles[0];
        _categoryId = ((CategoryTile)CategoryList.SelectedItem).Filter;
        _loading = false;
        ShowItems();
    }

    private static string MenuSignature(List<Category> categories, List<Item> items)
    {
        // a theme switch swaps the icon resources, so redraw the tiles with them
        var sb = new System.Text.StringBuilder(ThemeManager.IsDark ? "D" : "L");
        foreach (var c in categories) sb.Append('\n').Append(c.Id).Append('|').Append(c.DefaultName)
            .Append('|').Append(c.IconName).Append('|').Append(c.IconBackgroundColor);
        // The signature covers every listed category and item field, so editing any of them, or
        // reordering either list, produces a different string and forces a repaint.
        foreach (var i in items) sb.Append('\n').Append(i.Id).Append('|').Append(i.DefaultName)
            .Append('|').Append(i.DefaultDescription).Append('|').Append(i.BasePrice).Append('|')
            .Append(i.ImageSmallUrl).Append('|').Append(i.CategoryId).Append('|').Append(i.CategoryName)
            .Append('|').Append(i.IsAvailable).Append(i.IsSpicy).Append(i.IsBestSeller)
            .Append(i.IsRecommended).Append(i.HasModifiers);
        return sb.ToString();
    }

    private void ShowItems()
    {
        if (_loading) return;
        var query = SearchBox.Text.Trim();
        IEnumerable<ItemTile> list = _items;
        // A non-empty search ignores the selected category and searches every active item.
        if (query.Length > 0)
        {
            // A query made only of digits is treated as a code prefix when some code starts with
            // it. For example, "12" against codes 1205, 12 and 120 lists 12, 120, 1205: shorter
            // codes come first, then ordinal order. If no code matches, the query falls through to
            // the text search below.
            var isNumeric = query.All(c => c is >= '0' and <= '9');
            if (isNumeric && _items.Any(i => i.Code?.StartsWith(query, StringComparison.Ordinal) == true))
                list = list.Where(i => i.Code?.StartsWith(query, StringComparison.Ordinal) == true)
                    .OrderBy(i => i.Code!.Length).ThenBy(i => i.Code, StringComparer.Ordinal);
            else
                list = list.Where(i => i.Name.ContainsIgnoreCase(query) || (i.Description ?? "").ContainsIgnoreCase(query)
                    || (i.Code ?? "").Contains(query));
        }
        else if (_categoryId is not null)
        {
            // The empty-string filter maps to null, so the Uncategorized tile shows items that
            // have no CategoryId.
            list = list.Where(i => i.Item.CategoryId == (_categoryId == "" ? null : _categoryId));
        }

        var items = list.ToList();
        ItemList.ItemsSource = items;
        EmptyBox.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty message separates "no menu at all" from "nothing matched the current filter or
        // search".
        EmptyText.Text = Loc.T(_items.Count == 0 ? "Order.NoMenu" : "Order.NoMatch");
    }

    private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CategoryList.SelectedItem is not CategoryTile tile) return;
        _categoryId = tile.Filter;
        ShowItems();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => ShowItems();

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        // Each tile's button has its ItemTile as DataContext, which is how the clicked item is
        // found.
        var tile = (ItemTile)((FrameworkElement)sender).DataContext;
        var err = TryOrder(tile.Item, MainWindow.Current);
        if (!string.IsNullOrEmpty(err)) Toast.Warning(err);
    }

    // null = added; "" = user cancelled the modifier dialog; otherwise message to show
    private string? TryOrder(Item item, Window? owner)
    {
        if (!item.IsAvailable) return Loc.F("Error.ItemUnavailable", item.DefaultName);
        if (item.HasModifiers)
        {
            var groups = AppHost.Services.Menu.ModifierGroupsForItem(item.Id);
            // An item flagged HasModifiers but with no groups returned falls through and is added
            // plainly at its base price.
            if (groups.Count > 0)
            {
                var dlg = new ModifierDialog(item, groups) { Owner = owner };
                // An empty string tells callers the dialog was cancelled, so they show no warning.
                if (!dlg.ShowModal()) return "";
                AddToCart(item, dlg.UnitPrice, dlg.Selected, dlg.Quantity, dlg.Note);
                return null;
            }
        }
        AddToCart(item, item.BasePrice, new List<ModifierOption>(), 1);
        return null;
    }

    private CodeMatch FindByCode(string code)
    {
        // Exact is the item whose code equals the input, and More counts longer codes starting
        // with it. For example, "1" against codes 1, 12 and 13 gives Exact = item 1 and More = 2.
        // The code pad dialog receives this method as a delegate.
        var exact = _items.FirstOrDefault(i => i.Code == code);
        return new CodeMatch
        {
            Exact = exact?.Item,
            More = _items.Count(i => i.Code is { } c && c.Length > code.Length && c.StartsWith(code, StringComparison.Ordinal)),
        };
    }

    private void OnCodePad(object sender, RoutedEventArgs e)
    {
        new CodePadDialog(FindByCode, TryOrder) { Owner = MainWindow.Current }.ShowModal();
    }

    // USB/Bluetooth scanners type the code and press Enter — add the matching item, else the single item left in the list
    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        var query = SearchBox.Text.Trim();
        if (query.Length == 0) return;
        // An exact code match is searched across all active items, not just the visible ones. If
        // there is none, Enter adds the item only when the current filter leaves exactly one tile.
        var hit = _items.FirstOrDefault(i => i.Code == query)?.Item
            ?? (ItemList.ItemsSource is List<ItemTile> shown && shown.Count == 1 ? shown[0].Item : null);
        // Enter is marked handled before the outcome is known, so it goes no further even when
        // nothing matches.
        e.Handled = true;
        if (hit is null) { Toast.Warning(Loc.T("Order.CodeNoMatch")); return; }
        var err = TryOrder(hit, MainWindow.Current);
        // The search text is cleared only when the item was added. A cancelled modifier dialog
        // keeps the text, and an error keeps it and shows a toast.
        if (err == null) SearchBox.Clear();
        else if (err.Length > 0) Toast.Warning(err);
    }

    private void AddToCart(Item item, decimal unitPrice, List<ModifierOption> options, int quantity, string? note = null)
    {
        var line = new CartLine
        {
            ItemId = item.Id, Name = item.DefaultName, UnitPrice = unitPrice, Quantity = quantity,
            OptionIds = options.Select(o => o.Id).ToList(),
            ModifierText = string.Join(", ", options.Select(o => o.Name)),
            Note = note,
        };
        // A line with the same Key as an existing one only raises that line's quantity, with no
        // cap here. Since no collection event fires, UpdateCart is called directly.
        var existing = _cart.FirstOrDefault(l => l.Key == line.Key);
        if (existing is null) _cart.Add(line); else { existing.Quantity += quantity; UpdateCart(); }
    }

    private void OnLineMore(object sender, RoutedEventArgs e)
    {
        var line = (CartLine)((FrameworkElement)sender).DataContext;
        // The plus button stops at 99, but UpdateCart still runs.
        if (line.Quantity < 99) line.Quantity++;
        UpdateCart();
    }

    private void OnLineLess(object sender, RoutedEventArgs e)
    {
        var line = (CartLine)((FrameworkElement)sender).DataContext;
        // Decreasing below 1 removes the line instead, and the Remove triggers UpdateCart through
        // the collection event.
        if (line.Quantity <= 1) { _cart.Remove(line); return; }
        line.Quantity--;
        UpdateCart();
    }

    private void OnLineRemove(object sender, RoutedEventArgs e)
        => _cart.Remove((CartLine)((FrameworkElement)sender).DataContext);

    // the click reveals/hides the cart notes box; an empty box is hidden again
    private void OnToggleNotes(object sender, RoutedEventArgs e)
    {
        // A visible but blank box collapses on the next click; otherwise the box is shown and
        // focused, even if it was already visible with text.
        if (NotesBox.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(NotesBox.Text))
            NotesBox.Visibility = Visibility.Collapsed;
        else { NotesBox.Visibility = Visibility.Visible; NotesBox.Focus(); }
        UpdateNoteButton();
    }

    private void OnNotesLostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NotesBox.Text)) NotesBox.Visibility = Visibility.Collapsed;
        UpdateNoteButton();
    }

    private void UpdateNoteButton()
    {
        // The note button is accented only while the cart note holds non-whitespace text.
        if (string.IsNullOrWhiteSpace(NotesBox.Text))
            NoteButton.SetResourceReference(Control.ForegroundProperty, "Brush.TextMuted");
        else
            NoteButton.SetResourceReference(Control.ForegroundProperty, "Brush.AccentText");
    }

    // empty the whole cart, including the cart note.
    private void OnClearCart(object sender, RoutedEventArgs e)
    {
        // An empty cart needs no confirmation and leaves the note untouched.
        if (_cart.Count == 0) return;
        if (!Prompt.Confirm(Loc.T("Order.ClearCartConfirm"), Loc.T("Order.ClearCart"),
                danger: true, okText: Loc.T("Common.Clear"))) return;
        _cart.Clear();
        ClearNotes();
    }

    private void ClearNotes()
    {
        NotesBox.Clear();
        NotesBox.Visibility = Visibility.Collapsed;
        UpdateNoteButton();
    }

    private void OnLineNote(object sender, RoutedEventArgs e)
    {
        var line = (CartLine)((FrameworkElement)sender).DataContext;
        var note = InputDialog.Ask(line.Name, Loc.T("Order.ItemNote"), line.Note, maxLength: 200);
        // Null means the dialog was cancelled, while a blank answer clears the note.
        if (note is null) return;
        line.Note = string.IsNullOrWhiteSpace(note) ? null : note;
        // the new note may make this line identical to another one — merge them
        var twin = _cart.FirstOrDefault(l => !ReferenceEquals(l, line) && l.Key == line.Key);
        if (twin is null) return;
        // Removing the edited line raises the collection event, so UpdateCart also picks up the
        // twin's new quantity.
        twin.Quantity += line.Quantity;
        _cart.Remove(line);
    }

    private void UpdateCart()
    {
        CartEmpty.Visibility = _cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var qty = _cart.Sum(l => l.Quantity);
        // Totals come from OrderCalculator over the sum of line totals and the configured taxes,
        // so an empty cart gives the calculator's result for a zero subtotal.
        var amounts = OrderCalculator.Compute(_cart.Sum(l => l.LineTotal), 0, 0, AppHost.Services.Settings.Taxes);
        CountBubble.Visibility = qty > 0 ? Visibility.Visible : Visibility.Collapsed;
        // For example, 120 units in the cart show as "99+".
        CountText.Text = qty > 99 ? "99+" : qty.ToString();
        PayAmount.Text = Loc.Money(amounts.Total);
        var any = _cart.Count > 0;
        SendButton.IsEnabled = any;
        PayButton.IsEnabled = any;
        CustomerDisplay.ShowOrder(
            _takeout ? Loc.T("Order.Takeout") : _tableId is null ? null : Loc.F("Tables.TableN", _tableName), _cart, amounts);
    }

    // Called externally to route the next order onto a specific table.
    public void SelectTable(string tableId)
    {
        var table = AppHost.Services.Tables.Get(tableId);
        if (table is null) return;
        // Reserved tables are refused, and the current table or takeout choice stays as it was.
        if (table.Status == "RESERVED")
        {
            Toast.Warning(Loc.F("Error.TableReserved", table.TableNumber));
            return;
        }
        _tableId = table.Id;
        _tableName = table.Name;
        _takeout = false;
        RefreshTable();
    }

    private void OnPickTable(object sender, RoutedEventArgs e)
    {
        var dlg = new TablePickerDialog { Owner = MainWindow.Current };
        if (!dlg.ShowModal()) return;
        if (dlg.IsTakeout)
        {
            _tableId = null; _tableName = null; _takeout = true;
        }
        else
        {
            // A confirmed dialog that is not takeout is expected to carry a chosen Table.
            _tableId = dlg.Table!.Id; _tableName = dlg.Table.Name; _takeout = false;
        }
        RefreshTable();
    }

    // Redraws the table button and, when the chosen table has an open order with live
    // items, the banner with the bill so far.
    private void RefreshTable()
    {
        var label = new TextBlock
        {
            Text = Loc.T(_tableId is null && !_takeout ? "Order.PickTable" : "Order.ChangeTable"),
            FontSize = 13, FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.AccentText");
        var chevron = new CustomControl.Icon
        {
            Width = 16, Height = 16, Margin = new Thickness(2, 0, 0, 0),
            Data = (System.Windows.Media.Geometry)FindResource("Icon.ChevronRight"),
        };
        chevron.SetResourceReference(Control.ForegroundProperty, "Brush.AccentText");
        var action = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (!_narrow) action.Children.Add(label);   // narrow layouts keep only the chevron
        action.Children.Add(chevron);
        DockPanel.SetDock(action, Dock.Right);
        TableButton.Content = new DockPanel
        {
            Children =
            {
                action,
                new TextBlock
                {
                    Text = _takeout ? Loc.T("Order.Takeout") : _tableId is null ? Loc.T("Order.SelectTable") : Loc.F("Tables.TableN", _tableName),
                    FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            },
        };
        SetTableButtonIcon(_takeout ? "Icon.ShoppingBag" : "Icon.Table2");

        // The banner appears only when the table's open order still has at least one non-voided
        // item. It shows the item count and the highest submission round, so rounds 1 and 2
        // display round 2.
        var open = _tableId is null ? null : AppHost.Services.Orders.OpenOrderOfTable(_tableId);
        if (open != null && open.Items.Any(i => !i.IsVoided))
        {
            BillBanner.Visibility = Visibility.Visible;
            BillText.Text = Loc.F("Order.BillSoFar", open.ItemCount, open.Items.Max(i => i.SubmissionRound));
            BillAmount.Text = Loc.Money(open.TotalAmount);
        }
        else BillBanner.Visibility = Visibility.Collapsed;
        // UpdateCart runs here so the customer display picks up the new table label even when the
        // cart is unchanged.
        UpdateCart();
    }

    private void SetTableButtonIcon(string key)
    {
        CustomControl.ControlHelper.SetIcon(TableButton, (System.Windows.Media.Geometry)FindResource(key));
    }

    private void OnSend(object sender, RoutedEventArgs e) => Send(false);
    private void OnSendAndPay(object sender, RoutedEventArgs e) => Send(true);

    private void Send(bool pay)
    {
        if (_cart.Count == 0) return;
        // Sending needs a table or takeout, so the picker opens first. If it is cancelled, nothing
        // is submitted and the cart stays.
        if (_tableId is null && !_takeout)
        {
            Toast.Warning(Loc.T("Order.SelectTableFirst"));
            OnPickTable(this, null!);
            if (_tableId is null && !_takeout) return;
        }

        var lines = _cart.Select(l => new NewOrderLine
        {
            ItemId = l.ItemId, Quantity = l.Quantity, OptionIds = l.OptionIds, Notes = l.Note,
        }).ToList();
        OrderSubmitResult? result = null;
        // When the submit fails, the cart and note are kept. The menu is reloaded so items that
        // became unavailable drop out, but only if the menu signature changed.
        if (!Prompt.Try(() => result = AppHost.Services.Orders.Submit(
                _tableId, lines, NotesBox.Text, AppHost.CurrentUser)))
        {
            LoadMenu();   // "item is no longer available" — refresh the grid
            return;
        }
        var order = result!.Order;
        Log.Info($"Order {order.OrderNumber} round {result.Round} ({lines.Count} lines) by {AppHost.CurrentUser?.Username}");
        // The cart and note are cleared before printing, so a later failure in printing or payment
        // cannot resend the same lines.
        _cart.Clear();
        ClearNotes();
        PrintJobs.Kitchen(order.Id, auto: true);
        Toast.Success(Loc.F(result.IsAppended ? "Order.RoundSent" : "Order.Sent", order.DisplayNumber, result.Round));
        if (_takeout) _takeout = false;   // takeout is one ticket, not a standing assignment
        RefreshTable();
        // Reloading after a send repaints only if the menu signature changed.
        LoadMenu();
        // Payment starts last, after the table banner has been refreshed with the new round.
        if (pay) Flows.Pay(order);
    }

    // called when the user is navigating away; false keeps them on the page
    public bool CanLeaveWithCart() =>
        _cart.Count == 0 || Prompt.Confirm(
            Loc.F("Order.DiscardCartConfirm", _cart.Sum(l => l.Quantity)),
            Loc.T("Order.DiscardCart"), danger: true, okText: Loc.T("Order.DiscardCart"));

    public void DiscardCart()
    {
        // The cart, its note and the table or takeout choice are all reset; the category filter
        // and search text are kept.
        _cart.Clear();
        ClearNotes();
        _tableId = null; _tableName = null; _takeout = false;
    }
}
