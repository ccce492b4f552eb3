/*
 * Edits the device setup for one role on a private deep copy of the saved role config. Build lists
 * the catalog profiles for the role as radio buttons, and Show puts the chosen profile's settings
 * form in place. Each profile's form is cached, so typed values survive switching between
 * profiles, and Read validates and returns a new copy. The forms get lookup and pairing callbacks
 * that build a temporary device from the values typed so far. The status dot and text follow
 * DeviceManager.Changed while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using GarraRia.Core;
using GarraRia.Core.Devices;
using GarraRia.Devices;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
	/// <summary>
	/// A single device role editor: choose a profile, edit its settings, pair it, and see its status.
	/// </summary>
	public partial class PeripheralEditor
	{
		public PeripheralEditor( string role, RoleConfig saved )
		{
			InitializeComponent();
			Role  = role;
			// The JSON round trip makes an independent copy, so edits never touch the caller's
			// object until Read hands back a fresh one. A null input or a null result falls back
			// to an empty RoleConfig.
			_edit = Json.Deserialize<RoleConfig>( Json.Serialize( saved ?? new RoleConfig() ) ) ?? new RoleConfig();
			// KeepEdits and Read write into Settings by profile id, so the dictionary must exist
			// before the first Build.
			if ( _edit.Settings is null ) _edit.Settings = new Dictionary<string, Dictionary<string, string>>();
			TitleText.Text  = Loc.T( "Devices.Role." + role + ".Title" );
			HintText.Text   = Loc.T( "Devices.Role." + role + ".Hint" );
			TestButton.Content = Loc.T( "Devices.Role." + role + ".Test" );
			Build();
			DeviceManager.Changed += OnDevicesChanged;
			Unloaded += ( s, e ) => DeviceManager.Changed -= OnDevicesChanged;
			// Loaded first removes and then re-adds the handler, so reloading after Unloaded
			// subscribes exactly once. It also refreshes any status change missed while the
			// control was detached.
			Loaded   += ( s, e ) => { DeviceManager.Changed -= OnDevicesChanged; DeviceManager.Changed += OnDevicesChanged; UpdateStatus(); };
		}

		private const string None = "";
		private readonly RoleConfig _edit;
		/// <summary>
		/// Forms are keyed case-insensitively, matching the case-insensitive id match Build uses to
		/// reselect a profile.
		/// </summary>
		private readonly Dictionary<string, SettingsForm> _forms = new Dictionary<string, SettingsForm>( StringComparer.OrdinalIgnoreCase );
		/// <summary>
		/// While false, the radio Checked handlers do nothing, so rebuilding the list neither shows
		/// forms nor raises Changed.
		/// </summary>
		private bool _ready;
		public  string Role { get; }

		public event EventHandler TestRequested;
		public event EventHandler Changed;

		/// <summary>Populate the profile choices (sorted by name) and show the selected one's settings.</summary>
		public void Build()
		{
			// Captures values typed into existing forms before they are cleared. FormOf then
			// prefills the new forms from _edit.Settings, so nothing typed is lost.
			KeepEdits();
			_ready = false;
			_forms.Clear();
			// Prefers the radio that is still checked, then the saved profile, then the not-used
			// option.
			var selected = SelectedId ?? ( _edit.Profile ?? "" );
			ProfilePanel.Children.Clear();
			ProfilePanel.Children.Add( Option( None, Loc.T( "Devices.NotUsed" ), null, true ) );
			foreach ( var profile in DeviceManager.Catalog.ForRole( Role )
			                                       .OrderBy( p => DeviceManager.DisplayName( p ), StringComparer.CurrentCultureIgnoreCase ) )
			{
				var supported = DeviceManager.Factory.Supports( profile );
				var note      = supported ? SettingFields.Text( profile.Description, Loc.CurrentCode, null ) : Loc.F( "Devices.UnsupportedDriver", profile.Driver );
				ProfilePanel.Children.Add( Option( profile.Id, DeviceManager.DisplayName( profile ), note, supported ) );
			}
			// A saved profile that is no longer in the catalog is still listed, but disabled and
			// with a note. Because it is disabled, it cannot be chosen below.
			if ( selected != None && DeviceManager.Catalog.Get( selected ) is null )
				ProfilePanel.Children.Add( Option( selected, selected, Loc.T( "Devices.ProfileMissing" ), false ) );
			_ready = true;
			// Falls back to the first radio, which is always the not-used option. For example, if
			// the saved id is missing from the catalog, its option is disabled and "not used" gets
			// checked.
			var chosen = ProfilePanel.Children.OfType<RadioButton>()
			                                   .FirstOrDefault( r => string.Equals( ( string ) r.Tag, selected, StringComparison.OrdinalIgnoreCase ) && r.IsEnabled )
			 ?? ProfilePanel.Children.OfType<RadioButton>().First();
			chosen.IsChecked = true;
			Show( ( string ) chosen.Tag );
		}

		private RadioButton Option( string id, string name, string note, bool enabled )
		{
			var content = new StackPanel();
			content.Children.Add( new TextBlock { Text = name, FontWeight = FontWeights.Medium } );
			if ( !string.IsNullOrEmpty( note ) )
				content.Children.Add( new TextBlock { Text = note, Style = ( Style ) FindResource( "Muted" ), TextWrapping = TextWrapping.Wrap, Margin = new Thickness( 0,2,0,0 ) } );
			// The group name is per role, so editors for different roles on one page do not
			// uncheck each other.
			var radio = new RadioButton { Style = ( Style ) FindResource( "ProfileOption" ), GroupName = "profile-" + Role, Tag = id, Content = content, IsEnabled = enabled };
			radio.Checked += ( s, e ) => { if ( !_ready ) return; Show( id ); Changed?.Invoke( this, EventArgs.Empty ); };
			return radio;
		}

		/// <summary>
		/// Null when no radio is checked.
		/// </summary>
		private string SelectedId => ProfilePanel.Children.OfType<RadioButton>().FirstOrDefault( r => r.IsChecked == true )?.Tag as string;

		/// <summary>The profile picked in the form (not necessarily the saved one).</summary>
		public DeviceProfile SelectedProfile
		{
			get
			{
				var p = DeviceManager.Catalog.Get( SelectedId );
				// A profile whose driver the factory can't run counts as no selection. Read then
				// stores a null Profile but leaves that id's Settings as they were.
				return p != null && DeviceManager.Factory.Supports( p ) ? p : null;
			}
		}

		private void Show( string id )
		{
			var profile = DeviceManager.Catalog.Get( id );
			var usable  = profile != null && DeviceManager.Factory.Supports( profile );
			var form    = usable ? FormOf( profile ) : null;
			FieldsHost.Content     = form?.View;
			// The fields panel is hidden when the profile is unusable or defines no fields.
			FieldsPanel.Visibility = usable && DeviceFields.For( profile ).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			TestButton.IsEnabled   = usable;
			UpdateStatus();
		}

		/// <summary>The (cached) settings form for a profile, prefilled from the saved values and built with this
		/// driver's lookups and pairing, since those need the profile while the form only sees field keys.</summary>
		private SettingsForm FormOf( DeviceProfile profile )
		{
			// Cached forms keep their current values; saved values prefill a form only when it is
			// first created.
			if ( _forms.TryGetValue( profile.Id, out var form ) ) return form;
			var fields = DeviceFields.For( profile );
			form = new SettingsForm( fields, SettingFields.Merge( fields, _edit.ValuesOf( profile.Id ) ) )
			{
				Protect     = DeviceSecrets.Protect,
				IsLocalLookup = IsLocalLookup,
				Lookup      = ( lookup, values ) => LookupAsync( profile, lookup, values ),
				Pair        = ( values, show, cancel ) => PairAsync( profile, values, show, cancel )
			};
			// Edits in any form are passed on as this editor's Changed event.
			form.Changed += ( s, e ) => Changed?.Invoke( this, EventArgs.Empty );
			_forms[profile.Id] = form;
			return form;
		}

		/// <summary>Remember what was typed so switching profiles doesn't lose it.</summary>
		private void KeepEdits()
		{
			foreach ( var pair in _forms )
				_edit.Settings[pair.Key] = pair.Value.CurrentValues();
		}

		/// <summary>
		/// The edited profile and its settings, or null when something is missing (with why). A profile the
		/// installation doesn't ship keeps its saved values untouched.
		/// </summary>
		public RoleConfig Read( out string error )
		{
			error = null;
			// Copies the values from every cached form, not just the selected one, so settings for
			// other profiles are kept in the result.
			KeepEdits();
			var profile = SelectedProfile;
			_edit.Profile = profile?.Id;
			if ( profile != null )
			{
				var values = FormOf( profile ).Read( out var err );
				// Reports failure as the role title plus the form's message, for example "Title:
				// message".
				if ( values is null ) { error = TitleText.Text + ": " + err; return null; }
				_edit.Settings[profile.Id] = values;
			}
			return Json.Deserialize<RoleConfig>( Json.Serialize( _edit ) );
		}

		/// <summary>The setup to test (pairing, port), from what's typed but not necessarily saved.</summary>
		public DeviceSetup CurrentSetup()
		{
			var profile = SelectedProfile;
			// Uses the current values without validation, so a test can run before saving.
			return profile is null ? null : DeviceManager.SetupFor( Role, profile, FormOf( profile ).CurrentValues() );
		}

		/// <summary>
		/// These lookups are answered on this machine, without creating a device.
		/// </summary>
		private static bool IsLocalLookup( string lookup ) => lookup == DeviceFields.LookupSerialPorts || lookup == DeviceFields.LookupPaymentMethods || lookup == DeviceFields.LookupPrinters;

		/// <summary>A driver's answers to a field's question (serial ports and payment methods are local).</summary>
		private async Task<IList<KeyValuePair<string, string>>> LookupAsync( DeviceProfile profile, string lookup, Dictionary<string, string> values )
		{
			switch ( lookup )
			{
				case DeviceFields.LookupSerialPorts:
					// Sorting by length first puts COM2 before COM10.
					return System.IO.Ports.SerialPort.GetPortNames().Distinct().OrderBy( p => p.Length ).ThenBy( p => p ).Select( p => new KeyValuePair<string, string>( p, p ) ).ToList();
				case DeviceFields.LookupPaymentMethods:
					return Core.Models.PaymentMethod.Single.Where( m => m != Core.Models.PaymentMethod.Cash ).Select( m => new KeyValuePair<string, string>( m, Loc.PaymentName( m ) ) ).ToList();
				case DeviceFields.LookupPrinters:
					return Core.Printing.RawPrinter.InstalledPrinters().Select( p => new KeyValuePair<string, string>( p, p ) ).ToList();
			}
			// The device is temporary, built from the values being edited, and disposed once the
			// lookup ends. Drivers without setup actions throw.
			using ( var device = DeviceManager.Factory.Create( DeviceManager.SetupFor( Role, profile, values ) ) )
			{
				if ( !( device is IDeviceSetupActions loader ) ) throw new InvalidOperationException( "Not supported by driver " + profile.Driver );
				var result = await loader.LookupAsync( lookup, System.Threading.CancellationToken.None );
				// An option with no label shows its value instead.
				return result.Select( o => new KeyValuePair<string, string>( o.Value, o.Label ?? o.Value ) ).ToList();
			}
		}

		/// <summary>Runs the device's own pairing flow, handing each displayed code to the form to render.</summary>
		private async Task<string> PairAsync( DeviceProfile profile, Dictionary<string, string> values, Action<string,string> show, System.Threading.CancellationToken cancel )
		{
			using ( var device = DeviceManager.Factory.Create( DeviceManager.SetupFor( Role, profile, values ) ) )
			{
				if ( !( device is IDeviceSetupActions setup ) ) throw new InvalidOperationException( "Not supported by driver " + profile.Driver );
				var pairing = await setup.StartPairingAsync( "ELLETOR " + ( AppHost.Device.Current.TerminalName ?? Environment.MachineName ), cancel );
				show( pairing.Code, Loc.T( "Field.PairWaiting" ) );
				// Browser codes last ~5 min; check a bit past that, then stop.
				var until = DateTime.UtcNow.AddMinutes( 5.5 );
				while ( !pairing.Paired )
				{
					// Expiry or the deadline clears the shown code with a message and returns
					// null.
					if ( pairing.Expired || DateTime.UtcNow > until ) { show( null, Loc.T( "Field.PairExpired" ) ); return null; }
					// Polls every three seconds. Cancelling makes Delay or the check throw, and
					// that exception leaves the loop.
					await Task.Delay( TimeSpan.FromSeconds( 3 ), cancel );
					// A null reply keeps the last known state. Any other exception is ignored and
					// the loop tries again.
					try { pairing = ( await setup.CheckPairingAsync( pairing.Id, cancel ) ) ?? pairing; }
					catch ( Exception ex ) when ( !( ex is OperationCanceledException ) ) { /* transient (network); try again */ }
				}
				Log.Info( "Device paired (" + profile.Id + ")" );
				// The paired value goes back to the form, which handles storing it.
				return pairing.Value;
			}
		}

		private void OnDevicesChanged( object sender, EventArgs e ) => UpdateStatus();

		private void UpdateStatus()
		{
			var device = DeviceManager.Get( Role );
			StatusText.Text = DeviceManager.StatusLine( device );
			// No device gives muted, Online gives success, Error gives danger, and every other
			// status gives warning.
			var color = device is null ? "Brush.TextMuted"
			          : device.Status == DeviceStatus.Online    ? "Brush.Success"
			          : device.Status == DeviceStatus.Error     ? "Brush.Danger"
			          : "Brush.Warning";
			// A resource reference lets the dot follow later theme changes to the brush.
			StatusDot.SetResourceReference( Shape.FillProperty, color );
		}

		private void OnTest( object sender, RoutedEventArgs e ) => TestRequested?.Invoke( this, EventArgs.Empty );
	}
}
