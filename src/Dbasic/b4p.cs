/*
 * Builds a one-form GPS power-setting screen and runs it. The constructor creates all controls in
 * initialize, resets the global arrays, then runs __main_app_start, which shows the form and reads
 * three DWORD values named "gpd0:" under the local-machine power-state keys. Only the first of the
 * three values decides the status label: a value equal to "4" is reported as OFF, and anything
 * else as ON. The two button subs write 0 (ON) or 4 (OFF) into all three keys and update the
 * label. Each sub catches its own exceptions and reports them through ShowError. Subs are
 * registered by name in htSubs, and controls by name in htControls.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using Dbasic;
using Dbasic.EnhancedControls;
using Registry;

namespace Dbasic
{
	/// <summary>
	/// Wraps a double so that the * operator between a plain double and this type raises to a power
	/// rather than multiplying.
	/// </summary>
	public struct DDouble
    {
		private double d;

		public DDouble(double d)
		{
			this.d = d;
		}

		/// <summary>
		/// Returns a to the power b, so 2 * new DDouble(3) gives 8, and 9 * new DDouble(0.5) gives
		/// 3.
		/// </summary>
		public static double operator * (double a, DDouble b) 
		{
			return System.Math.Pow(a,b);
		}
		/// <summary>
		/// The implicit conversion lets a DDouble be used anywhere a double is expected, yielding
		/// the wrapped value unchanged.
		/// </summary>
		public static implicit operator double(DDouble m)
		{
			return m.d;
		}
    }

	public class b4p {
	
		#region global files

		/// <summary>
		/// The en-US culture is created with useUserOverride false, so the device's user settings
		/// cannot change how it formats or parses numbers and dates.
		/// </summary>
		public static System.Globalization.CultureInfo cul = new System.Globalization.CultureInfo( "en-US" , false );

		public static double scaleX = 1;
		public static double scaleY = 1;
		public static double fixX = 1;
		public static double fixY = 1;

		public static bool autoScale = false;

		public Color transColor = Color.Violet;

		public SolidBrush foreBrush = new SolidBrush(Color.Violet);

		/// <summary>
		/// Maps each sub name to a del0 delegate, for calling subs by string; initialize fills it.
		/// </summary>
		public Hashtable htSubs = new Hashtable();
		/// <summary>
		/// Maps control names to their objects; ShowError and CloseProgram walk this table to find
		/// timers, forms and disposables.
		/// </summary>
		public CHtControls htControls = new CHtControls();

		
		
		public System.Text.ASCIIEncoding ae=new System.Text.ASCIIEncoding();

		public string sender = "";


		public CEnhancedForm mainForm;
		/// <summary>
		/// Application.Run is given this form only when it is non-null after start-up; setting it
		/// is left to other code.
		/// </summary>
		public CEnhancedForm shownForm;
		/// <summary>
		/// Once set, ShowError returns true at once without showing a dialog, so no error prompts
		/// appear while the program is shutting down.
		/// </summary>
		public bool quitFlag;

		private Random rnd = new Random();

		#region CEnhancedObject Object

		public CEnhancedObject CEnhancedObject;
		#endregion
		#region Comparers

		public System.Collections.CaseInsensitiveComparer caseNotCompare;
		public System.Collections.Comparer caseCompare;
		public CCompareNumbers numbersCompare;
		#endregion
		
		public Hashtable htStreams =  new Hashtable();
		
		private Other Other;
		
		#endregion

		#region vars

		string var__main_gps2 = "";
		string var__main_gps3 = "";
		
		string var__main_number = "";
		string var__main_name = "";
		/// <summary>
		/// Holds the text form of the first registry value; it alone decides the label text in
		/// __main_app_start.
		/// </summary>
		string var__main_gps1 = "";
		
		private string[] localVars;
			
		public string dateFormat ;
			
		public string timeFormat ;
		
		public string b4pdir;

		public static string cPPC;
				
		public System.Threading.Thread tdRunning;

		/// <summary>
		/// Holds the exception that sent __main_app_start into its resume path.
		/// </summary>
		public System.Exception lastError;

		#endregion

		private string[] var__main_args;

		#region controls

		#region __main_form1 CEnhancedForm

		private Dbasic.EnhancedControls.CEnhancedForm __main_form1;

		#endregion
		#region __main_label2 CEnhancedLabel

		private Dbasic.EnhancedControls.CEnhancedLabel __main_label2;

		#endregion
		#region __main_label1 CEnhancedLabel

		private Dbasic.EnhancedControls.CEnhancedLabel __main_label1;

		#endregion
		#region __main_gpsoff CEnhancedButton

		private Dbasic.EnhancedControls.CEnhancedButton __main_gpsoff;

		#endregion
		#region __main_gpson CEnhancedButton

		private Dbasic.EnhancedControls.CEnhancedButton __main_gpson;

		#endregion
		#region __main_reg Registry

		private Registry.Registry __main_reg;

		#endregion
		#endregion

		private static void Main(string[] args) {
			new b4p(args);
		}

		/// <summary>
		/// Start-up order matters: initialize must run before __main_app_start, because that sub
		/// uses __main_form1 and __main_label1. Any exception thrown during these steps ends in the
		/// "Error loading program." box rather than a crash.
		/// </summary>
		public b4p(string[] args) {
			try {
			
				CEnhancedObject = new CEnhancedObject(this);
				Other = new Other(this);
				
						
				dateFormat = "MM/dd/yyyy";
				
				timeFormat = "HH:mm";
				
				tdRunning = System.Threading.Thread.CurrentThread;
						
				// CodeBase is a URI-style path, so the directory taken from it may still carry the
				// "file:" scheme prefix, which is stripped below.
				b4pdir = System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
				cPPC = "true";
				
				// The six removed characters are exactly the "file:\" prefix. cPPC becomes "false"
				// only when that prefix was present and the platform is not Windows CE; in every
				// other case it stays "true".
				if (b4pdir.StartsWith("file:\\")) {
					b4pdir = b4pdir.Remove(0,6);
					if (Environment.OSVersion.Platform != PlatformID.WinCE)
						cPPC = "false";
				}

				var__main_args = args;
				
				autoScale = true;

				initialize();
				
				_globals();
				
				__main_app_start();

				// If no form was marked as shown during start-up, the constructor returns without
				// a message loop and the program ends.
				if (shownForm != null) {
					Application.Run(shownForm);
				}
			}
			catch (Exception e) {
				MessageBox.Show("Error loading program.\n" + e.Message,"Basic4ppc",
					MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
			}
		}
		
		#region Global Declerations

		/// <summary>
		/// Resets the global arrays to empty ones and returns "", the same result every sub
		/// returns.
		/// </summary>
		private string _globals() {
				
			var__main_files = new String[0];
		
			var__main_binary = new byte[0];
			
			return "";
		}

		#endregion

		#region Subs and functions

		private object var__main_files;

		private object var__main_binary;

		/// <summary>
		/// Resume marker: 0 means a normal run, and 1 means the sub is being re-entered after a
		/// failed registry read.
		/// </summary>
		private int err__main_app_start;

		/// <summary>
		/// On a normal run, shows the form, creates a Registry rooted at the local machine, reads
		/// the three values, and then sets the label from the first one. If a read throws after
		/// errLine has been set to 1, the catch records the error, sets the marker to 1 and calls
		/// the sub again. The second run clears the marker and skips straight to the comparison,
		/// using whatever var__main_gps1 held; if it is still "", the label says ON.
		/// </summary>
		private string __main_app_start() {
			int errLine = 0;
		try {
			// The first part of the test is redundant with the second; together they match only
			// the value 1.
			if (err__main_app_start > 0 && err__main_app_start==1) {
				err__main_app_start = 0;
			}
			else {
		   /// Form   __main_form1.show
			__main_form1.show();
			
		   /// Object   __main_reg.new()

			// delete from the collection      
			if (htControls["__main_reg"] != null) {
				// The previous Registry instance is removed from the object-to-name map before it
				// is replaced, so the map holds only the current instance under "__main_reg".
				CEnhancedObject.htShemotAzamim.Remove(htControls["__main_reg"]);
			}

			__main_reg = new Registry.Registry();

			htControls["__main_reg"] = __main_reg;
			CEnhancedObject.htShemotAzamim[__main_reg] = "__main_reg";
						
		 
		   /// Object   __main_reg.RootKey
			__main_reg.RootKey(Registry.Registry.rtLocalMachine);

		   /// Set Variable to non-loacl var   __main_gps1
			errLine = 1;
			// errLine was set to 1 just above, so a missing key or a failed read from here on
			// takes the resume path instead of the error dialog. GetValue throws if the subkey
			// cannot be opened.
			var__main_gps1 = Other.GetStringFromObject(__main_reg.GetValue("System\\CurrentControlSet\\Control\\Power\\State\\Resuming", "gpd0:"));

		   /// Set Variable to non-loacl var   __main_gps2
			var__main_gps2 = Other.GetStringFromObject(__main_reg.GetValue("System\\CurrentControlSet\\Control\\Power\\State\\Suspend", "gpd0:"));

		   /// Set Variable to non-loacl var   __main_gps3
			var__main_gps3 = Other.GetStringFromObject(__main_reg.GetValue("System\\CurrentControlSet\\Control\\Power\\State\\Unattended", "gpd0:"));
			}

		   /// Compare Strings   __main_gps1
			if (LCompareEqual(var__main_gps1,"4")) {
		   /// Set Label's Caption   __main_label1
				__main_label1.Text = "Current setting is OFF: GPS is disabled by suspend-button, or sleep timeout, or if no application is using it.";
			}
			else {
		   /// Set Label's Caption   __main_label1
				__main_label1.Text = "Current setting is ON: GPS is active even after pressing suspend-button, or if device goes to sleep, it will, however, sleep if no application use it.";
			}
		
			// Every sub returns "", because callers invoke subs through del0, which expects a
			// string result.
			return "";
		}
		catch (Exception e) {
			// Failures that happen before errLine is set, such as in show or RootKey, skip the
			// resume path and go to ShowError instead.
			if (errLine>0)	{
				lastError = e;
				this.err__main_app_start = errLine;
				localVars = new String[0];
				return __main_app_start();
			}
			ShowError(e,"__main_app_start");
			return "";
		}
		}
			
		/// <summary>
		/// Writes DWORD 0 to "gpd0:" under the Resuming, Suspend and Unattended keys, then sets the
		/// ON text. The writes run in order, so if one fails, the earlier ones stay written and the
		/// label keeps its old text.
		/// </summary>
		private string __main_gpson_click() {
			try {
		   /// Object   __main_reg.new()

			// delete from the collection      
			if (htControls["__main_reg"] != null) {
				CEnhancedObject.htShemotAzamim.Remove(htControls["__main_reg"]);
			}

			// A fresh Registry is created on each click, so RootKey must be called on it again
			// before any write.
			__main_reg = new Registry.Registry();

			htControls["__main_reg"] = __main_reg;
			CEnhancedObject.htShemotAzamim[__main_reg] = "__main_reg";
						
		 
		   /// Object   __main_reg.RootKey
			__main_reg.RootKey(Registry.Registry.rtLocalMachine);

		   /// Object   __main_reg.SetValue
			__main_reg.SetDWordValue("System\\CurrentControlSet\\Control\\Power\\State\\Resuming", "gpd0:",0);

		   /// Object   __main_reg.SetValue
			__main_reg.SetDWordValue("System\\CurrentControlSet\\Control\\Power\\State\\Suspend", "gpd0:",0);

		   /// Object   __main_reg.SetValue
			__main_reg.SetDWordValue("System\\CurrentControlSet\\Control\\Power\\State\\Unattended", "gpd0:",0);

		   /// Set Label's Caption   __main_label1
			__main_label1.Text = "Current setting is ON: GPS is active even after pressing suspend-button or device goes to sleep, the GPS device will, however, sleep if no application use it.";
		
			return "";
		}
		catch (Exception e) {
			ShowError(e,"__main_gpson_click");
			return "";
		}
		}
			
		/// <summary>
		/// Mirrors __main_gpson_click but writes 4 to the same three values. This is the value
		/// __main_app_start compares against to report OFF.
		/// </summary>
		private string __main_gpsoff_click() {
			try {
		   /// Object   __main_reg.new()

			// delete from the collection      
			if (htControls["__main_reg"] != null) {
				CEnhancedObject.htShemotAzamim.Remove(htControls["__main_reg"]);
			}

			__main_reg = new Registry.Registry();

			htControls["__main_reg"] = __main_reg;
			CEnhancedObject.htShemotAzamim[__main_reg] = "__main_reg";
						
		 
		   /// Object   __main_reg.RootKey
			__main_reg.RootKey(Registry.Registry.rtLocalMachine);

		   /// Object   __main_reg.SetValue
			__main_reg.SetDWordValue("System\\CurrentControlSet\\Control\\Power\\State\\Resuming", "gpd0:",4);

		   /// Object   __main_reg.SetValue
			__main_reg.SetDWordValue("System\\CurrentControlSet\\Control\\Power\\State\\Suspend", "gpd0:",4);

		   /// Object   __main_reg.SetValue
			__main_reg.SetDWordValue("System\\CurrentControlSet\\Control\\Power\\State\\Unattended", "gpd0:",4);

		   /// Set Label's Caption   __main_label1
			__main_label1.Text = "Current setting is OFF: GPS is disabled by suspend-button, when device sleeps, or if no application is using it.";
		
			return "";
		}
		catch (Exception e) {
			ShowError(e,"__main_gpsoff_click");
			return "";
		}
		}
				
		/// <summary>
		/// Delegate shapes for subs taking zero to three string arguments; initialize registers
		/// only del0 subs.
		/// </summary>
		public delegate string del0();
		public delegate string del1(string a);
		public delegate string del2(string a,string b);
		public delegate string del3(string a,string b,string c);
		#endregion

		#region Support functions

		/// <summary>
		/// Controls that implement IEnhancedControl attach the event themselves. Any other entry,
		/// including a missing name, is passed to CEnhancedObject together with its name.
		/// </summary>
		private void AddRuntimeEvent(string name,string eventName,string subName) {
			if (htControls[name] is IEnhancedControl) {
				((IEnhancedControl)htControls[name]).AddRunTimeEvent(eventName,subName);
				return;
			}

			CEnhancedObject.AddRunTimeEvent(htControls[name],name,eventName,subName);
		}

		#region Compare functions

		/// <summary>
		/// Treats "" and "0" as equal in either order, so both ("", "0") and ("0", "") give true;
		/// all other pairs use ordinary string equality.
		/// </summary>
		public bool CompareEqual(string lSide, string rSide) {
			if ((lSide=="" && rSide=="0") || (lSide=="0" && rSide==""))
				return true;
			else
				return lSide==rSide;
		}
		
		/// <summary>
		/// One-sided version: ("", "0") is true but ("0", "") is false. __main_app_start uses it
		/// with "4" on the right, so the special case never applies there.
		/// </summary>
		public bool LCompareEqual(string lSide, string rSide) {
			if ((lSide=="" && rSide=="0"))
				return true;
			else
				return lSide==rSide;
		}
		
		/// <summary>
		/// The mirror of LCompareEqual: only ("0", "") gets the special match.
		/// </summary>
		public bool RCompareEqual(string lSide, string rSide) {
			if ((lSide=="0" && rSide==""))
				return true;
			else
				return lSide==rSide;
		}
		#endregion

		/// <summary>
		/// Returns true when the program is quitting, either because it already was or because the
		/// user chose No. It returns false when the user chose to continue.
		/// </summary>
		public bool ShowError(Exception ex, string subName) {
			Cursor.Current = Cursors.Default;

			#region Show an error and enables all timers.

			if (quitFlag)
				return true;

			// Only timers this call disabled are remembered, so timers that were already off stay
			// off after the dialog.
			ArrayList alTimers = new ArrayList();

			foreach (DictionaryEntry de in htControls) {
				object o = de.Value;
				if ((o is Timer) && ((Timer)o).Enabled ) {
					((Timer)o).Enabled = false;
					alTimers.Add(o);
				}
			}

			// Timers are stopped before the modal dialog, which keeps their ticks from raising
			// further errors while it is open.
			if (MessageBox.Show("An error occurred on sub " + subName + ".\r\n\r\n" + ex.Message + "\r\nContinue?","Basic4ppc",
				MessageBoxButtons.YesNo,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1 ) == DialogResult.No) {
				
				// quitFlag is set before mainForm is closed, so errors raised during the close get
				// no further dialogs.
				quitFlag = true;
				if (mainForm != null)
					mainForm.Close();
				return true;
			}
			// Re-enables exactly the timers collected above; this is reached only when the user
			// chose Yes.
			foreach (Timer o in alTimers) {
				o.Enabled = true;
			}
			
			return false;

			#endregion
		}

		/// <summary>
		/// Tears down in order: it sets the quit flag, clears the object-to-name map, closes and
		/// forgets all streams, then closes, stops and disposes every control entry. Finally it
		/// empties htControls and forces a garbage collection.
		/// </summary>
		public void CloseProgram() {
			quitFlag = true;

			shownForm = null;

			if (CEnhancedObject.htShemotAzamim != null) {
				CEnhancedObject.htShemotAzamim.Clear();
			}

			foreach (DictionaryEntry de in htStreams) {
				((IStream)de.Value).Close();
			}
			htStreams.Clear();

			// Forms other than mainForm are closed and timers are stopped. Any IDisposable entry
			// is then disposed whether or not it was closed, and exceptions from Dispose are
			// swallowed so one bad object cannot stop the loop.
			foreach (DictionaryEntry de in htControls) {
				#region Close the forms and the timers

				object o = de.Value;
				if ((o is CEnhancedForm) && (o != mainForm)) {
					((CEnhancedForm)o).Close();
				}
				else if (o is Timer) {
					((Timer)o).Enabled = false;
				}

				#endregion
				#region Because of VS Window Dispose methods are undependable, force dispose all objects.
				try {
					if (o != null && o is IDisposable) {
						((IDisposable)o).Dispose();
					}
				}
				catch {
				}
				#endregion
				
			}			
			htControls.Clear();

			GC.Collect();
			Cursor.Current = Cursors.Default;
		}


		/// <summary>
		/// Hashtable.Add throws on a duplicate key, so this method can run only once per instance.
		/// </summary>
		private void initialize() {
			this.htSubs.Add("__main_gpsoff_click",new del0(__main_gpsoff_click));
				this.htSubs.Add("__main_gpson_click",new del0(__main_gpson_click));
			this.htSubs.Add("__main_app_start", new del0(this.__main_app_start));
			// The form is filled with its back colour right away through its graphics surface,
			// before any control is added.
			__main_form1 = new Dbasic.EnhancedControls.CEnhancedForm(this);
				__main_form1.name = "__main_form1";
				
				__main_form1.Text = "TP2 Tweaks";
				
				__main_form1.BackColor = Color.FromArgb(-16777216);
				__main_form1.graphics.FillRectangle(new SolidBrush(__main_form1.BackColor),0,0,__main_form1.Width,__main_form1.Height);

				// Only the form and the two buttons get AddEvents; the labels are added without
				// event wiring.
				__main_form1.AddEvents();

				htControls.Add("__main_form1",__main_form1);
			
		  
			#region  __main_label2 CEnhancedLabel

			__main_label2 = new Dbasic.EnhancedControls.CEnhancedLabel(this);
				__main_label2.name = "__main_label2";
				
				__main_label2.Left = 5;
				
				__main_label2.Top = 245;
				
				__main_label2.Width = 230;
				
				__main_label2.Height = 20;
				
				__main_label2.Text = "by Sample Author   www.author.example";
				
				__main_label2.BackColor = Color.FromArgb(-16777216);
				__main_label2.ForeColor = Color.FromArgb(-13092808);;
				
				__main_label2.Enabled = true;
				
				__main_label2.Visible = true;
				
				__main_label2.Transparent = false;
				
				__main_label2.Font = new System.Drawing.Font(__main_label2.Font.Name,8,__main_label2.Font.Style);

				__main_form1.Controls.Add(__main_label2);
				
				htControls.Add("__main_label2",__main_label2);
			
			#endregion    

		  
			#region  __main_label1 CEnhancedLabel

			// This label starts empty; __main_app_start fills it with the current ON or OFF
			// status.
			__main_label1 = new Dbasic.EnhancedControls.CEnhancedLabel(this);
				__main_label1.name = "__main_label1";
				
				__main_label1.Left = 20;
				
				__main_label1.Top = 90;
				
				__main_label1.Width = 190;
				
				__main_label1.Height = 90;
				
				__main_label1.Text = "";
				
				__main_label1.BackColor = Color.FromArgb(-16777216);
				__main_label1.ForeColor = Color.FromArgb(-1);;
				
				__main_label1.Enabled = true;
				
				__main_label1.Visible = true;
				
				__main_label1.Transparent = false;
				
				__main_label1.Font = new System.Drawing.Font(__main_label1.Font.Name,9,__main_label1.Font.Style);

				__main_form1.Controls.Add(__main_label1);
				
				htControls.Add("__main_label1",__main_label1);
			
			#endregion    

		  
			#region  __main_gpsoff CEnhancedButton

			__main_gpsoff = new Dbasic.EnhancedControls.CEnhancedButton(this);
				__main_gpsoff.name = "__main_gpsoff";
				
				__main_gpsoff.Left = 125;
				
				__main_gpsoff.Top = 25;
				
				__main_gpsoff.Width = 85;
				
				__main_gpsoff.Height = 55;
				
				__main_gpsoff.Text = "Gps Off";
				
				__main_gpsoff.BackColor = Color.FromArgb(-16760704);
				__main_gpsoff.ForeColor = Color.FromArgb(-16777216);;
				
				__main_gpsoff.Enabled = true;
				
				__main_gpsoff.Visible = true;
				
				__main_gpsoff.Font = new System.Drawing.Font(__main_gpsoff.Font.Name,9,__main_gpsoff.Font.Style);

				// The Click events wired here are expected to reach __main_gpsoff_click and
				// __main_gpson_click by the names registered in htSubs.
				__main_gpsoff.AddEvents();

				__main_form1.Controls.Add(__main_gpsoff);
				
				htControls.Add("__main_gpsoff",__main_gpsoff);
			
			#endregion    

		  
			#region  __main_gpson CEnhancedButton

			__main_gpson = new Dbasic.EnhancedControls.CEnhancedButton(this);
				__main_gpson.name = "__main_gpson";
				
				__main_gpson.Left = 20;
				
				__main_gpson.Top = 25;
				
				__main_gpson.Width = 85;
				
				__main_gpson.Height = 55;
				
				__main_gpson.Text = "GPS On";
				
				__main_gpson.BackColor = Color.FromArgb(-16760704);
				__main_gpson.ForeColor = Color.FromArgb(-16777216);;
				
				__main_gpson.Enabled = true;
				
				__main_gpson.Visible = true;
				
				__main_gpson.Font = new System.Drawing.Font(__main_gpson.Font.Name,9,__main_gpson.Font.Style);

				__main_gpson.AddEvents();

				__main_form1.Controls.Add(__main_gpson);
				
				htControls.Add("__main_gpson",__main_gpson);
			
			#endregion    
		
		}
		#endregion
	}
}
