/*
 * Pager turns a record count into page navigation. It works out the page count from TotalCount and
 * PageSize, pulls PageIndex back into range, and publishes the read-only Summary, CanPrevious,
 * CanNext and Items values for its template to show. Any change to TotalCount, PageIndex or
 * PageSize goes through OnChanged into Update, which recomputes all of them together. The three
 * commands only write PageIndex, so their effect also reaches the display through Update. Numbers
 * builds the button list: a window of pages around the current one, plus the first and last page,
 * with PagerItem gaps for hidden runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GarraRia.Infrastructure;
using GarraRia.Mvvm;

namespace GarraRia.CustomControl
{
    /// <summary>Sayfa düğmesi ya da araya düşen atlama düğmesi.</summary>
    public class PagerItem
    {
        /// <summary>Sayfa numarası. Yalnız <see cref="IsGap"/> değilken anlamlı.</summary>
        public int Number { get; set; }

        /// <summary>Aralığın araya düştüğü yeri gösteren "…" düğmesi.</summary>
        public bool IsGap { get; set; }

        /// <summary>
        /// Numbers sets this only on the item whose number equals the current page. Gap items
        /// always leave it false.
        /// </summary>
        public bool IsCurrent { get; set; }

        /// <summary>
        /// Gap items show an ellipsis instead of Number, since Number carries no page for them.
        /// </summary>
        public string Text => IsGap ? "…" : Number.ToString(Loc.Culture);
    }

    /// <summary>
    /// Çok sayfalı listeler için ortak sayfalayıcı. Bilgi etiketi, sayfa
    /// başına kayıt sayısı ve sayfa düğmeleri tek denetimde durur; her liste
    /// aynı düzeni ayrı ayrı kurmaz.
    /// </summary>
    public class Pager : Control
    {
        /// <summary>Sayfa başına kayıt sayısı seçenekleri.</summary>
        public static readonly int[] PageSizes = { 20, 50, 100 };

        /// <summary>Toplam kayıt sayısı.</summary>
        public static readonly DependencyProperty TotalCountProperty =
            DependencyProperty.Register(
                nameof(TotalCount), typeof(int), typeof(Pager),
                new PropertyMetadata(0, OnChanged));

        /// <summary>Görüntülenen sayfa (1 tabanlı).</summary>
        public static readonly DependencyProperty PageIndexProperty =
            DependencyProperty.Register(
                nameof(PageIndex), typeof(int), typeof(Pager),
                new FrameworkPropertyMetadata(1,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnChanged));

        /// <summary>Bir sayfadaki kayıt sayısı.</summary>
        public static readonly DependencyProperty PageSizeProperty =
            DependencyProperty.Register(
                nameof(PageSize), typeof(int), typeof(Pager),
                new FrameworkPropertyMetadata(50,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnChanged));

        /// <summary>Sayfa başına kayıt seçeneğini gösterir.</summary>
        public static readonly DependencyProperty ShowPageSizeProperty =
            DependencyProperty.Register(
                nameof(ShowPageSize), typeof(bool), typeof(Pager),
                new PropertyMetadata(true));

        /// <summary>
        /// The key is private, so only Update can write Summary; outside code can read it but not
        /// set it.
        /// </summary>
        private static readonly DependencyPropertyKey SummaryPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(Summary), typeof(string), typeof(Pager),
                new PropertyMetadata(""));

        /// <summary>Toplam kayıt sayısını gösteren bilgi satırı.</summary>
        public static readonly DependencyProperty SummaryProperty = SummaryPropertyKey.DependencyProperty;

        /// <summary>
        /// Update stores a new list here every time instead of changing the old one, so each
        /// rebuild counts as a property change.
        /// </summary>
        private static readonly DependencyPropertyKey ItemsPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(Items), typeof(List<PagerItem>), typeof(Pager),
                new PropertyMetadata(null));

        /// <summary>Sayfa düğmeleri ve araya düşen sayfa atlama düğmesi.</summary>
        public static readonly DependencyProperty ItemsProperty = ItemsPropertyKey.DependencyProperty;

        /// <summary>
        /// Update sets this to current &gt; 1.
        /// </summary>
        private static readonly DependencyPropertyKey CanPreviousPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(CanPrevious), typeof(bool), typeof(Pager),
                new PropertyMetadata(false));

        /// <summary>Bir önceki sayfa düğmesi açık mı.</summary>
        public static readonly DependencyProperty CanPreviousProperty = CanPreviousPropertyKey.DependencyProperty;

        /// <summary>
        /// Update sets this to current &lt; pageCount. With a single page, both this and
        /// CanPrevious are false.
        /// </summary>
        private static readonly DependencyPropertyKey CanNextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(CanNext), typeof(bool), typeof(Pager),
                new PropertyMetadata(false));

        /// <summary>Bir sonraki sayfa düğmesi açık mı.</summary>
        public static readonly DependencyProperty CanNextProperty = CanNextPropertyKey.DependencyProperty;

        /// <summary>
        /// Points the control at its default style keyed by type.
        /// </summary>
        static Pager()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(Pager), new FrameworkPropertyMetadata(typeof(Pager)));
        }

        /// <summary>
        /// The closing Update call fills Summary and Items at construction. Default property values
        /// never run OnChanged, so without it they would stay "" and null until some property
        /// changed.
        /// </summary>
        public Pager()
        {
            PageSizeOptions = PageSizes
                .Select(n => new KeyValuePair<int, string>(n, Loc.F("Pager.PageSize", n)))
                .ToList();

            // The page number is written as given. Update clamps it: GoTo 9 with 5 pages resets
            // PageIndex to 5.
            GoToCommand = new DelegateCommand<int>(n => PageIndex = n);
            // Previous and Next step from CurrentPage, not from the raw PageIndex, so they start
            // from a page that is in range.
            PreviousCommand = new DelegateCommand(() => PageIndex = CurrentPage - 1);
            NextCommand = new DelegateCommand(() => PageIndex = CurrentPage + 1);

            Update();
        }

        public int TotalCount
        {
            get => (int)GetValue(TotalCountProperty);
            set => SetValue(TotalCountProperty, value);
        }

        /// <summary>
        /// PageIndex is 1-based. A value outside 1..PageCount is accepted, then put back into range
        /// by Update.
        /// </summary>
        public int PageIndex
        {
            get => (int)GetValue(PageIndexProperty);
            set => SetValue(PageIndexProperty, value);
        }

        /// <summary>
        /// A zero or negative size is treated as 1 when pages are counted.
        /// </summary>
        public int PageSize
        {
            get => (int)GetValue(PageSizeProperty);
            set => SetValue(PageSizeProperty, value);
        }

        public bool ShowPageSize
        {
            get => (bool)GetValue(ShowPageSizeProperty);
            set => SetValue(ShowPageSizeProperty, value);
        }

        public string Summary => (string)GetValue(SummaryProperty);

        /// <summary>Sayfa düğmeleri ve araya düşen sayfa atlama düğmesi.</summary>
        public List<PagerItem> Items => (List<PagerItem>)GetValue(ItemsProperty);

        /// <summary>Bir önceki sayfa düğmesi açık mı.</summary>
        public bool CanPrevious => (bool)GetValue(CanPreviousProperty);

        /// <summary>Bir sonraki sayfa düğmesi açık mı.</summary>
        public bool CanNext => (bool)GetValue(CanNextProperty);

        /// <summary>Sayfa başına kayıt seçenekleri; değer, gösterilen metin.</summary>
        public List<KeyValuePair<int, string>> PageSizeOptions { get; }

        public ICommand GoToCommand { get; }

        public ICommand PreviousCommand { get; }

        public ICommand NextCommand { get; }

        /// <summary>
        /// This is ceiling division, with at least one page. For 101 records at 50 per page: (101 +
        /// 49) / 50 = 3. For 0 records the result is still 1.
        /// </summary>
        private int PageCount => Math.Max(1,
            (TotalCount + Math.Max(1, PageSize) - 1) / Math.Max(1, PageSize));

        private int CurrentPage => Math.Min(Math.Max(1, PageIndex), PageCount);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Pager)d).Update();
        }

        /// <summary>
        /// The Update recomputes every derived value in one pass from the current properties.
        /// </summary>
        private void Update()
        {
            int pageCount = PageCount;
            int current = CurrentPage;
            // SetCurrentValue keeps any two-way binding on PageIndex in place. It runs Update once
            // more, nested; that pass finds the index in range and does not loop.
            if (PageIndex != current) SetCurrentValue(PageIndexProperty, current);

            // N0 formats the total with group separators in the app culture.
            SetValue(SummaryPropertyKey, Loc.F("Pager.Total", TotalCount.ToString("N0", Loc.Culture)));
            SetValue(CanPreviousPropertyKey, current > 1);
            SetValue(CanNextPropertyKey, current < pageCount);
            SetValue(ItemsPropertyKey, Numbers(current, pageCount));
        }

        /// <summary>Geçerli sayfanın iki yanında ikişer sayfa, ilk ve son sayfa; aradaki boşluklar atlama düğmesiyle gösterilir.</summary>
        internal static List<PagerItem> Numbers(int current, int count)
        {
            // The window is at most two pages on each side of current, cut off at 1 and at count.
            int from = Math.Max(1, current - 2);
            int to = Math.Min(count, current + 2);

            var items = new List<PagerItem>();

            if (from > 1)
            {
                Add(1);
            }

            // If from is 3, only page 2 would be hidden, so page 2 is shown instead of a gap.
            // Example: current 5 gives 1, 2, 3..7.
            if (from == 3)
            {
                Add(2);
            }
            else if (from > 3)
            {
                items.Add(new PagerItem { IsGap = true });
            }

            for (int p = from; p <= to; p++)
            {
                Add(p);
            }

            // This mirrors the left side. With current 6 and count 20, the list is 1, …, 4..8, …,
            // 20. With count 1, the only item is page 1.
            if (to == count - 2)
            {
                Add(count - 1);
            }
            else if (to < count - 2)
            {
                items.Add(new PagerItem { IsGap = true });
            }

            if (to < count)
            {
                Add(count);
            }

            return items;

            // Add marks an item as current when its number matches the current page.
            void Add(int n) => items.Add(new PagerItem { Number = n, IsCurrent = n == current });
        }
    }
}
