namespace GarraRia.Infrastructure
{
    /// <summary>The colour and icon of a toast.</summary>
    public enum ToastKind
    {
        Success,
        Info,
        Warning,
        Error
    }
}
