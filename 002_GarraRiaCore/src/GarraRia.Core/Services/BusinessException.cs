using System;

namespace GarraRia.Core.Services
{
    /// <summary>
    /// A rule the user's request broke. Message is a text key (e.g. "Error.TableInUse"); the app
    /// shows its translation with <see cref="Args"/> filled into the placeholders.
    /// </summary>
    public class BusinessException : Exception
    {
        public BusinessException(string key, params object[] args) : base(key)
        {
            Args = args ?? new object[0];
        }

        public object[] Args { get; }
    }
}
