using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Velsara.Configuration {

	/// <summary>
	/// Case insensitive string to string dictionary, in seiralizable form.
	/// </summary>
	[Serializable]
	internal class ValueDictionary : Dictionary<string, string> {

		/// <summary>
		/// Deserializer constructor.
		/// </summary>
		protected ValueDictionary(SerializationInfo info, StreamingContext context)
			: base(info, context) {
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ValueDictionary()
			: base(StringComparer.CurrentCultureIgnoreCase) {
		}
	}
}
