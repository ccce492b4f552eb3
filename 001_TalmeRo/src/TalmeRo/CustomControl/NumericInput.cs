namespace GarraRia.CustomControl
{
    /// <summary>What <see cref="NumericUpDown"/> accepts: decimals ("0.##") or whole numbers ("0").</summary>
    public enum NumericInput
    {
        /// <summary>
        /// Shown with "0.##" unless StringFormat is set; the value itself is not rounded.
        /// </summary>
        Decimal,
        /// <summary>
        /// Values are rounded away from zero whenever they are set.
        /// </summary>
        Integer
    }
}
