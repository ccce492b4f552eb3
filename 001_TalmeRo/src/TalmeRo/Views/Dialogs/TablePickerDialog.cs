/*
 * Shows the restaurant's tables as a grid of buttons so the user can pick one. The table list is
 * loaded once, in the constructor. Build then redraws the area filter and the table grid each time
 * the selected area changes. Each table button carries its table as DataContext, and OnTable reads
 * it back from there. OnTable turns away reserved tables with a warning; otherwise it stores the
 * table in Table and calls Accept. OnTakeout sets IsTakeout instead, so Table stays null on that
 * path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;
using GarraRia.Core.Models;

namespace GarraRia.Views.Dialogs
{
    public partial class TablePickerDialog : DialogWindow
    {
        private readonly List<DiningTable> _tables;
        /// <summary>
        /// Selected area filter; an empty string means all areas are shown. It starts empty, so the
        /// "all areas" segment is checked when the dialog opens.
        /// </summary>
        private string _area = "";

        public DiningTable Table { get; private set; }
        public bool IsTakeout { get; private set; }

        public TablePickerDialog()
        {
            InitializeComponent();
            _tables = AppHost.Services.Tables.All(false);
            Build();
        }

        private void Build()
        {
            // Only distinct, non-blank Local values become area segments, sorted by name. Tables
            // with a blank Local appear only under "all areas".
            var areas = _tables.Select(t => t.Local)
                               .Where(a => !string.IsNullOrWhiteSpace(a))
                               .Distinct().OrderBy(a => a).ToList();
            AreaPanel.Children.Clear();
            // The segment bar is hidden unless there are at least two areas, because one area
            // would filter nothing out.
            AreaPanel.Visibility = areas.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            AddArea(Loc.T("Tables.AllAreas"), "");
            foreach (var a in areas) AddArea(a, a);

            // With _area set to "Terrace", for example, only tables whose Local is exactly
            // "Terrace" remain.
            var shown = _tables.Where(t => string.IsNullOrEmpty(_area) || t.Local == _area).ToList();
            TableItems.ItemsSource = shown.Select(BuildButton).ToList();
            EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddArea(string text, string value)
        {
            var b = new RadioButton
            {
                Style = (Style)FindResource("Segment"), GroupName = "TableArea",
                Content = text, IsChecked = _area == value
            };
            // Choosing an area reruns Build. That also recreates these radio buttons, so IsChecked
            // is recomputed from the new _area.
            b.Click += (s, e) => { _area = value; Build(); };
            AreaPanel.Children.Add(b);
        }

        private FrameworkElement BuildButton(DiningTable table)
        {
            // Status is matched as exact strings. Any other value, including null, is drawn and
            // treated as available.
            bool reserved = table.Status == "RESERVED";
            bool occupied = table.Status == "ACTIVE";

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock
            {
                Text = table.Name, FontSize = 28, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
            };
            // Reads, for example, as the localized "Available" text, then " · ", then a capacity
            // such as 4.
            var state = new TextBlock
            {
                Text = Loc.T(reserved ? "Tables.Reserved" : occupied ? "Tables.Occupied" : "Tables.Available")
                       + " · " + table.Capacity,
                FontSize = 12, FontWeight = FontWeights.SemiBold
            };
            pill.Child = state;
            panel.Children.Add(name);
            panel.Children.Add(pill);

            // DataContext holds the table so that OnTable can tell which button was clicked.
            var btn = new Button
            {
                Style = (Style)FindResource("Btn.Outline"),
                Width = 112, Height = 84, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(4),
                Content = panel, DataContext = table
            };
            ControlHelper.SetCornerRadius(btn, new CornerRadius(14));

            if (occupied)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "Brush.Accent");
                // Tag is given the accent hover brush, only for occupied tables.
                btn.SetResourceReference(FrameworkElement.TagProperty, "Brush.AccentHover");
                name.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnAccent");
                pill.SetResourceReference(Border.BackgroundProperty, "Brush.OnAccentSoft");
                state.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnAccent");
            }
            else if (reserved)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "Brush.WarningSoft");
                name.SetResourceReference(TextBlock.ForegroundProperty, "Brush.WarningText");
                pill.SetResourceReference(Border.BackgroundProperty, "Brush.Warning");
                state.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnAccent");
            }
            else
            {
                name.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
                pill.SetResourceReference(Border.BackgroundProperty, "Brush.SuccessSoft");
                state.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SuccessText");
            }
            // The screen-reader name joins the localized table label with the same status and
            // capacity text shown on the pill.
            AutomationProperties.SetName(btn, Loc.F("Tables.TableN", table.Name) + ", " + state.Text);
            btn.Click += OnTable;
            return btn;
        }

        private void OnTable(object sender, RoutedEventArgs e)
        {
            var table = (DiningTable)((FrameworkElement)sender).DataContext;
            // Reserved tables stay visible but cannot be chosen; occupied tables can.
            if (table.Status == "RESERVED")
            {
                Toast.Warning(Loc.T("Tables.ReservedHint"));
                return;
            }
            Table = table;
            Accept();
        }

        private void OnTakeout(object sender, RoutedEventArgs e)
        {
            // Table is never assigned on this path, so it keeps its default of null.
            IsTakeout = true;
            Accept();
        }
    }
}
