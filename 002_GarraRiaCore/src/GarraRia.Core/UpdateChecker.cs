using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarraRia.Core
{
    /// <summary>Reads the published update manifest and compares versions.</summary>
    public static class UpdateChecker
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>Downloads <paramref name="baseUrl"/> + <paramref name="file"/>; throws when it cannot be read.</summary>
        public static async Task<ReleaseInfo> GetLatestAsync(string baseUrl, string file, string currentVersion)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), file)))
            {
                request.Headers.UserAgent.ParseAdd("TalmeRo/" + currentVersion);
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var release = Json.Deserialize<ReleaseInfo>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (string.IsNullOrWhiteSpace(release?.Version)) throw new InvalidDataException("The update manifest has no version.");
                    return release;
                }
            }
        }

        /// <summary>True when <paramref name="candidate"/> is a later dotted version than <paramref name="current"/>;
        /// parts compare as numbers and missing parts count as 0 ("1.2" = "1.2.0").</summary>
        public static bool IsNewer(string candidate, string current)
        {
            var a = Parts(candidate);
            var b = Parts(current);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        private static long[] Parts(string version)
        {
            var parts = (version ?? "").Trim().Split('.');
            var numbers = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                long.TryParse(parts[i], out numbers[i]);
            return numbers;
        }
    }
}
