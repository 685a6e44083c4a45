using System;
using System.Collections;
using System.Reflection;

namespace Dbasic
{
	/// <summary>
	/// b4p's table of objects by name; a name that it does not hold reads null.
	/// </summary>
	public class CHtControls : Hashtable {
	}

	/// <summary>
	/// The comparer that b4p keeps for sorting numbers; no sub of this program sorts.
	/// </summary>
	public class CCompareNumbers {
	}

	/// <summary>
	/// An open stream of b4p.htStreams, closed when the program ends.
	/// </summary>
	public interface IStream {
		void Close();
	}

	/// <summary>
	/// The objects that the program makes at run time: their names, and their events joined to subs.
	/// </summary>
	public class CEnhancedObject {

		private b4p main;

		/// <summary>
		/// The name of each object, by the object.
		/// </summary>
		public Hashtable htShemotAzamim = new Hashtable();

		public CEnhancedObject(b4p main) {
			this.main = main;
		}

		/// <summary>
		/// Joins the event eventName of o to the sub subName of b4p.htSubs: when the event fires,
		/// b4p.sender holds name and the sub runs.
		/// </summary>
		public void AddRunTimeEvent(object o, string name, string eventName, string subName) {
			EventInfo ei = o.GetType().GetEvent(eventName);
			EventHandler handler = delegate {
				main.sender = name;
				((b4p.del0)main.htSubs[subName])();
			};
			ei.AddEventHandler(o, Delegate.CreateDelegate(ei.EventHandlerType, handler.Target, handler.Method));
		}
	}

	/// <summary>
	/// Conversions that the generated code calls.
	/// </summary>
	public class Other {

		public Other(b4p main) {
		}

		/// <summary>
		/// null reads "", anything else its text in b4p.cul: a DWORD 4 reads "4".
		/// </summary>
		public string GetStringFromObject(object o) {
			if (o == null)
				return "";
			return Convert.ToString(o, b4p.cul);
		}
	}
}
