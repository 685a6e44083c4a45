using System;
using System.Windows.Forms;
using Dbasic;
using Xunit;

// Forms are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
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

	[Fact]
	public void StartWithoutKeysShowsOnAndClosingEndsTheProgram() {
		string text = null;
		b4p program = Run(form => text = form.Controls["__main_label1"].Text);
		Assert.StartsWith("Current setting is ON", text);
		Assert.Empty(program.htControls);
	}
}
