/*
 * Builds the dashboard's display state from one report snapshot. Load stamps the business date and
 * fetches the dashboard data, then derives the recent order rows, the header greeting with its
 * chips, and the week chart from that same data. Tick is meant for repeated calls: it reloads
 * everything once the business date differs from the stamped one, and otherwise refreshes only the
 * clock and greeting when the formatted time changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using GarraRia.Infrastructure;

namespace GarraRia.ViewModels
{
    /// <summary>보드의 데이터와 표시 조각.</summary>
    public class DashboardViewModel : BindableBase
    {
        public const double ChartHeight = 130;

        public string Greeting { get; private set; }
        public string GreetingIcon { get; private set; }
        public string RoleText { get; private set; }
        public string Today { get; private set; }
        public string Clock { get; private set; }
        public string StoreLine { get; private set; }
        public string TodaySummary { get; private set; }
        public bool CanManage { get; private set; }
        public List<HeroChip> Chips { get; private set; } = new List<HeroChip>();

        public List<ChartBar> Bars { get; private set; } = new List<ChartBar>();
        public string WeekTotal { get; private set; }
        public decimal? WeekGrowth { get; private set; }

        public DashboardData Data { get; private set; } = new DashboardData();
        public List<OrderRow> Recent { get; private set; } = new List<OrderRow>();

        public bool HasRecent => Recent.Count > 0;
        public bool HasTop => Data.TopToday.Count > 0;

        /// <summary>
        /// Business date stamped by Load; Tick compares against it to detect a day change, and
        /// LoadChart marks the bar with this date as today.
        /// </summary>
        private DateTime _loadedDate;

        public void Load()
        {
            // Set before LoadChart runs, because the chart's IsToday test reads this field.
            _loadedDate = Periods.BusinessToday;
            CanManage = AppHost.IsAtLeast(UserRole.Manager);

            Data = AppHost.Services.Reports.Dashboard();
            Recent = Data.Recent.Select(o => new OrderRow(o)).ToList();

            LoadHero();
            LoadChart();
            RaisePropertyChanged();
        }

        public void Tick()
        {
            if (Periods.BusinessToday != _loadedDate)
            {
                Load();
                return;
            }

            var now = DateTime.Now.ToString("t", Loc.Culture);
            // Unchanged text raises nothing, so repeated ticks within one displayed short time do
            // no work.
            if (now == Clock) return;

            Clock = now;
            UpdateGreeting();
            RaisePropertyChanged(nameof(Clock));
            RaisePropertyChanged(nameof(Greeting));
            RaisePropertyChanged(nameof(GreetingIcon));
        }

        private void LoadHero()
        {
            var user = AppHost.CurrentUser;
            UpdateGreeting();

            // Empty when nobody is signed in; otherwise a key built from the role, such as
            // Users.Role.Manager.
            RoleText = user == null ? "" : Loc.T("Users.Role." + user.Role);
            Today = DateTime.Now.ToString("D", Loc.Culture);
            Clock = DateTime.Now.ToString("t", Loc.Culture);

            StoreLine = AppHost.Services.Settings.RestaurantName + "  ·  " + AppHost.Device.Current.TerminalName;
            TodaySummary = Data.CompletedToday > 0
                ? Loc.F("Dashboard.TodaySummary", Data.CompletedToday, Loc.Money(Data.SalesToday), Loc.Money(Data.AverageToday))
                : Loc.T("Dashboard.NoSalesYet");

            var chips = new List<HeroChip>();
            // Shows free tables against the sum of available, active and reserved: 5 free, 3
            // active and 2 reserved pass 5 and 10.
            chips.Add(new HeroChip { IconKey = "Icon.Table2", Text = Loc.F("Dashboard.TablesFree", Data.AvailableTables, Data.AvailableTables + Data.ActiveTables + Data.ReservedTables) });

            // Open-order and reservation chips appear only for positive counts; open orders are
            // flagged for attention.
            if (Data.OpenOrders > 0)
                chips.Add(new HeroChip { IconKey = "Icon.Receipt", Text = Loc.F("Dashboard.OpenOrders", Data.OpenOrders, Loc.Money(Data.OpenAmount)), Attention = true });

            if (Data.ReservedTables > 0)
                chips.Add(new HeroChip { IconKey = "Icon.Lock", Text = Loc.F("Dashboard.Reserved", Data.ReservedTables) });

            Chips = chips;
        }

        private void LoadChart()
        {
            // DefaultIfEmpty keeps Max from throwing on an empty week, leaving max at 0.
            var max = Data.Week.Select(d => d.Sales).DefaultIfEmpty(0).Max();

            Bars = Data.Week.Select(d => new ChartBar
            {
                Label = d.Date.ToString("ddd", Loc.Culture),
                ValueText = d.Sales > 0 ? Loc.Money(d.Sales).Replace(".00", "") : "",
                Height = max <= 0 ? 2 : Math.Max(2, (double)(d.Sales / max) * ChartHeight),
                Tip = d.Date.ToString("D", Loc.Culture) + "\n" + Loc.Money(d.Sales) + " · " + Loc.F("Dashboard.OrdersN", d.Orders),
                IsToday = d.Date == _loadedDate,
            }).ToList();

            var total = Data.Week.Sum(d => d.Sales);
            WeekTotal = Loc.Money(total);

            // Growth compares the last two Week entries by position, not by date. It is null with
            // fewer than two entries or when the earlier entry is zero, which avoids dividing by
            // zero; 1000 then 1200 gives 20.0.
            var yesterday = Data.Week.LastOrDefault();
            var before = Data.Week.Count > 1 ? Data.Week[Data.Week.Count - 2] : null;

            WeekGrowth = yesterday != null && before != null && before.Sales > 0
                ? Math.Round((yesterday.Sales - before.Sales) / before.Sales * 100, 1)
                : (decimal?)null;
        }

        private void UpdateGreeting()
        {
            // Hours 0–5 are night, 6–11 morning, 12–17 afternoon and 18–23 evening; with no
            // signed-in user, the name argument is null.
            var hour = DateTime.Now.Hour;

            if (hour < 6)
            {
                Greeting = Loc.F("Dashboard.Night", AppHost.CurrentUser?.Name);
                GreetingIcon = "Icon.Moon";
            }
            else if (hour < 12)
            {
                Greeting = Loc.F("Dashboard.Morning", AppHost.CurrentUser?.Name);
                GreetingIcon = "Icon.Sunrise";
            }
            else if (hour < 18)
            {
                Greeting = Loc.F("Dashboard.Afternoon", AppHost.CurrentUser?.Name);
                GreetingIcon = "Icon.Sun";
            }
            else
            {
                Greeting = Loc.F("Dashboard.Evening", AppHost.CurrentUser?.Name);
                GreetingIcon = "Icon.Sunset";
            }
        }
    }
}
