/*
 * Lays out visible children in rows of equal-width columns: the column count is as many as fit at
 * MinItemWidth with Spacing between them, optionally capped by MaxColumns, and the leftover width
 * is shared out so each row fills the panel. MeasureOverride and ArrangeOverride both call the
 * static Columns method, so measuring and arranging use the same arithmetic. Measure sizes each
 * child to the column width and sums row heights plus gaps. Arrange then places each row at the
 * height of its tallest child.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GarraRia.CustomControl
{
    // as many equal columns as fit at MinItemWidth, items stretched to fill the row
    public class AdaptiveGrid : Panel
    {
        public static readonly DependencyProperty MinItemWidthProperty =
            DependencyProperty.Register("MinItemWidth", typeof(double), typeof(AdaptiveGrid),
                new FrameworkPropertyMetadata(150.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty SpacingProperty =
            DependencyProperty.Register("Spacing", typeof(double), typeof(AdaptiveGrid),
                new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty MaxColumnsProperty =
            DependencyProperty.Register("MaxColumns", typeof(int), typeof(AdaptiveGrid),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double MinItemWidth
        {
            get { return (double)GetValue(MinItemWidthProperty); }
            set { SetValue(MinItemWidthProperty, value); }
        }

        public double Spacing
        {
            get { return (double)GetValue(SpacingProperty); }
            set { SetValue(SpacingProperty, value); }
        }

        public int MaxColumns
        {
            get { return (int)GetValue(MaxColumnsProperty); }
            set { SetValue(MaxColumnsProperty, value); }
        }

        // shared layout arithmetic
        public static int Columns(double width, double minItemWidth, double spacing, int maxColumns, out double itemWidth)
        {
            // Worked example: width 500, min 150, spacing 12 gives floor(512 / 162) = 3 columns;
            // adding one spacing to the width accounts for there being one fewer gap than items.
            int columns = double.IsInfinity(width) || width <= 0
                ? 1
                : Math.Max(1, (int)Math.Floor((width + spacing) / (Math.Max(1.0, minItemWidth) + spacing)));
            if (maxColumns > 0) columns = Math.Min(columns, maxColumns);

            // Continuing the example, (500 - 2 * 12) / 3 ≈ 158.67 per item. With unbounded or
            // non-positive width there is one column at MinItemWidth.
            itemWidth = double.IsInfinity(width) || width <= 0
                ? minItemWidth
                : Math.Max(0.0, (width - spacing * (columns - 1)) / columns);
            return columns;
        }

        protected override Size MeasureOverride(Size available)
        {
            int columns = Columns(available.Width, MinItemWidth, Spacing, MaxColumns, out double width);

            double totalHeight = 0;
            double rowHeight = 0;
            var count = 0;

            foreach (UIElement child in InternalChildren)
            {
                if (child == null || child.Visibility == Visibility.Collapsed) continue;

                // Height is unconstrained so the child reports its natural height, which sets the
                // row height.
                child.Measure(new Size(width, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);

                // Each time a row fills up, its height plus one gap is added; the row height then
                // restarts for the next row.
                if (++count % columns == 0)
                {
                    totalHeight += rowHeight + Spacing;
                    rowHeight = 0;
                }
            }

            // A partly filled last row adds its height here; if the last row was full, the gap
            // already added after it is removed. Example: 5 items in 3 columns adds row1 + 12 +
            // row2.
            if (count % columns != 0) totalHeight += rowHeight;
            else if (count > 0) totalHeight -= Spacing;

            // Under infinite width the panel asks for the columns' natural width; otherwise it
            // takes all the width offered.
            return new Size(double.IsInfinity(available.Width) ? columns * width + (columns - 1) * Spacing : available.Width, Math.Max(0, totalHeight));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int columns = Columns(finalSize.Width, MinItemWidth, Spacing, MaxColumns, out double width);

            var items = new List<UIElement>();
            foreach (UIElement child in InternalChildren)
            {
                if (child != null && child.Visibility != Visibility.Collapsed) items.Add(child);
            }

            double top = 0;
            for (int start = 0; start < items.Count; start += columns)
            {
                int end = Math.Min(start + columns, items.Count);

                double rowHeight = 0;
                for (int i = start; i < end; i++) rowHeight = Math.Max(rowHeight, items[i].DesiredSize.Height);

                for (int i = start; i < end; i++)
                {
                    // Every item in a row is arranged at the row's full height, so shorter items
                    // are stretched to match their tallest neighbour.
                    items[i].Arrange(new Rect((i - start) * (width + Spacing), top, width, rowHeight));
                }

                top += rowHeight + Spacing;
            }

            return finalSize;
        }
    }
}
