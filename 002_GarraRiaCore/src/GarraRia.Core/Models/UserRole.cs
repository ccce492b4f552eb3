namespace GarraRia.Core.Models
{
    /// <summary>
    /// What a user may do, lowest first: callers compare with &lt; and &gt;=. Stored as an integer
    /// in users.role.
    /// </summary>
    public enum UserRole
    {
        Waiter,
        Manager,
        Admin,
    }
}
