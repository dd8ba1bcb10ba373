using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Velsara.Configuration {

	/// <summary>
	/// The ini file sections,
	/// This is a case insensitive dictionary, in seiralizable form.
	/// </summary>
    [Serializable]
	internal class SectionDictionary : Dictionary<string, ValueDictionary> {

		/// <summary>
		/// Deserializer constructor.
		/// </summary>
        protected SectionDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context) {
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public SectionDictionary()
			: base(StringComparer.CurrentCultureIgnoreCase) {
		}
	}
}
