using System;
using System.Windows.Forms;

namespace KCDData
{
	public static class KCDData
	{
		/// \~english
		/// <summary>Virtual key code of a key name of System.Windows.Forms.Keys (case-insensitive), e.g. "A" → 65; the modifiers Shift, Control and Alt give the codes of their keys.</summary>
		/// <exception cref="StmParser.UnknownKeyNameException">Thrown when no single key has this name.</exception>
		public static int GetKeyCode(string name)
		{
			if (Enum.TryParse(name, true, out Keys k) && Enum.IsDefined(typeof(Keys), k))
				return (int)(k == Keys.Shift ? Keys.ShiftKey : k == Keys.Control ? Keys.ControlKey : k == Keys.Alt ? Keys.Menu : k);
			throw new StmParser.UnknownKeyNameException(name);
		}
	}
}
