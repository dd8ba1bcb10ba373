using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Velsara.Configuration {

	/// <summary>
	/// In-memory ini file. Values before the first section tag go to Values, and the rest go to
	/// Sections. Section names and keys are compared case-insensitively in the current culture.
	/// </summary>
	internal class ConfigurationFile {
		// Major sections
		private ValueDictionary _Values = new ValueDictionary();
		private SectionDictionary _Sections = new SectionDictionary();
		private string _FileName;
		/// <summary>
		/// Used only by Save when Encoding is null. Load with null lets ReadAllText pick the
		/// encoding from the byte order mark.
		/// </summary>
		private Encoding _DefaultEncoding = Encoding.Unicode;
		private Encoding _Encoding;

		/// <summary>
		/// Name of the file on disk.
		/// </summary>
		public string FileName {
			get { return _FileName; }
			set { _FileName = value; }
		}

		/// <summary>
		/// Untagged ini-file values.
		/// </summary>
		public ValueDictionary Values {
			get { return _Values; }
		}

		/// <summary>
		/// All tagged sections of the ini-file.
		/// </summary>
		public SectionDictionary Sections {
			get { return _Sections; }
		}

		/// <summary>
		/// The text encoding of the file.
		/// If set to <c>null</c> the default encoding -- UTF-16 with
		/// the unicode BOM preamble -- will be used. This auto-detects
		/// between Big- and Little-endian unicode encoding.
		/// </summary>
		public Encoding Encoding {
			get { return _Encoding; }
			set { _Encoding = value; }
		}

		/// <summary>
		/// Write a string setting to an .ini file.
		/// </summary>
		/// <param name="section">Section tag in ini file.</param>
		/// <param name="name">Key name in ini file.</param>
		/// <param name="value">Value to be written into the file.</param>
		public void WriteSetting(string section, string name, string value) {
			if (_Sections.ContainsKey(section) == false) {
				_Sections.Add(section, new ValueDictionary());
			}

			ValueDictionary current = _Sections[section];

			if (current.ContainsKey(name) == false) {
				current.Add(name, value);
				return;
			}

			current[name] = value;
		}

		/// <summary>
		/// Write an integer setting to an .ini file.
		/// </summary>
		/// <param name="section">Section tag in ini file.</param>
		/// <param name="name">Key name in ini file.</param>
		/// <param name="value">Value to be written into the file.</param>
		public void WriteSetting(string section, string name, int value) {
			// Invariant culture keeps the text parseable by the matching ReadSetting on any
			// locale.
			string valueString = value.ToString(CultureInfo.InvariantCulture);
			WriteSetting(section, name, valueString);
		}

		/// <summary>
		/// Write a double precision floating point setting to an .ini file.
		/// </summary>
		/// <param name="section">Section tag in ini file.</param>
		/// <param name="name">Key name in ini file.</param>
		/// <param name="value">Value to be written into the file.</param>
		public void WriteSetting(string section, string name, double value) {
			// Invariant culture always writes '.' as the decimal separator, which ReadSetting
			// expects.
			string valueString = value.ToString(CultureInfo.InvariantCulture);
			WriteSetting(section, name, valueString);
		}

		/// <summary>
		/// Read a string setting from an .ini file.
		/// </summary>
		/// <param name="section">Section tag in ini file.</param>
		/// <param name="name">Name of key in ini file.</param>
		/// <param name="defaultValue">Default value of string setting.</param>
		/// <returns>Value of setting in the ini file or the parameter's default value.</returns>
		public string ReadSetting(string section, string name, string defaultValue) {
			if (_Sections.ContainsKey(section) == false) {
				return defaultValue;
			}

			ValueDictionary keys = _Sections[section];

			if (keys.ContainsKey(name) == false) {
				return defaultValue;
			}

			// This can be null when the line had no '=' in it. Callers get null here, not
			// defaultValue.
			string retval = keys[name];
			return retval;
		}

		/// <summary>
		/// Read an integer setting from an .ini file.
		/// </summary>
		/// <param name="section">Section tag in ini file.</param>
		/// <param name="name">Name of key in ini file.</param>
		/// <param name="defaultValue">Default value of integer setting.</param>
		/// <returns>Value of setting in the ini file or the parameter's default value.</returns>
		public int ReadSetting(string section, string name, int defaultValue) {
			// The cast selects the string overload. Null then means the section or key is missing,
			// or the key had no value.
			string str = ReadSetting(section, name, (string)null);
			if (str == null) {
				return defaultValue;
			}
			int retval;
			// Unparsable text falls back to defaultValue instead of throwing.
			if (Int32.TryParse(
				str,
				NumberStyles.Integer,
				CultureInfo.InvariantCulture,
				out retval)) {
				//
				// Parse successful.
				//
				return retval;
			}
			return defaultValue;
		}

		/// <summary>
		/// Read a double precision floating point setting from an .ini file.
		/// </summary>
		/// <param name="section">Section tag in ini file.</param>
		/// <param name="name">Name of key in ini file.</param>
		/// <param name="defaultValue">Default value of integer setting.</param>
		/// <returns>Value of setting in the ini file or the parameter's default value.</returns>
		public double ReadSetting(string section, string name, double defaultValue) {
			string str = ReadSetting(section, name, (string)null);
			if (str == null) {
				return defaultValue;
			}
			double retval;
			if (Double.TryParse(
				str,
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out retval)) {
				//
				// Parse successful.
				//
				return retval;
			}
			return defaultValue;
		}

		/// <summary>
		/// Load the ini file from the disk file.
		/// </summary>
		public void Load() {
			//
			// Make sure that the filename is available.
			//
			if (String.IsNullOrEmpty(_FileName) == true) {
				throw new MissingPropertyException(
					"You must set the FilePath property before you try to load the ini file."
					);
			}

			//
			// Make sure that the file exists.
			//
			if (File.Exists(_FileName) == false) {
				throw new FileNotFoundException(
					String.Format(
						CultureInfo.CurrentCulture,
						"The ini file '{0}' does not exist.",
						_FileName));
			}

			// Load adds to the current contents and never clears them. Call Clear first to get
			// only the file's data.
			string rawData = "";
			bool fileLocked = false;
			int loopCount = 0;
			do {
				try {
					//
					// Open the file for read.
					// This will also close it again. There's no need to keep an open stream for this.
					//
					if (Encoding != null) {
						rawData = File.ReadAllText(this._FileName, this._Encoding);
					} else {
						rawData = File.ReadAllText(this._FileName);
					}
					fileLocked = false;
				} catch (IOException) {
					// An IOException, such as the file being in use, is retried every 10 ms. The
					// 102nd failure is rethrown, after about one second of waiting.
					if (loopCount > 100) {
						throw;
					}
					loopCount++;
					fileLocked = true;
					Thread.Sleep(10);
				}
			} while (fileLocked);

			//
			// Now we want to split out the lines.
			//
			int lineCount = 0;
			// Splits on CRLF or LF. A lone CR stays part of the line.
			string[] lines = rawData.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

			//
			// The currently active Values collection.
			// This changes as new sections are found.
			//
			ValueDictionary currentCollection = _Values;

			foreach (string currentLine in lines) {
				lineCount++;
				// An empty array makes TrimStart remove whitespace, so the indentation Save writes
				// is dropped.
				string normalizedLine = currentLine.TrimStart(new char[] { });
				if (normalizedLine.Trim().StartsWith(";", StringComparison.Ordinal) == false) {
					string leftSide = null;
					string rightSide = null;
					// The tag is trimmed before the ']' check, so trailing spaces after ']' are
					// allowed.
					if (normalizedLine.StartsWith("[", StringComparison.Ordinal) == true) {

						//
						// Determine the new section name.
						//
						normalizedLine = normalizedLine.Trim();
						if (normalizedLine.EndsWith("]", StringComparison.Ordinal) == false) {
							throw new FileSyntaxException(
								String.Format(
									CultureInfo.CurrentCulture,
									"Unfinished section tag in ini file '{0}' line {1}: {2}",
									_FileName,
									lineCount,
									normalizedLine
									)
								);
						}
						// "[a]" gives "a". Spaces inside the brackets are kept, so "[ a ]" gives "
						// a ".
						leftSide = normalizedLine.Substring(1, normalizedLine.Length - 2);
						if (string.IsNullOrEmpty(leftSide) == true) {
							//
							// Empty section tag. This is not allowed. Eject.
							//
							throw new FileSyntaxException(
								String.Format(
									CultureInfo.CurrentCulture,
									"Section tag is blank in ini file '{0}' line {1}: {2}",
									_FileName,
									lineCount,
									normalizedLine
									)
								);
						}
						// A repeated section tag merges its keys into the earlier section.
						if (_Sections.ContainsKey(leftSide) == true) {
							//
							// When the section already exists, retrieve that instance of the collection.
							//
							currentCollection = _Sections[leftSide];
						} else {
							//
							// Create a new instance of the collection and
							// store it into the list of known sections indexed by its name.
							//
							currentCollection = new ValueDictionary();
							_Sections.Add(leftSide, currentCollection);
						}
					} else {
						// Splits at the first '=' only. "a = b=c" gives key "a " and value " b=c",
						// neither trimmed. Blank lines are skipped, and a later duplicate key
						// overwrites the earlier one.
						int index = normalizedLine.IndexOf('=');
						if (index >= 0) {
							leftSide = normalizedLine.Substring(0, index);
							rightSide = normalizedLine.Substring(index + 1);
						} else {
							leftSide = normalizedLine;
						}

						if (!string.IsNullOrEmpty(leftSide)) {
							if (currentCollection.ContainsKey(leftSide)) {
								currentCollection[leftSide] = rightSide;
							} else {
								currentCollection.Add(leftSide, rightSide);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Save the ini file to the disk file.
		/// </summary>
		public void Save() {
			//
			// Make sure that the filename is available.
			//
			if (string.IsNullOrEmpty(_FileName) == true) {
				throw new MissingPropertyException(
					"You must set the FilePath property before you try to load the ini file."
					);
			}

			string configAsString = "";

			foreach (KeyValuePair<string, string> entry in _Values) {
				// A null value is written as "key=" and reads back as an empty string, not null.
				configAsString += string.Format(CultureInfo.CurrentCulture, "{0}={1}" + Environment.NewLine, entry.Key, entry.Value);
			}

			foreach (KeyValuePair<string, ValueDictionary> section in _Sections) {
				// Each section is followed by indented keys and a blank line. Order follows
				// dictionary enumeration.
				configAsString += "[" + section.Key + "]" + Environment.NewLine;
				foreach (KeyValuePair<string, string> value in section.Value) {
					configAsString += string.Format(CultureInfo.CurrentCulture, "  {0}={1}" + Environment.NewLine, value.Key, value.Value);
				}
				configAsString += Environment.NewLine;
			}

			//
			// Open the file for create.
			//

			Encoding encodingToUse;
			if (_Encoding != null) {
				encodingToUse = _Encoding;
			} else {
				encodingToUse = _DefaultEncoding;
			}

			// GetBytes never emits the byte order mark, so it is prepended here for Load to detect
			// the encoding.
			byte[] preAmble = encodingToUse.GetPreamble();
			byte[] bytesInConfig = encodingToUse.GetBytes(configAsString);
			byte[] bytes = new byte[preAmble.Length + bytesInConfig.Length];

			Buffer.BlockCopy(preAmble, 0, bytes, 0, preAmble.Length);
			Buffer.BlockCopy(bytesInConfig, 0, bytes, preAmble.Length, bytesInConfig.Length);

			bool fileLocked = false;
			int loopCount = 0;
			do {
				try {
					// Same retry rule as in Load.
					File.WriteAllBytes(_FileName, bytes);
					fileLocked = false;

				} catch (IOException) {
					if (loopCount > 100) {
						throw;
					}
					loopCount++;
					fileLocked = true;
					Thread.Sleep(10);
				}
			} while (fileLocked);
		}

		/// <summary>
		/// Clears data from the configuration file.
		/// </summary>
		public void Clear() {
			_Values.Clear();
			_Sections.Clear();
		}
	}
}
