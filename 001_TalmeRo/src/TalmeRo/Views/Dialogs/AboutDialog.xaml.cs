/*
 * Fills the about dialog's text from AppInfo and localized strings, and builds its feature list
 * from icon resources paired with localization keys. Clicking the company text opens
 * AppInfo.Website through the shell, and Escape closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
	public partial class AboutDialog : DialogWindow
	{
		public AboutDialog()
		{
			InitializeComponent();

			VersionText.Text = Loc.F("About.Version", AppInfo.Version);
			CompanyText.Text = AppInfo.Company;
			OfflineText.Text = Loc.T("About.OfflineNote");
			CopyrightText.Text = AppInfo.Copyright;

			// Built in code so every feature's icon resolves through FindResource, and
			// adding a feature is one line.
			FeatureList.ItemsSource = new[]
			{
				Make("Icon.Table2", "Tables"),
				Make("Icon.Utensils", "Orders"),
				Make("Icon.Printer", "Kitchen"),
				Make("Icon.Split", "Split"),
				Make("Icon.ChartColumn", "Reports"),
				Make("Icon.ShieldCheck", "Offline"),
			};
		}

		public class Feature
		{
			public Geometry Icon { get; set; }
			public string Title { get; set; }
			public string Text { get; set; }
		}

		/// <summary>
		/// Each key yields two lookups: "Tables" reads About.FeatTables and About.FeatTablesHint.
		/// FindResource throws if the icon key cannot be found.
		/// </summary>
		private Feature Make(string icon, string key) => new Feature
		{
			Icon = (Geometry)FindResource(icon),
			Title = Loc.T("About.Feat" + key),
			Text = Loc.T("About.Feat" + key + "Hint"),
		};

		/// <summary>Opens the company website. Best-effort — there may be no browser to land on.</summary>
		private void OnCompany(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Any exception from the launch is logged and swallowed, so a failed open leaves the
			// dialog as it is.
			try { Process.Start(new ProcessStartInfo(AppInfo.Website) { UseShellExecute = true }); } catch (Exception ex) { Log.Error("Open website", ex); }
		}

		private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key != System.Windows.Input.Key.Escape) return;
			e.Handled = true;
			Close();
		}
	}
}
