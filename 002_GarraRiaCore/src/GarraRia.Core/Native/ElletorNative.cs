/*
 * Bridges managed code to the native elletor_core library. The data-contract classes describe the
 * JSON documents exchanged, and ElletorNative loads the library, checks its interface version and
 * marshals calls. Each wrapper such as Bill or SplitShares first calls EnsureAvailable, then sends
 * NUL-terminated UTF-8 input and decodes the reply from a managed buffer. The load result is
 * computed once under a lock and cached, so after a failed load every later call throws with the
 * same LoadError.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;

namespace GarraRia.Core.Native
{
    [DataContract] internal class TaxIn { [DataMember(Name = "value")] public string Value; [DataMember(Name = "is_percentage")] public bool IsPercentage; }
    /// <summary>
    /// Money fields are strings rather than decimal, so they serialize as JSON strings and the
    /// caller decides how they are formatted.
    /// </summary>
    [DataContract] internal class BillIn { [DataMember(Name = "subtotal")] public string Subtotal; [DataMember(Name = "discount")] public string Discount; [DataMember(Name = "tip")] public string Tip; [DataMember(Name = "taxes")] public System.Collections.Generic.List<TaxIn> Taxes; }
    [DataContract] internal class TaxLineOut { [DataMember(Name = "index")] public int Index; [DataMember(Name = "amount")] public string Amount; }
    /// <summary>
    /// Only the DataMember names define the wire format, so renaming a C# field is harmless while
    /// changing a Name breaks the exchange.
    /// </summary>
    [DataContract] internal class BillOut { [DataMember(Name = "subtotal")] public string Subtotal; [DataMember(Name = "discount")] public string Discount; [DataMember(Name = "net_subtotal")] public string NetSubtotal; [DataMember(Name = "tax")] public string Tax; [DataMember(Name = "tip")] public string Tip; [DataMember(Name = "total")] public string Total; [DataMember(Name = "tax_lines")] public System.Collections.Generic.List<TaxLineOut> TaxLines; }
    [DataContract] internal class DiscountIn { [DataMember(Name = "subtotal")] public string Subtotal; [DataMember(Name = "value")] public string Value; [DataMember(Name = "is_percent")] public bool IsPercent; }
    [DataContract] internal class TipIn { [DataMember(Name = "amount_before_tip")] public string AmountBeforeTip; [DataMember(Name = "percent")] public string Percent; }
    [DataContract] internal class SplitEquallyIn { [DataMember(Name = "total")] public string Total; [DataMember(Name = "parts")] public int Parts; }
    [DataContract] internal class SplitSharesIn { [DataMember(Name = "total")] public string Total; [DataMember(Name = "tax")] public string Tax; [DataMember(Name = "tip")] public string Tip; [DataMember(Name = "amounts")] public System.Collections.Generic.List<string> Amounts; }
    [DataContract] internal class ShareOut { [DataMember(Name = "amount")] public string Amount; [DataMember(Name = "tax")] public string Tax; [DataMember(Name = "tip")] public string Tip; [DataMember(Name = "subtotal")] public string Subtotal; }

    /// <summary>
    /// P/Invoke surface of the native calculation/security core. Every wire value is decimal
    /// text carried in JSON.
    /// </summary>
    internal static class ElletorNative
    {
        /// <summary>
        /// Used in three places: the DllImport attributes, the file name built in Available, and
        /// the name matched by the import resolver.
        /// </summary>
        internal const string DllName = "elletor_core";
        /// <summary>
        /// Available reports false unless elletor_abi_version returns exactly this value.
        /// </summary>
        public const int AbiVersion = 1;
        /// <summary>
        /// CallJson does not tell these apart; any result of zero or less throws with the raw code
        /// in its message.
        /// </summary>
        public const int ErrInput = -2, ErrInternal = -3;

        /// <summary>
        /// Null until Available first runs. After that it caches the outcome for the life of the
        /// process, and a failed load is never retried.
        /// </summary>
        private static bool? _loaded;

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_abi_version();
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_bill(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_discount(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_tip(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_suggested_cash(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_split_equally(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_split_shares(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_password_hash(byte[] password, int passwordLen, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_password_verify(byte[] password, int passwordLen, byte[] stored);

        /// <summary>
        /// Serialises the first load, because SetDllImportResolver throws if a resolver is
        /// registered twice for the same assembly.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Stays null on success; otherwise it holds the first failure reason found.
        /// </summary>
        public static string LoadError { get; private set; }

        public static bool Available
        {
            get
            {
                lock (SyncLock)
                {
                    if (_loaded.HasValue) return _loaded.Value;
                    // For example, a 64-bit process looks for <base
                    // directory>\x64\elletor_core.dll and a 32-bit one in the x86 folder.
                    string path = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        Environment.Is64BitProcess ? "x64" : "x86"), DllName + ".dll");
                    // Checked before TryLoad so a missing file gets its own message instead of a
                    // generic load failure.
                    if (!File.Exists(path))
                        LoadError = path + " not found";
                    else if (!NativeLibrary.TryLoad(path, out IntPtr handle))
                        LoadError = path + ": NativeLibrary.TryLoad failed";
                    else
                    {
                        // Points every DllImport of "elletor_core" at the handle just loaded,
                        // bypassing default probing; other names return IntPtr.Zero and fall back
                        // to normal resolution. It must run before any extern call, which is why
                        // it precedes elletor_abi_version.
                        NativeLibrary.SetDllImportResolver(typeof(ElletorNative).Assembly, (name, assembly, search) => name == DllName ? handle : IntPtr.Zero);
                        // A version mismatch or an exception from the entry point, such as a
                        // missing export, is recorded as LoadError and makes the load count as
                        // failed.
                        try { int abi = elletor_abi_version(); if (abi != AbiVersion) LoadError = path + ": interface version " + abi + ", expected " + AbiVersion; }
                        catch (Exception ex) { LoadError = path + ": " + ex.Message; }
                    }
                    // Success is defined solely by LoadError still being null after the checks
                    // above.
                    _loaded = LoadError == null;
                    return _loaded.Value;
                }
            }
        }

        /// <summary>
        /// Every public call goes through this guard, so it throws with the cached LoadError
        /// instead of hitting a failed P/Invoke.
        /// </summary>
        internal static void EnsureAvailable()
        {
            if (!Available) throw new InvalidOperationException(LoadError);
        }

        // -------- Marshalling --------
        internal static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
        // Decode a NUL-terminated native string; need counts the terminator.
        internal static string Decode(byte[] buffer, int need) { return Encoding.UTF8.GetString(buffer, 0, Math.Max(0, Math.Min(need, buffer.Length) - 1)); }

        /// <summary>
        /// The native call writes into a caller buffer and returns the number of bytes it needs,
        /// including the NUL terminator. For a 5000-byte reply, the first call returns 5000, the
        /// buffer is reallocated to 5000, the call runs again, and Decode returns 4999 bytes of
        /// text.
        /// </summary>
        private static string CallJson(Func<byte[], byte[], int, int> call, string name, string inputJson)
        {
            EnsureAvailable();
            byte[] input = Utf8(inputJson), output = new byte[4096];
            int need = call(input, output, output.Length);
            // Only one retry is made, with the same input. If the second call asks for more again,
            // the check below throws.
            if (need > output.Length) { output = new byte[need]; need = call(input, output, output.Length); }   // one-shot retry at exact size
            // Zero, negative codes and sizes still beyond the buffer are all reported the same
            // way, with the function name and raw result.
            if (need <= 0 || need > output.Length) throw new InvalidOperationException(name + " failed (" + need + ")");
            return Decode(output, need);
        }

        /// <summary>
        /// Each wrapper forwards raw JSON text and returns the raw reply text; none of them parses
        /// it.
        /// </summary>
        public static string Bill(string inputJson) { return CallJson(elletor_bill, "elletor_bill", inputJson); }
        public static string Discount(string inputJson) { return CallJson(elletor_discount, "elletor_discount", inputJson); }
        public static string Tip(string inputJson) { return CallJson(elletor_tip, "elletor_tip", inputJson); }
        public static string SuggestedCash(string inputJson) { return CallJson(elletor_suggested_cash, "elletor_suggested_cash", inputJson); }
        public static string SplitEqually(string inputJson) { return CallJson(elletor_split_equally, "elletor_split_equally", inputJson); }
        public static string SplitShares(string inputJson) { return CallJson(elletor_split_shares, "elletor_split_shares", inputJson); }

        /// <summary>
        /// A null password is hashed as an empty one. The password goes out by explicit length, not
        /// NUL-terminated, so embedded NUL characters are kept.
        /// </summary>
        public static string PasswordHash(string password)
        {
            EnsureAvailable();
            byte[] pwd = Encoding.UTF8.GetBytes(password ?? ""), output = new byte[512];
            // Unlike CallJson this uses a fixed 512-byte buffer with no retry, so a larger result
            // throws.
            int need = elletor_password_hash(pwd, pwd.Length, output, output.Length);
            if (need <= 0 || need > output.Length) throw new InvalidOperationException("elletor_password_hash failed (" + need + ")");
            return Decode(output, need);
        }

        /// <summary>
        /// Only a return value of exactly 1 counts as a match; error codes and every other value
        /// give false.
        /// </summary>
        public static bool PasswordVerify(string password, string stored)
        {
            EnsureAvailable();
            byte[] pwd = Encoding.UTF8.GetBytes(password ?? "");
            // The stored hash is sent NUL-terminated through Utf8, so a null stored value becomes
            // just "\0".
            return elletor_password_verify(pwd, pwd.Length, Utf8(stored)) == 1;
        }
    }
}
