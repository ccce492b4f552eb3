/*
 * Lets the user find a member or register one, and Pick returns the choice, or null when the
 * dialog is not accepted. Typing restarts a 250 ms timer so the list reloads once after a pause;
 * Enter reloads at once and picks a sole match; clicking a row picks it. The new-member button
 * seeds a MemberDialog from the search text.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GarraRia.Core.Models;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;

namespace GarraRia.Views.Dialogs
{
    /// <summary>회원 검색·신규 등록.</summary>
    public partial class MemberPickerDialog
    {
        public Member Selected { get; private set; }
        private readonly DispatcherTimer _searchDelay = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };

        public MemberPickerDialog()
        {
            InitializeComponent();
            _searchDelay.Tick += (s, e) => Load();
            // Stop then Start restarts the countdown on each keystroke, so typing "kim" quickly
            // triggers one search, not three.
            SearchBox.TextChanged += (s, e) => { _searchDelay.Stop(); _searchDelay.Start(); };
            Load();
        }

        public static Member Pick(Window owner)
        {
            var dlg = new MemberPickerDialog { Owner = owner };
            return dlg.ShowModal() ? dlg.Selected : null;
        }

        private void Load()
        {
            // Stopping here drops a pending tick when Enter has already loaded directly, so the
            // same search does not run twice.
            _searchDelay.Stop();
            var rows = AppHost.Services.Members.Search(SearchBox.Text, false, 50)
                               .Select(m => new MemberRow(m)).ToList();
            List.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            Load();
            if (List.Items.Count == 1) Choose((MemberRow)List.Items[0]);
        }

        private void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is MemberRow row) Choose(row);
        }

        private void Choose(MemberRow row)
        {
            Selected = row.Member;
            Accept();
        }

        private void OnNew(object sender, RoutedEventArgs e)
        {
            // 검색어가 곧 이름일 수 있다.
            var seed = new Member();
            var q = (SearchBox.Text ?? "").Trim();
            if (q.Length > 0)
            {
                // Text made only of digits, hyphens, plus signs and spaces seeds the phone, so
                // "010-1234" becomes a phone and "Kim 3" a name.
                if (q.All(c => char.IsDigit(c) || c == '-' || c == '+' || c == ' ')) seed.Phone = q;
                else seed.Name = q;
            }
            var dlg = new MemberDialog(seed) { Owner = this };
            if (dlg.ShowModal()) { Selected = dlg.Saved; Accept(); }
        }
    }
}
