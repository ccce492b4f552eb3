/*
 * Shows one member's card: contact details, loyalty level, totals, progress toward the next level,
 * notes and a point history. Load reads everything fresh from the members service. It runs at
 * construction and again after a points adjustment or an edit is accepted. Changed tells the
 * caller of Show whether any of those child dialogs saved something.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Pricing;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;

namespace GarraRia.Views.Dialogs
{
    /// <summary>The member's card: who they are, and the statement of their points.</summary>
    public partial class MemberDetailDialog : DialogWindow
    {
        private readonly string _id;

        public MemberDetailDialog(string memberId)
        {
            InitializeComponent();
            // The id must be set before Load, which reads everything through it.
            _id = memberId;
            Load();
        }

        /// <summary>
        /// Set only when a child dialog was accepted; Show returns it so callers know whether to
        /// refresh.
        /// </summary>
        public bool Changed { get; private set; }

        public static bool Show(string memberId)
        {
            var dialog = new MemberDetailDialog(memberId) { Owner = MainWindow.Current };
            // The dialog's own result is ignored; closing it is all that happens here.
            dialog.ShowModal();
            return dialog.Changed;
        }

        private void Load()
        {
            var member = AppHost.Services.Members.Get(_id);
            var row = new MemberRow(member);
            var settings = AppHost.Store;

            NameText.Text = member.Name + (member.IsActive ? "" : " · " + Loc.T("Member.Inactive"));
            // Null and empty parts are dropped before joining, e.g. number "M01", no phone and
            // email "a@b" gives "M01 · a@b".
            ContactText.Text = string.Join(" · ", new[] { member.MemberNo, member.Phone, member.Email,
                member.Birthday == null ? null : Loc.T("Member.Birthday") + " " + member.Birthday }
                .Where(s => !string.IsNullOrEmpty(s)));

            LevelText.Text = row.LevelText;
            // Gold and Silver get distinct badge styles; every other level gets the plain one.
            LevelBadge.Style = (Style)FindResource(row.Level == Loyalty.Gold ? "Badge.Warning"
                : row.Level == Loyalty.Silver ? "Badge.Info" : "Badge");

            PointsCard.Value = member.Points.ToString("N0", Loc.Culture);
            SpentCard.Value = Loc.Money(member.TotalSpent);
            VisitsCard.Value = member.VisitCount.ToString();

            // Shortens full month names, e.g. the en-US pattern "MMMM d" becomes "MMM d".
            var pattern = Loc.Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");
            LastCard.Value = member.LastVisitAt.HasValue ? member.LastVisitAt.Value.ToString(pattern, Loc.Culture) : "-";

            NextLevelText.Visibility = settings.LoyaltyEnabled ? Visibility.Visible : Visibility.Collapsed;
            // Gold or above shows its multiplier. Lower levels show the spend still needed for the
            // next threshold, e.g. SilverMinSpent 500 and 320 spent shows 180 to Silver.
            NextLevelText.Text = row.Level >= Loyalty.Gold
                ? Loc.F("Member.TopLevel", Loyalty.Multiplier(settings, row.Level))
                : Loc.F("Member.NextLevel", Loc.Money((row.Level == Loyalty.Standard ? settings.SilverMinSpent : settings.GoldMinSpent) - member.TotalSpent),
                    MemberRow.LevelName(row.Level + 1));

            NotesText.Text = member.Notes;
            NotesText.Visibility = string.IsNullOrEmpty(member.Notes) ? Visibility.Collapsed : Visibility.Visible;

            // PointLog is called with 200, and each entry is wrapped in a row for the grid.
            var log = AppHost.Services.Members.PointLog(_id, 200).Select(l => new PointLogRow(l)).ToList();
            LogGrid.ItemsSource = log;
            EmptyText.Visibility = log.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // A correction changes the balance, the level and the statement below: read them again.
        private void OnAdjust(object sender, RoutedEventArgs e)
        {
            // The member is fetched again so the adjustment dialog sees current data.
            if (!new PointsAdjustDialog(AppHost.Services.Members.Get(_id)) { Owner = this }.ShowModal()) return;
            Changed = true;
            Load();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            // Same after editing the member.
            if (!new MemberDialog(AppHost.Services.Members.Get(_id)) { Owner = this }.ShowModal()) return;
            Changed = true;
            Load();
        }
    }
}
