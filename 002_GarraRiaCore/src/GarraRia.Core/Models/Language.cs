/*
 * Describes one language row with its code, names, flag and order. It has no generated id or
 * timestamps, and IsActive defaults to false here.
 */
using GarraRia.Core.Data;
namespace GarraRia.Core.Models
{
    [Table("languages")]
    public class Language
    {
        public string Code { get; set; }          // BCP-47 e.g. en-US, km-KH
        public string Name { get; set; }          // English name
        public string NativeName { get; set; }
        public string FlagEmoji { get; set; }
        public bool IsActive { get; set; }
        public bool IsDefault { get; set; }
        public int SortOrder { get; set; }
    }
}
