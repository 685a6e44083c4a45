using System;
using System.IO;
using System.Windows.Forms;
using Dbasic;
using Xunit;

// Forms and the registry folder are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
	const string State = "System\\CurrentControlSet\\Control\\Power\\State\\";
	static readonly string[] Keys = { "Resuming", "Suspend", "Unattended" };

	/// <summary>
	/// Points the stand-in registry at a new empty folder below the test run's folder.
	/// </summary>
	public static Registry.Registry NewRegistry() {
		string dir = Path.Combine("registry", Guid.NewGuid().ToString());
		Environment.SetEnvironmentVariable("COREDLL_REGISTRY", dir);
		Registry.Registry reg = new Registry.Registry();
		reg.RootKey(Registry.Registry.rtLocalMachine);
		return reg;
	}

	/// <summary>
	/// Runs the program as Main does, acts on its window once it is up, then closes it.
	/// </summary>
	static b4p Run(Action<Form> act) {
		EventHandler idle = null;
		idle = delegate {
			Application.Idle -= idle;
			Form form = Application.OpenForms[0];
			act(form);
			form.Close();
		};
		Application.Idle += idle;
		return new b4p(new string[0]);
	}

	static Registry.Registry NewRegistryWithKeys() {
		Registry.Registry reg = NewRegistry();
		foreach (string key in Keys)
			reg.CreateSubKey("", State + key);
		return reg;
	}

	[Fact]
	public void StartWithoutKeysShowsOnAndClosingEndsTheProgram() {
		NewRegistry();
		string text = null;
		b4p program = Run(form => text = form.Controls["__main_label1"].Text);
		Assert.StartsWith("Current setting is ON", text);
		Assert.Empty(program.htControls);
	}

	[Fact]
	public void StartWithResumingAtFourShowsOff() {
		NewRegistryWithKeys().SetDWordValue(State + "Resuming", "gpd0:", 4);
		string text = null;
		Run(form => text = form.Controls["__main_label1"].Text);
		Assert.StartsWith("Current setting is OFF", text);
	}

	[Theory]
	[InlineData("__main_gpson", 0, "Current setting is ON")]
	[InlineData("__main_gpsoff", 4, "Current setting is OFF")]
	public void ButtonStoresItsSettingUnderAllThreeKeys(string button, int value, string shown) {
		Registry.Registry reg = NewRegistryWithKeys();
		reg.SetDWordValue(State + "Resuming", "gpd0:", 4 - value);
		string text = null;
		Run(form => {
			((Button)form.Controls[button]).PerformClick();
			text = form.Controls["__main_label1"].Text;
		});
		Assert.StartsWith(shown, text);
		foreach (string key in Keys)
			Assert.Equal(value, reg.GetInt(State + key, "gpd0:"));
	}
}
