/*
 * Lists members with live search, an inactive toggle and a level filter, and shows four summary
 * counts on cards. Every change of input, every dialog that returns true and every detail view or
 * delete ends in Load, which rebuilds _rows and refreshes the cards. Typing is debounced through
 * _searchDelay, while Enter or a level click loads at once. Export writes whatever _rows holds, so
 * the CSV matches the filtered grid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GarraRia.Core;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Pages
{
    public partial class MembersPage : PageBase
    {
        /// <summary>
        /// The selected level, taken from a level button's Tag; any negative value means no level
        /// filter.
        /// </summary>
        private int _level = -1;  // -1 = all
        private List<MemberRow> _rows = new List<MemberRow>();
        /// <summary>
        /// Each keystroke restarts this timer, so Load runs once, 300 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _searchDelay = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(300) };

        public MembersPage()
        {
            InitializeComponent();
            _searchDelay.Tick += (s, e) => Load();
            SearchBox.TextChanged += (s, e) => { _searchDelay.Stop(); _searchDelay.Start(); };
        }

        public override void OnNavigatedTo() => Load();

        private void Load()
        {
            // Stopping here cancels a pending debounced load when Enter or a level click has
            // already triggered one.
            _searchDelay.Stop();
            var service = AppHost.Services.Members;
            // The level filter runs here, after Search returns, so with a level picked the third
            // argument is int.MaxValue rather than 500 and the filter sees the whole result.
            _rows = service.Search(SearchBox.Text, InactiveBox.IsChecked == true, _level < 0 ? 500 : int.MaxValue)
                .Select(m => new MemberRow(m)).Where(r => _level < 0 || r.Level == _level).ToList();
            Grid.ItemsSource = _rows;
            EmptyBox.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var stats = service.Stats();
            // "N0" groups digits with no decimals in Loc.Culture, so 12345 shows as "12,345" in an
            // English culture.
            CountCard.Value = stats.Count.ToString("N0", Loc.Culture);
            PointsCard.Value = stats.Points.ToString("N0", Loc.Culture);
            ActiveCard.Value = stats.ActiveLast30Days.ToString("N0", Loc.Culture);
            NewCard.Value = stats.NewLast30Days.ToString("N0", Loc.Culture);
        }

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Load();
        }

        private void OnLevel(object sender, RoutedEventArgs e)
        {
            // The Tag must be an integer string, or int.Parse throws.
            if (sender is RadioButton r) _level = int.Parse((string)r.Tag);
            Load();
        }

        /// <summary>
        /// Cast of the clicked element's row data; it throws unless the element's DataContext is a
        /// MemberRow.
        /// </summary>
        private static MemberRow Of(object sender) => (MemberRow)((FrameworkElement)sender).DataContext;

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            if (new MemberDialog(new Member()) { Owner = MainWindow.Current }.ShowModal()) Load();
        }

        private void OnOpen(object sender, RoutedEventArgs e) => Open(Of(sender));
        private void OnRowClick(object sender, RowClickEventArgs e) { if (e.Item is MemberRow row) Open(row); }

        private void Open(MemberRow row)
        {
            MemberDetailDialog.Show(row.Id);
            // Reloads whatever the detail dialog did, because no result comes back from it.
            Load();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            // Edits a fresh copy fetched by Id rather than the row's own Member.
            var member = AppHost.Services.Members.Get(Of(sender).Id);
            if (new MemberDialog(member) { Owner = MainWindow.Current }.ShowModal()) Load();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var row = Of(sender);
            if (!Prompt.Confirm(Loc.F("Member.DeleteConfirm", row.Name), Loc.T("Common.Delete"), true, null)) return;
            // The list reloads only when Prompt.Try reports that the delete succeeded.
            if (Prompt.Try(() => AppHost.Services.Members.Delete(row.Id, AppHost.CurrentUser))) Load();
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            // The header labels are the localized texts of these keys.
            sb.AppendLine(string.Join(",", new[] { "Member.No", "Member.Name", "Member.Phone", "Member.Email", "Member.Birthday",
                "Member.Level", "Member.Points", "Member.TotalSpent", "Member.Visits", "Member.LastVisit" }.Select(Loc.T)));
            foreach (var r in _rows)
            {
                var m = r.Member;
                sb.AppendLine(Csv.Join(m.MemberNo, m.Name, m.Phone, m.Email, m.Birthday, r.LevelText,
                    m.Points.ToString(), m.TotalSpent.ToString("0.00"), m.VisitCount.ToString(),
                    m.LastVisitAt?.ToString("yyyy-MM-dd HH:mm")));
            }
            // The name carries the local time down to the minute.
            FileDialogs.ExportCsv($"members_{System.DateTime.Now:yyyyMMdd_HHmm}.csv", sb.ToString());
        }
    }
}
