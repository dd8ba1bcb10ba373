/*
 * Holds fixed printer and port name constants, hidden from COM.
 */
using System.Runtime.InteropServices;

namespace Velsara {
	[ComVisible(false)]
	internal static class Custom {
		public const string PRINTERNAME = @"VELSARA PDF Printer";
		public const string PORT = "VELSARA";
	}

}
