/*
 * Builds a WPF settings panel from a list of field descriptions, one row per field, seeded from a
 * dictionary of saved values, and reads the edited values back as a string dictionary. Each row
 * keeps its input controls, and CurrentValues walks the rows to rebuild the values.
 * UpdateVisibility feeds those values to every field's visibility condition whenever a switch,
 * choice or lookup changes, while text, secret and number edits only raise Changed. Host-supplied
 * Lookup and Pair delegates fill lookup lists and run pairing. Lookups that IsLocalLookup accepts
 * load once when the view first loads, pending pairings are cancelled on unload, and Read adds
 * required-field checks on top of CurrentValues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarraRia.Core;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    public class SettingsForm
    {
        private readonly IList<SettingField> _fields;
        /// <summary>
        /// Saved values as passed in; CurrentValues starts from a copy of them, and secrets left
        /// blank fall back to their entry here.
        /// </summary>
        private readonly Dictionary<string, string> _saved;
        /// <summary>
        /// Keyed by field key; a repeated key replaces the earlier row here, although both built
        /// controls remain in the panel.
        /// </summary>
        private readonly Dictionary<string, Row> _rows = new Dictionary<string, Row>();
        /// <summary>
        /// The per-instance prefix keeps radio GroupNames of different forms apart even when they
        /// share field keys; the culture is captured once, at construction.
        /// </summary>
        private readonly string _group, _culture;
        /// <summary>
        /// False while Build runs, so handlers fired by setting initial values (for example the
        /// fallback radio check) neither compute visibility over half-built rows nor raise Changed.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Loaded can fire again each time the view re-enters the visual tree, so the automatic
        /// lookup load is guarded to happen once.
        /// </summary>
        private bool _autoLoaded;

        public FrameworkElement View { get; }

        public event EventHandler Changed;

        /// <summary>
        /// By default no lookup counts as local and secrets pass through unchanged; Protect is
        /// applied only to newly typed secrets in CurrentValues.
        /// </summary>
        public Func<string, bool> IsLocalLookup { get; set; } = _ => false;
        public Func<string, string> Protect { get; set; } = s => s;

        /// <summary>
        /// Runs a field's lookup with the current form values.
        /// </summary>
        public Func<string, Dictionary<string, string>, Task<IList<KeyValuePair<string, string>>>> Lookup { get; set; }

        /// <summary>
        /// Runs the pairing flow for a field. Reports the code/status through <c>progress</c> and returns the
        /// value that was saved, or null when pairing was not completed.
        /// </summary>
        public Func<Dictionary<string, string>, Action<string, string>, CancellationToken, Task<string>> Pair { get; set; }

        /// <summary>
        /// Builds one row per field from the saved values; rows whose condition is not met start hidden.
        /// </summary>
        public SettingsForm(IList<SettingField> fields, Dictionary<string, string> saved)
        {
            _fields = fields;
            _saved = saved;
            _group = "SettingsForm" + Guid.NewGuid().ToString("N") + ".";
            _culture = Loc.CurrentCode;

            var panel = new StackPanel();
            // Build also registers each row in _rows, which CurrentValues and UpdateVisibility
            // rely on.
            foreach (var f in fields) panel.Children.Add(Build(f));
            View = panel;
            View.Loaded += OnLoaded;
            View.Unloaded += OnUnloaded;

            // Only after every row exists is the form marked ready and visibility computed;
            // Changed has no subscribers yet, so only visibility is affected.
            _ready = true;
            UpdateVisibility();
        }

        /// <summary>
        /// A LabelKey is translated through Loc; otherwise the field's own text is resolved for the
        /// captured culture.
        /// </summary>
        private string Label(SettingField f) => f.LabelKey != null ? Loc.T(f.LabelKey) : SettingFields.Text(f.Label, _culture, f.Key);
        private string Hint(SettingField f) => f.HintKey != null ? Loc.T(f.HintKey) : SettingFields.Text(f.Hint, _culture);
        private string OptionLabel(SettingOption o) => o.LabelKey != null ? Loc.T(o.LabelKey) : SettingFields.Text(o.Label, _culture, o.Value);

        /// <summary>
        /// Only the controls matching the field's type are set and the rest stay null, so
        /// CurrentValues must dispatch on Type the same way Build does.
        /// </summary>
        private class Row
        {
            public SettingField Field;
            public FrameworkElement Container;
            public TextBox Text;
            public PasswordBox Secret;
            public NumericUpDown Number;
            public CheckBox Switch;
            public List<RadioButton> Choices;
            public ComboBox ChoiceBox;
            public ComboBox Lookup;
            public Border PairPanel;
            public TextBlock PairCode;
            public TextBlock PairStatus;
            public Button PairButton;
            public CancellationTokenSource Pairing;
        }

        private static TextBlock Muted(string text)
            => new TextBlock { Text = text, Style = (Style)Application.Current.FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        private FrameworkElement Build(SettingField f)
        {
            // A key missing from the saved values leaves value null, which each branch treats as
            // not set.
            _saved.TryGetValue(f.Key, out var value);
            var row = new Row { Field = f };
            _rows[f.Key] = row;

            var col = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            row.Container = col;

            // Switches carry their label as content, so they get no separate label line.
            if (f.Type != "bool")
                col.Children.Add(new TextBlock { Text = Label(f), Style = (Style)Application.Current.FindResource("FieldLabel") });

            switch (f.Type)
            {
                case "bool":
                    row.Switch = new CheckBox
                    {
                        Style = (Style)Application.Current.FindResource("Switch"),
                        Content = Label(f),
                        IsChecked = SettingFields.IsTrue(value)
                    };
                    row.Switch.Checked += (s, e) => UpdateVisibility();
                    row.Switch.Unchecked += (s, e) => UpdateVisibility();
                    col.Children.Add(row.Switch);
                    break;

                // More than four options become a drop-down; four or fewer become segmented radio
                // buttons, e.g. 5 options give a ComboBox, 3 give three radios. Both paths index
                // the first option, so choice fields need at least one.
                case "choice" when f.Options.Count > 4:
                    row.ChoiceBox = new ComboBox
                    {
                        DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
                        SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
                        ItemsSource = f.Options.Select(o => new KeyValuePair<string, string>(o.Value, OptionLabel(o))).ToList()
                    };
                    // The saved value matches ignoring case, but the option's own spelling is
                    // selected, so "ON" saved against option "on" reads back as "on"; no match
                    // selects the first option.
                    row.ChoiceBox.SelectedValue = f.Options.Any(o => string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase))
                        ? f.Options.First(o => string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase)).Value
                        : f.Options[0].Value;
                    row.ChoiceBox.SelectionChanged += (s, e) => UpdateVisibility();
                    col.Children.Add(row.ChoiceBox);
                    break;

                case "choice":
                    var picker = new WrapPanel();
                    row.Choices = new List<RadioButton>();
                    foreach (var o in f.Options)
                    {
                        var rb = new RadioButton
                        {
                            Style = (Style)Application.Current.FindResource("Segment"),
                            GroupName = _group + f.Key,
                            Content = OptionLabel(o),
                            Tag = o.Value,
                            Height = 40,
                            MinWidth = 140,
                            IsChecked = string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase)
                        };
                        rb.Checked += (s, e) => UpdateVisibility();
                        row.Choices.Add(rb);
                        picker.Children.Add(rb);
                    }
                    // A null IsChecked counts as unchecked; when the saved value matched no radio,
                    // the first one is checked.
                    if (row.Choices.All(c => !c.IsChecked ?? true)) row.Choices[0].IsChecked = true;
                    col.Children.Add(picker);
                    break;

                case "secret":
                    // The box starts empty, so a stored secret is never shown; the note below only
                    // signals that one exists.
                    row.Secret = new PasswordBox();
                    row.Secret.PasswordChanged += (s, e) => RaiseChanged();
                    col.Children.Add(row.Secret);
                    if (!string.IsNullOrEmpty(value))
                        col.Children.Add(Muted(Loc.T("Field.SecretSaved")));
                    break;

                case "number":
                    // Missing bounds default to 0 and 999999. Saved text parses with invariant
                    // culture, e.g. "1,500.5" becomes 1500.5; unparseable text leaves the
                    // control's default.
                    row.Number = new NumericUpDown
                    {
                        Minimum = f.Min ?? 0,
                        Maximum = f.Max ?? 999999,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Width = 160
                    };
                    if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                        row.Number.Value = n;
                    row.Number.ValueChanged += (s, e) => RaiseChanged();
                    col.Children.Add(row.Number);
                    break;

                default:
                    if (f.Lookup != null)
                    {
                        row.Lookup = new ComboBox
                        {
                            DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
                            SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
                        };
                        row.Lookup.SelectionChanged += (s, e) => UpdateVisibility();
                        // The saved key is shown as its own display text until a real list
                        // arrives.
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Shows the saved selection until the list has been loaded.
                            row.Lookup.ItemsSource = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(value, value) };
                            row.Lookup.SelectedValue = value;
                        }

                        var load = Button(Loc.T("Field.Lookup"), "Icon.RefreshCw");
                        // Passing the button makes OnLookup disable it and report failures; the
                        // automatic load passes null instead.
                        load.Click += async (s, e) => await OnLookup(row, load);
                        col.Children.Add(WithButton(row.Lookup, load));
                    }
                    else
                    {
                        row.Text = new TextBox { Text = value ?? "" };
                        row.Text.TextChanged += (s, e) => RaiseChanged();

                        // Pairing fields put a pair button beside the text box; the result of a
                        // pairing is written into that text box.
                        if (f.Pairing)
                        {
                            row.PairButton = Button(Loc.T("Field.Pair"), "Icon.Link");
                            row.PairButton.Click += async (s, e) => await OnPair(row);
                            col.Children.Add(WithButton(row.Text, row.PairButton));
                        }
                        else
                        {
                            col.Children.Add(row.Text);
                        }
                    }
                    break;
            }

            var hint = Hint(f);
            if (!string.IsNullOrEmpty(hint)) col.Children.Add(Muted(hint));
            // The pair panel goes after the hint and starts collapsed.
            if (f.Pairing) col.Children.Add(BuildPairPanel(row));

            return col;
        }

        private static Button Button(string text, string icon)
        {
            var b = new Button { Style = (Style)Application.Current.FindResource("Btn.Outline"), Content = text, Margin = new Thickness(8, 0, 0, 0) };
            CustomControl.ControlHelper.SetIcon(b, (Geometry)Application.Current.FindResource(icon));
            return b;
        }

        /// <summary>
        /// The button is added first and docked right, so the input, as the last child, fills the
        /// remaining width.
        /// </summary>
        private static DockPanel WithButton(FrameworkElement input, Button button)
        {
            var dock = new DockPanel();
            DockPanel.SetDock(button, Dock.Right);
            dock.Children.Add(button);
            dock.Children.Add(input);
            return dock;
        }

        private Border BuildPairPanel(Row row)
        {
            row.PairCode = new TextBlock { FontSize = 32, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            row.PairCode.SetResourceReference(TextBlock.ForegroundProperty, "Brush.PrimaryText");
            row.PairStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.FindResource("Muted") };

            var cancel = new Button { Style = (Style)Application.Current.FindResource("Btn.Outline"), Content = Loc.T("Common.Cancel"), VerticalAlignment = VerticalAlignment.Center };
            // Cancelling makes the awaited Pair call end, normally with
            // OperationCanceledException, and hides the panel at once.
            cancel.Click += (s, e) =>
            {
                row.Pairing?.Cancel();
                row.PairPanel.Visibility = Visibility.Collapsed;
            };

            var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            text.Children.Add(row.PairCode);
            text.Children.Add(row.PairStatus);

            var dock = new DockPanel();
            DockPanel.SetDock(cancel, Dock.Right);
            dock.Children.Add(cancel);
            dock.Children.Add(text);

            var panel = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 10, 0, 0),
                Child = dock,
                Visibility = Visibility.Collapsed
            };
            panel.SetResourceReference(Border.BackgroundProperty, "Brush.PrimarySoft");
            row.PairPanel = panel;
            return panel;
        }

        /// <summary>
        /// A null button means silent mode: nothing is disabled and no error or empty-list prompt
        /// is shown.
        /// </summary>
        private async Task OnLookup(Row row, Button button)
        {
            if (Lookup == null) return;
            if (button != null) button.IsEnabled = false;
            try
            {
                // The selection is read before the list is replaced, since replacing ItemsSource
                // can clear it.
                var current = row.Lookup.SelectedValue as string;
                // All current values are passed so a lookup can depend on other fields the user
                // has filled in.
                var items = (await Lookup(row.Field.Lookup, CurrentValues())).ToList();

                // A searchable combo only selects what its list contains — keep the saved value selectable.
                if (!string.IsNullOrEmpty(current) && items.All(o => o.Key != current))
                    items.Insert(0, new KeyValuePair<string, string>(current, current));

                row.Lookup.ItemsSource = items;
                // Keeps the prior selection, or else picks the first item; an empty list with no
                // prior selection leaves nothing selected.
                row.Lookup.SelectedValue = current ?? items.Select(o => o.Key).FirstOrDefault();

                if (items.Count == 0 && button != null)
                    Prompt.Error(Loc.T("Field.LookupEmpty"));
            }
            catch (Exception ex)
            {
                if (button != null) Prompt.Error(Loc.F("Field.LookupFailed", ex.GetBaseException().Message));
            }
            finally
            {
                if (button != null) button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Any running pairing for the row is cancelled and replaced by a new token source before
        /// starting.
        /// </summary>
        private async Task OnPair(Row row)
        {
            if (Pair == null) return;

            row.Pairing?.Cancel();
            var cts = row.Pairing = new CancellationTokenSource();

            row.PairButton.IsEnabled = false;
            row.PairCode.Text = "";
            row.PairStatus.Text = "";

            try
            {
                // The progress callback leaves code or status unchanged when passed null, and any
                // report shows the panel.
                var result = await Pair(CurrentValues(), (code, status) =>
                {
                    if (code != null) row.PairCode.Text = code;
                    if (status != null) row.PairStatus.Text = status;
                    row.PairPanel.Visibility = Visibility.Visible;
                }, cts.Token);

                // A null result leaves the panel as the last progress report left it.
                if (result != null)
                {
                    row.Text.Text = result;
                    row.PairPanel.Visibility = Visibility.Collapsed;
                    Toast.Success(Loc.T("Field.PairOk"));
                }
            }
            catch (OperationCanceledException)
            {
                row.PairPanel.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                row.PairPanel.Visibility = Visibility.Collapsed;
                Prompt.Error(Loc.F("Field.LookupFailed", ex.GetBaseException().Message));
            }
            finally
            {
                // The row's source is cleared only if it is still this run's, so a newer pairing's
                // source is not discarded.
                if (ReferenceEquals(row.Pairing, cts)) row.Pairing = null;
                row.PairButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The current values. Secrets that were left empty keep their stored value.
        /// </summary>
        public Dictionary<string, string> CurrentValues()
        {
            // A copy with a case-insensitive comparer keeps saved keys that have no row; saved
            // keys must be distinct ignoring case, or this copy throws.
            var values = new Dictionary<string, string>(_saved, StringComparer.OrdinalIgnoreCase);
            foreach (var row in _rows.Values)
            {
                var f = row.Field;
                string v;
                switch (f.Type)
                {
                    case "bool":
                        // Switches always yield "true" or "false", so their keys are never
                        // removed.
                        v = row.Switch.IsChecked == true ? "true" : "false";
                        break;
                    case "choice":
                        v = row.ChoiceBox != null
                            ? row.ChoiceBox.SelectedValue as string
                            : row.Choices.FirstOrDefault(c => c.IsChecked == true)?.Tag as string;
                        break;
                    case "number":
                        // Invariant formatting gives "1500.5" for 1500.5; an empty control gives
                        // null and removes the key.
                        v = row.Number.Value?.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "secret":
                        // Typed text "  abc " stores Protect("abc"); a blank box keeps the stored
                        // entry as saved, without protecting it again.
                        v = row.Secret.Password.Trim().Length > 0 ? Protect(row.Secret.Password.Trim())
                            : (_saved.TryGetValue(f.Key, out var stored) ? stored : null);
                        break;
                    default:
                        v = row.Lookup != null ? row.Lookup.SelectedValue as string : row.Text.Text.Trim();
                        break;
                }

                // Empty results remove the key instead of storing "", so Read sees the field as
                // missing.
                if (string.IsNullOrEmpty(v)) values.Remove(f.Key);
                else values[f.Key] = v;
            }
            return values;
        }

        /// <summary>
        /// Validates the required fields that are visible and returns the values, or null when one is missing.
        /// </summary>
        public Dictionary<string, string> Read(out string error)
        {
            // Visibility is judged on the same current values, so a required field hidden behind
            // an unchecked switch is skipped.
            var values = CurrentValues();
            foreach (var f in _fields.Where(f => f.Required && f.IsVisible(values)))
            {
                // Whitespace-only values count as missing; the first missing field in field order
                // sets the error.
                if (!values.TryGetValue(f.Key, out var v) || string.IsNullOrWhiteSpace(v))
                {
                    error = Loc.F("Field.Required", Label(f));
                    return null;
                }
            }
            error = null;
            return values;
        }

        /// <summary>
        /// Every row is re-evaluated on each change, because any field's value may feed any other
        /// field's condition.
        /// </summary>
        private void UpdateVisibility()
        {
            if (!_ready) return;
            var values = CurrentValues();
            foreach (var row in _rows.Values)
                row.Container.Visibility = row.Field.IsVisible(values) ? Visibility.Visible : Visibility.Collapsed;
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            if (_ready) Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancelling on unload stops pairings whose callbacks would otherwise keep updating a
        /// detached view.
        /// </summary>
        private void OnUnloaded(object s, RoutedEventArgs e)
        {
            foreach (var row in _rows.Values) row.Pairing?.Cancel();
        }

        /// <summary>
        /// As an async void handler, it runs local lookups one after another in silent mode, so a
        /// failing lookup shows no prompt.
        /// </summary>
        private async void OnLoaded(object s, RoutedEventArgs e)
        {
            if (_autoLoaded) return;
            _autoLoaded = true;

            foreach (var row in _rows.Values.Where(r => r.Lookup != null && IsLocalLookup(r.Field.Lookup)).ToList())
                await OnLookup(row, null);
        }
    }
}
