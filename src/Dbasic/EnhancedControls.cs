using System.Drawing;
using System.Windows.Forms;

namespace Dbasic.EnhancedControls
{
	/// <summary>
	/// A control that joins one of its events to a sub itself.
	/// </summary>
	public interface IEnhancedControl {
		void AddRunTimeEvent(string eventName, string subName);
	}

	/// <summary>
	/// A window of the program. Its client area is the device's screen, 240 x 268, and graphics
	/// draws on a surface of that size that the window shows as its background.
	/// </summary>
	public class CEnhancedForm : Form {

		private b4p main;

		public Graphics graphics;

		public CEnhancedForm(b4p main) {
			this.main = main;
			ClientSize = new Size(240, 268);
			BackgroundImage = new Bitmap(ClientSize.Width, ClientSize.Height);
			graphics = Graphics.FromImage(BackgroundImage);
		}

		public string name {
			get { return Name; }
			set { Name = value; }
		}

		/// <summary>
		/// The first form shown becomes the main form, which the b4p constructor runs; a later form
		/// just shows.
		/// </summary>
		public void show() {
			if (main.mainForm == null) {
				main.mainForm = this;
				main.shownForm = this;
			}
			else
				Show();
		}

		/// <summary>
		/// Closing the main form ends the program.
		/// </summary>
		public void AddEvents() {
			FormClosed += delegate {
				if (this == main.mainForm)
					main.CloseProgram();
			};
		}
	}

	public class CEnhancedLabel : Label {

		public CEnhancedLabel(b4p main) {
		}

		public string name {
			get { return Name; }
			set { Name = value; }
		}

		/// <summary>
		/// True shows what lies behind the label; false keeps its BackColor.
		/// </summary>
		public bool Transparent {
			get { return BackColor == Color.Transparent; }
			set {
				if (value)
					BackColor = Color.Transparent;
			}
		}
	}

	public class CEnhancedButton : Button {

		private b4p main;

		public CEnhancedButton(b4p main) {
			this.main = main;
		}

		public string name {
			get { return Name; }
			set { Name = value; }
		}

		/// <summary>
		/// A click sets b4p.sender to the button's name and runs the sub name + "_click".
		/// </summary>
		public void AddEvents() {
			main.CEnhancedObject.AddRunTimeEvent(this, name, "Click", name + "_click");
		}
	}
}
