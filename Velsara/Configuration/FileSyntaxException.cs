using System;

namespace Velsara.Configuration {

	/// <summary>
	/// The ini file breaks the syntax, such as an unfinished or blank section tag.
	/// </summary>
	[Serializable]
	public class FileSyntaxException : Exception {

		/// <summary>
		/// Constructor with the message.
		/// </summary>
		public FileSyntaxException(string message)
			: base(message) {
		}
	}
}
