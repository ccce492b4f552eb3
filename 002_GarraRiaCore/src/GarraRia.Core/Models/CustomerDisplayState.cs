using System.Collections.Generic;

namespace GarraRia.Core.Models
{
    /// <summary>A single rendered line on the customer-facing screen.</summary>
    public class DisplayLine
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
        /// <summary>Optional second line, e.g. selected options.</summary>
        public string Detail { get; set; }
    }

    /// <summary>One tax row shown to the guest.</summary>
    public class DisplayTax
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Everything the customer-facing second screen needs to render. A pure value object.
    /// </summary>
    public class CustomerDisplayState
    {
        /// <summary>What the screen is currently showing.</summary>
        public DisplayMode Mode { get; set; }

        /// <summary>Short heading shown above the lines.</summary>
        public string Title { get; set; }

        /// <summary>Number of items in the order.</summary>
        public int ItemCount { get; set; }

        public List<DisplayLine> Lines { get; set; } = new List<DisplayLine>();
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public List<DisplayTax> Taxes { get; set; } = new List<DisplayTax>();
        public decimal Tip { get; set; }
        public decimal Total { get; set; }

        /// <summary>The amount the payer handed over.</summary>
        public decimal Paid { get; set; }

        /// <summary>Change to return.</summary>
        public decimal Change { get; set; }

        /// <summary>The screen shown before any order exists.</summary>
        public static CustomerDisplayState Idle()
        {
            return new CustomerDisplayState { Mode = DisplayMode.Idle };
        }
    }
}
