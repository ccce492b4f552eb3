using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GarraRia.CustomControl
{
    // a DataGrid that raises RowClick with the item of the row clicked;
    // buttons inside a row act for themselves and raise nothing
    public class RowClickGrid : DataGrid
    {
        public event EventHandler<RowClickEventArgs> RowClick;

        public RowClickGrid()
        {
            // keep the look of the theme's DataGrid style
            SetResourceReference(StyleProperty, typeof(DataGrid));
            // The last argument makes this handler run even when an element inside the grid has
            // already marked the mouse-up as handled.
            AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnRowMouseUp), true);
        }

        private void OnRowMouseUp(object sender, MouseButtonEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            while (d != null && d != this)
            {
                // A click on a button inside a row belongs to that button and must not also count
                // as a row click.
                if (d is ButtonBase) return;
                if (d is DataGridRow row)
                {
                    RowClick?.Invoke(this, new RowClickEventArgs(row.Item));
                    return;
                }
                // Content elements such as a Run are not Visuals, and VisualTreeHelper.GetParent
                // throws on them, so their logical parent is used instead.
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
        }
    }
}
