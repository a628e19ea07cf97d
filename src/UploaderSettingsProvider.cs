namespace CaltaTix
{
	using System;
	using System.Configuration;
	using System.Collections.Specialized;
	using System.Reflection;
	using System.Xml;
	using System.IO;

	/// <summary>
	/// Keeps settings in an XML file named by context["filename"]. Each setting is a
	/// /settings/setting element, matched by name, with a value child.
	/// </summary>
	public class UploaderSettingsProvider : SettingsProvider
	{
		private XmlEscaper escaper;

		private XmlEscaper Escaper
		{
			get
			{
				if (escaper == null)
				{
					escaper = new XmlEscaper();
				}
				return escaper;
			}
		}

		public override string ApplicationName
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetName().Name;
			}
			// Ignored; the name always comes from the assembly.
			set
			{
				// do nothing
			}
		}

		public override void Initialize(
			string name, NameValueCollection config)
		{
			base.Initialize(this.ApplicationName, config);
		}

		public override SettingsPropertyValueCollection GetPropertyValues(
			SettingsContext context, SettingsPropertyCollection collection)
		{
			// Get the filename from the Settings Context
			string filename = (string)context["filename"];

			// Create a new collection
			SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();

			// Create a new XML document
			XmlDocument document = new XmlDocument();
			// No DTDs or external entities are resolved while loading the file.
			document.XmlResolver = null;

			// If the underlying file exists then read from it
			if (File.Exists(filename))
			{
				using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
				{
					// Load the document with the XML file
					document.Load(stream);
				}
			}

			// For each property setting in the property settings collection
			foreach (SettingsProperty property in collection)
			{
				// Add a new SettingsPropertyValue
				SettingsPropertyValue value = new SettingsPropertyValue(property);

				// Find the corresponding value node in the XML, if it exists
				XmlNode valueNode = document.SelectSingleNode(
					string.Format("/settings/setting[@name='{0}']/value", property.Name));

				// Check whether we've got both the SettingsProperty and the XmlNode
				if (valueNode != null)
				{
					// Get the value
					switch (property.SerializeAs)
					{
						// String values are stored escaped, so they are unescaped here. Xml values
						// are taken as markup.
						case SettingsSerializeAs.String:
							value.SerializedValue = this.Escaper.Unescape(valueNode.InnerText);
							break;
						case SettingsSerializeAs.Xml:
							value.SerializedValue = valueNode.InnerXml;
							break;
					}
				}

				/* If there is no value stored for the setting, or if there is no XML file in
				 * place, then we use the default value from the settings class definition.    */
				else if (property.DefaultValue != null)
				{
					// Used both when the file is missing and when it lacks this setting.
					value.SerializedValue = property.DefaultValue;
				}
				else
				{
					value.SerializedValue = null;
				}

				// Freshly loaded values are not dirty, so they are not rewritten until changed.
				value.IsDirty = false;
				values.Add(value);
			}

			return values;
		}

		public override void SetPropertyValues(
			SettingsContext context, SettingsPropertyValueCollection collection)
		{
			// Get the filenoame from the Settings Context
			string filename = (string)context["filename"];

			// Create new XML settings document
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;

			// A new file, as Save As makes, gets every value, not only the changed ones.
			bool newFile = !File.Exists(filename);

			/* If the file exists then load it
			 * otherwise create a file with the factory settings element. */
			if (!newFile)
			{
				// The existing file is loaded so that settings not written in this call keep their
				// stored values.
				document.Load(filename);
			}
			else
			{
				document.AppendChild(document.CreateElement("settings"));
			}

			// Select the settings node
			XmlNode settingsNode = document.SelectSingleNode("/settings");

			// For every property value in the settings property collection
			foreach (SettingsPropertyValue value in collection)
			{
				// Check whether it is dirty
				XmlNode valueNode = null;

				// A failure on one value, such as text that is not well-formed XML, is caught and
				// the remaining values are still saved.
				try
				{
					if (value.IsDirty || newFile)
					{
						// See if we've got an existing setting node
						string name = value.Name;
						string xpath = string.Format("/settings/setting[@name='{0}']", name);
						XmlNode node = document.SelectSingleNode(xpath);

						/* If we've got an existing setting node then use the value node if there is one,
						 * otherwise create a new element and name attribute and append them to the document. */
						if (node != null)
						{
							valueNode = node.SelectSingleNode("value");
						}
						else
						{
							node = document.CreateElement("setting");

							XmlAttribute nameAttribute = document.CreateAttribute("name");
							nameAttribute.Value = name;
							node.Attributes.Append(nameAttribute);

							XmlAttribute serializeAsAttribute = document.CreateAttribute("serializeAs");
							serializeAsAttribute.Value = value.Property.SerializeAs.ToString();
							node.Attributes.Append(serializeAsAttribute);

							settingsNode.AppendChild(node);
						}

						// If we had no node, either existing or new, create a new value node
						if (valueNode == null)
						{
							valueNode = document.CreateElement("value");
							node.AppendChild(valueNode);
						}

						// Set the value
						switch (value.Property.SerializeAs)
						{
							case SettingsSerializeAs.String:
								valueNode.InnerText = this.Escaper.Escape((string)value.SerializedValue);
								break;
							case SettingsSerializeAs.Xml:
								XmlDocument serializedValue = new XmlDocument();
								// Reparsed so only the root element is stored, which drops any XML
								// declaration.
								serializedValue.LoadXml((string)value.SerializedValue);
								valueNode.InnerXml = serializedValue.DocumentElement.OuterXml;
								break;
						}
					}
				}
				catch (Exception)
				{
				}
			}

			// Save XML document
			string dirName = Path.GetDirectoryName(filename);
			// The filename must include a directory. For a bare name GetDirectoryName returns an
			// empty string and CreateDirectory throws.
			Directory.CreateDirectory(dirName);
			document.Save(filename);
		}

		/// <summary>
		/// Escapes through a scratch element: "a&lt;b" becomes "a&amp;lt;b" and back. Null and
		/// empty strings pass through unchanged.
		/// </summary>
		private class XmlEscaper
		{
			private readonly XmlDocument doc;
			private readonly XmlElement temp;

			internal XmlEscaper()
			{
				this.doc = new XmlDocument();
				this.temp = doc.CreateElement("temp");
			}

			internal string Escape(string xmlString)
			{
				if (string.IsNullOrEmpty(xmlString))
				{
					return xmlString;
				}
				temp.InnerText = xmlString;
				return temp.InnerXml;
			}

			internal string Unescape(string escapedString)
			{
				if (string.IsNullOrEmpty(escapedString))
				{
					return escapedString;
				}
				// Throws XmlException if the text is not well-formed markup.
				temp.InnerXml = escapedString;
				return temp.InnerText;
			}
		}
	}
}
