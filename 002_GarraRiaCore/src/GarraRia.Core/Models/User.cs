using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    /// <summary>
    /// One sign-in account. PasswordHash and PinHash are one-way hashes, never the plain text;
    /// the app can only verify a guess against them.
    /// </summary>
    [Table("users")]
    public class User
    {
        public string Id { get; set; } = Ids.New();
        public string Username { get; set; }
        /// <summary>Hash of the account password.</summary>
        public string PasswordHash { get; set; }
        /// <summary>Hash of the quick-access PIN, or null if none is set.</summary>
        public string PinHash { get; set; }
        /// <summary>Human-readable name.</summary>
        public string DisplayName { get; set; }
        public UserRole Role { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime? LastLoginAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        /// <summary>What to show in the UI: the display name when set, else the username.</summary>
        [NotMapped] public string Name { get { return string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName; } }
    }
}
