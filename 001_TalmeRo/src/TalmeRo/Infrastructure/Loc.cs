/*
 * Holds the install's single UI language. SetLanguage swaps the merged XAML string dictionary,
 * sets the thread and default cultures, and refreshes ticket labels and the customer display. T
 * and F then read strings from whichever dictionary is merged, and the number helpers format with
 * Culture. DetectSystemLanguage maps the Windows cultures onto the shipped list through Match,
 * falling back to en-US.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;

namespace GarraRia.Infrastructure
{
    /// <summary>Localization. One language for the whole install.</summary>
    public static class Loc
    {
        /// <summary>
        /// Shipped languages. Each Code must have a Lang/{Code}.xaml resource, because SetLanguage
        /// builds the dictionary path from it.
        /// </summary>
        public static readonly List<Language> Languages = new List<Language>
        {
            new Language { Code = "en-US", Name = "English" },
            new Language { Code = "zh-CN", Name = "简体中文" }
        };

        public class Language
        {
            public string Code { get; set; }
            public string Name { get; set; }
        }

        /// <summary>Picks the shipped language the operator's Windows is set to: the UI language
        /// first, then the language Windows was installed with.</summary>
        public static string DetectSystemLanguage()
        {
            foreach (var culture in new[]
            {
                CultureInfo.CurrentUICulture,
                CultureInfo.InstalledUICulture
            })
            {
                var match = Match(culture);
                if (match != null)
                {
                    return match;
                }
            }

            // Neither culture matched, for example fr-FR when only English and Chinese are
            // shipped.
            return "en-US";
        }

        private static string Match(CultureInfo culture)
        {
            // The invariant culture names no language, so it counts as no match.
            if (culture == null || culture.Equals(CultureInfo.InvariantCulture))
            {
                return null;
            }

            var exact = Languages.FirstOrDefault(l => string.Equals(l.Code, culture.Name, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact.Code;
            }

            // A regional variant (en-GB, zh-Hans-CN) of a shipped language still belongs to it.
            var language = culture.TwoLetterISOLanguageName;
            // For en-GB there is no exact entry, and TwoLetterISOLanguageName gives en, so en-US
            // is returned; the first entry with that prefix wins.
            var sibling = Languages.FirstOrDefault(
                l => l.Code.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase));
            return sibling != null ? sibling.Code : null;
        }

        /// <summary>
        /// Stays en-US until SetLanguage runs; F, Qty, ForeignMoney and Money format with it.
        /// </summary>
        public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// The language dictionary that is merged now, kept so the next SetLanguage can remove it.
        /// </summary>
        private static ResourceDictionary _current;

        public static string CurrentCode => Culture.Name;
        public static void SetLanguage(string code)
        {
            // An unknown or null code falls back to en-US, so no missing dictionary is loaded.
            if (Languages.All(l => l.Code != code))
            {
                code = "en-US";
            }

            var dictionary = new ResourceDictionary
            {
                Source = new Uri("/TalmeRo;component/Lang/" + code + ".xaml", UriKind.Relative)
            };

            var merged = Application.Current.Resources.MergedDictionaries;
            // Removing the previous dictionary first leaves one language merged. The new one is
            // added last, so its keys win over dictionaries merged earlier.
            if (_current != null)
            {
                merged.Remove(_current);
            }
            merged.Add(dictionary);
            _current = dictionary;

            Culture = CultureInfo.GetCultureInfo(code);
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = Culture;
            // The process defaults also reach threads that have not set their own culture, not
            // only this one.
            CultureInfo.DefaultThreadCurrentCulture = Culture;
            CultureInfo.DefaultThreadCurrentUICulture = Culture;
            // Goes through the once-only override below, so only the first call sets the default
            // FrameworkElement language.
            FrameworkElement.LanguageProperty.OverrideMetadataSafe(XmlLanguage.GetLanguage(code));
            // Printed tickets and the customer display take their texts from the language too.
            if (AppHost.Services != null)
            {
                // Runs after the new dictionary is merged, so TicketText reads the new strings. It
                // is skipped when services are not built yet.
                AppHost.Services.Printing.Labels = TicketText.Current();
                GarraRia.Devices.CustomerDisplay.Refresh();
            }
        }

        public static string T(string key)
        {
            // Returns the key itself when there is no application, no such resource, or a resource
            // that is not a string; PaymentName relies on this.
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        public static string F(string key, params object[] args)
        {
            try
            {
                return string.Format(Culture, T(key), args ?? new object[0]);
            }
            catch (FormatException)
            {
                // A translation with a mismatched placeholder must not break the UI.
                return T(key);
            }
        }

        /// <summary>Turns a service exception into its localized sentence, appending the cause.</summary>
        public static string Error(System.Exception ex)
        {
            if (ex is BusinessException bx)
            {
                // A business exception's Message is a resource key, and its Args fill that
                // string's placeholders.
                return F(bx.Message, bx.Args);
            }
            return F("Error.Unexpected", ex.Message);
        }

        public static string Money(decimal value)
        {
            // Before services exist, the symbol defaults to a dollar sign.
            var symbol = AppHost.Services == null ? "$" : AppHost.Services.Settings.CurrencySymbol;
            return GarraRia.Core.Pricing.Money.Format(value, symbol, Culture);
        }

        public static string Qty(decimal value)
        {
            // Up to three decimals with trailing zeros dropped: 2.50 gives 2.5, 3 gives 3, and
            // 0.1234 gives 0.123.
            return value.ToString("0.###", Culture);
        }

        public static string PaymentName(string method)
        {
            if (GarraRia.Core.Models.PaymentMethod.IsForeign(method))
            {
                // Foreign cash shows as the local cash name followed by the currency code.
                return PaymentName("CASH") + " (" +
                    GarraRia.Core.Models.PaymentMethod.ForeignCode(method) + ")";
            }

            var key = "Payment." + method;
            var value = T(key);
            // An untranslated method comes back from T as the key itself, so the raw method code
            // is shown instead.
            return value == key ? method : value;
        }

        /// <summary>The ISO code leads, then the amount.</summary>
        public static string ForeignMoney(string code, decimal value)
        {
            // N2 keeps group separators: with en-US, EUR and 1234.5 give EUR 1,234.50.
            return code + " " + value.ToString("N2", Culture);
        }

        public static string OrderStatus(string status)
        {
            return T("Order.Status." + status);
        }
    }

    internal static class LanguagePropertyExtensions
    {
        private static bool _overridden;
        public static void OverrideMetadataSafe(this DependencyProperty property, XmlLanguage language)
        {
            // WPF accepts one metadata override per type; the flag makes later calls return
            // without touching it.
            if (_overridden)
            {
                return;
            }
            property.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(language));
            _overridden = true;
        }
    }
}
