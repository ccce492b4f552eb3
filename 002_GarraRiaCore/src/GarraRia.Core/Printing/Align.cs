namespace GarraRia.Core.Printing
{
    /// <summary>ESC/POS justification, the n of ESC a n.</summary>
    public enum Align : byte
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }
}
