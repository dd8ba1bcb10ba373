using System;

namespace Velsara.Configuration {

	/// <summary>
	/// A property that the operation needs, such as the file name, is not set.
	/// </summary>
	[Serializable]
	public class MissingPropertyException : Exception {

		/// <summary>
		/// Constructor with the message.
		/// </summary>
		public MissingPropertyException(string message)
			: base(message) {
		}
	}
}
