namespace GarraRia.Core.Models
{
    /// <summary>What the customer-facing screen shows.</summary>
    public enum DisplayMode
    {
        /// <summary>No order: the welcome screen.</summary>
        Idle,
        /// <summary>An order being taken.</summary>
        Order,
        /// <summary>The bill, with the amount due.</summary>
        Bill,
        /// <summary>Paid, with the change to return.</summary>
        Paid,
        /// <summary>The till is closed.</summary>
        Closed,
    }
}
