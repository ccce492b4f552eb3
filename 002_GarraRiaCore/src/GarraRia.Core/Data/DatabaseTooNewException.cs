/*
 * Thrown by Migrate and RestoreFrom when a file's highest applied schema version is above the
 * highest embedded script's version.
 */
using System;

namespace GarraRia.Core.Data
{
    /// <summary>The database file has a newer schema than this build supports.</summary>
    public class DatabaseTooNewException : Exception
    {
        /// <summary>
        /// With no databaseAppVersion, as from RestoreFrom, the message starts directly with the
        /// schema versions and omits the app-version sentence.
        /// </summary>
        public DatabaseTooNewException(int databaseVersion, int supportedVersion, string databaseAppVersion = null)
            : base((databaseAppVersion == null ? "" :
                    "The database was last used by ELLETOR Restaurant " + databaseAppVersion + "; this is version " + Database.AppVersion + ". ")
                + $"The database has schema version {databaseVersion}, but this version of the program only supports up to {supportedVersion}. Install the latest version of ELLETOR Restaurant.")
        {
            DatabaseVersion = databaseVersion;
            SupportedVersion = supportedVersion;
        }

        public int DatabaseVersion { get; }
        public int SupportedVersion { get; }
    }
}
