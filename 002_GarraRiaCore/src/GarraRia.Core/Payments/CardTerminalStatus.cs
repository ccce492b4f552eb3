namespace GarraRia.Core.Payments
{
    /// <summary>Where a card transaction stands; shown as "CardTerminal." + the name.</summary>
    public enum CardTerminalStatus
    {
        /// <summary>Sent, waiting for the card.</summary>
        Waiting,
        InProgress,
        /// <summary>Stop was pressed; waiting for the terminal to confirm.</summary>
        Canceling,
        Approved,
        Canceled,
        /// <summary>Not charged.</summary>
        Failed,
        /// <summary>It cannot be told whether the card was charged.</summary>
        Unknown
    }
}
