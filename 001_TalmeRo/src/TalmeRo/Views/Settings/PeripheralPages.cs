using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using GarraRia.Core.Devices;
using GarraRia.Devices;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
	/// <summary>
	/// Shared behaviour of the peripheral tabs and the setup wizard: validate, save and apply profiles,
	/// and run one of the practical tests (open drawer, card test, display test).
	/// </summary>
	public static class PeripheralPages
	{
		/// <summary>Validates every editor, saves the profiles and applies them. False when something is missing.</summary>
		public static bool Save( IEnumerable<PeripheralEditor> editors )
		{
			// Work on a clone: if any editor fails, the stored config stays unchanged.
			var config = DeviceManager.Store.Current.Clone();
			foreach ( var editor in editors )
			{
				var role = editor.Read( out var error );
				// Stop at the first invalid editor. Nothing is saved or applied.
				if ( role is null ) { Prompt.Error( error, null ); return false; }
				// Roles without an editor here keep their current config.
				config.Roles[editor.Role] = role;
			}
			// If saving fails, the new profiles are not applied.
			if ( !Prompt.Try( () => DeviceManager.Store.Save( config ) ) ) return false;
			Log.Info( "Peripherals: " + string.Join( ", ", editors.Select( e => e.Role + "=" + ( config.Roles[e.Role].Profile ?? "none" ) ) ) );
			DeviceManager.Apply();
			return true;
		}

		/// <summary>Runs the role's "test" action (preconditions first, then a clear result).</summary>
		public static async void Test( string role )
		{
			var device = DeviceManager.Get( role );
			var title  = Loc.T( "Devices.Role." + role + ".Title" );
			// With no device, or one in error, show its status line instead of testing.
			if ( device is null || device.Status == DeviceStatus.Error )
			{
				Prompt.Info( DeviceManager.StatusLine( device ), title );
				return;
			}
			if ( role == DeviceRoles.CashDrawer )
			{
				PrintJobs.Drawer();
				return;
			}
			if ( role == DeviceRoles.CardTerminal )
			{
				var terminal = DeviceManager.CardTerminal;
				try
				{
					var text = await terminal.TestAsync( AppHost.Merchant?.CurrencyCode, System.Threading.CancellationToken.None );
					Prompt.Info( Loc.F( "CardTerminal.TestOk", text ), title );
				}
				catch ( Exception ex ) { Prompt.Error( Loc.F( "CardTerminal.TestFailed", ex is Core.Payments.CardTerminalException ? ex.Message : ex.GetBaseException().Message ), title ); }
				return;
			}
			// Any other role gets the customer display test.
			ShowTestScreen();
		}

		/// <summary>Puts a short sample on the customer display for a few seconds, then restores the previous screen.</summary>
		private static void ShowTestScreen()
		{
			var previous = CustomerDisplay.Current;
			// Sample totals agree: 2 × 1.99 = 3.98, plus 3.50 = 7.48. ItemCount 3 is the sum of
			// the quantities.
			var sample = new Core.Models.CustomerDisplayState
			{
				Mode = Core.Models.DisplayMode.Order,
				Title = Loc.T( "Ticket.TestPrint" ),
				ItemCount = 3,
				Subtotal = 7.48m, Total = 7.48m,
				Lines = new List<Core.Models.DisplayLine>
				{
					new Core.Models.DisplayLine { Name = Loc.T( "Devices.SampleItem1" ), Quantity = 2, UnitPrice = 1.99m, Amount = 3.98m },
					new Core.Models.DisplayLine { Name = Loc.T( "Devices.SampleItem2" ), Quantity = 1, UnitPrice = 3.50m, Amount = 3.50m }
				}
			};
			CustomerDisplay.ShowSample( sample );
			var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds( 5 ) };
			// Runs once. Restore only if the sample is still showing, so a screen shown meanwhile
			// is not replaced.
			timer.Tick += ( s, e ) => { timer.Stop(); if ( ReferenceEquals( CustomerDisplay.Current, sample ) ) CustomerDisplay.ShowSample( previous ); };
			timer.Start();
		}

		/// <summary>Problems with the device definition files, surfaced on the peripherals page.</summary>
		public static string ProfileErrors()
		{
			var errors = DeviceManager.Catalog.Errors;
			// Null when every definition file loaded.
			return errors.Count == 0 ? null : Loc.T( "Devices.ProfileErrors" ) + "\n" + string.Join( "\n", errors );
		}
	}
}
