/*
 * Builds an item code of up to six digits from keypad buttons or typed digits. After every change
 * it asks the find callback for a match and shows the exact item, a count of further candidates,
 * or no match. The add callback receives the exactly matched item and this window. A null reply
 * counts as success and clears the code for the next item, and a non-empty reply is shown as a
 * notice. Nothing here closes the dialog, so several items can be added in one session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// Order an item by its code: digits from the keypad or the keyboard
    /// are matched by the given lookup, and the dialog stays open while
    /// items are added.
    /// </summary>
    public partial class CodePadDialog : CustomControl.DialogWindow
    {
        private const int MaxLength = 6;

        private readonly Func<string, CodeMatch> _find;
        private readonly Func<Item, Window, string> _add;
        private string _code = "";

        public CodePadDialog(Func<string, CodeMatch> find, Func<Item, Window, string> add)
        {
            InitializeComponent();
            Title = Loc.T("Order.ByNumberTitle");
            _find = find;
            _add = add;

            // Preview events on the window run before any child control sees the input, so digits
            // and keys work wherever focus sits.
            PreviewKeyDown += OnKey;
            PreviewTextInput += OnText;
            Refresh();
        }

        private void Refresh()
        {
            Display.Text = _code;
            // The find callback is skipped for an empty code, so match is null only in that case,
            // and the first branch handles it before match is dereferenced.
            CodeMatch match = _code.Length == 0 ? null : _find(_code);
            if (_code.Length == 0)
            {
                MatchText.Text = Loc.T("Order.CodePrompt");
                MatchText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
            }
            else if (match.Exact != null)
            {
                MatchText.Text = match.Exact.Code + "  ·  " + match.Exact.DefaultName
                    + "  ·  " + Loc.Money(match.Exact.BasePrice);
                MatchText.SetResourceReference(TextBlock.ForegroundProperty,
                    match.Exact.IsAvailable ? "Brush.PrimaryText" : "Brush.DangerText");
            }
            else if (match.More > 0)
            {
                // There is no exact item, but the lookup reports More other candidates, so the
                // count is shown in the muted colour rather than as an error.
                MatchText.Text = Loc.F("Order.CodeMore", match.More);
                MatchText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
            }
            else
            {
                MatchText.Text = Loc.T("Order.CodeNoMatch");
                MatchText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.DangerText");
            }

            // An unavailable exact item still enables Add; availability only changes the colour of
            // the match text.
            AddButton.IsEnabled = match != null && match.Exact != null;
        }

        private void Append(string digit)
        {
            // Digits past six are dropped: a seventh keypress on 123456 leaves the code unchanged
            // and skips Refresh.
            if (_code.Length >= MaxLength)
            {
                return;
            }
            _code += digit;
            Refresh();
        }

        private void OnDigit(object sender, RoutedEventArgs e)
        {
            // Keypad buttons carry their digit as string Content; the cast throws if a wired
            // button's Content is anything else.
            Append((string)((Button)sender).Content);
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            _code = "";
            Refresh();
        }

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            if (_code.Length > 0)
            {
                _code = _code.Substring(0, _code.Length - 1);
            }
            Refresh();
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // The match is looked up again rather than reusing Refresh's result, so Enter on an
            // empty or inexact code does nothing.
            CodeMatch match = _code.Length == 0 ? null : _find(_code);
            if (match?.Exact == null)
            {
                return;
            }

            // A non-empty string is shown as the notice, and an empty string leaves AddedText as
            // it was; in both cases the code is kept.
            string problem = _add(match.Exact, this);
            if (problem == null)
            {
                // Added — confirm and start the next code, dialog stays open.
                AddedText.Text = Loc.F("Order.CodeAdded", match.Exact.Code + " " + match.Exact.DefaultName);
                AddedText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SuccessText");
                _code = "";
                Refresh();
            }
            else if (problem.Length > 0)
            {
                // The add callback's notice; an empty one shows nothing.
                AddedText.Text = problem;
                AddedText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.DangerText");
            }
        }

        private void OnText(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                // Only ASCII digits pass. Marking the event handled keeps all typed text, digits
                // included, out of the focused control.
                if (c >= '0' && c <= '9')
                {
                    Append(c.ToString());
                }
            }
            e.Handled = true;
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back)
            {
                // Passing null is harmless because these handlers read neither sender nor e.
                OnBackspace(this, null);
            }
            else if (e.Key == Key.Delete)
            {
                OnClear(this, null);
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                OnAdd(this, null);
            }
            else
            {
                // Other keys stay unhandled and continue through normal routing.
                return;
            }
            e.Handled = true;
        }
    }
}
