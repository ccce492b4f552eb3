using System;

namespace GarraRia.CustomControl
{
    /// <summary>A list row was clicked; <see cref="Item"/> is the row's data item.</summary>
    public class RowClickEventArgs : EventArgs
    {
        public RowClickEventArgs(object item)
        {
            Item = item;
        }

        /// <summary>
        /// Set once in the constructor; it is the clicked row's Item as it stands.
        /// </summary>
        public object Item { get; }
    }
}
