/*
 * Adds, updates or removes a data provider entry in the DbProviderFactories list of the
 * system.data section in the machine configuration, or in a mapped alternative file. The section's
 * raw XML is parsed into a fragment, and the matching "add" element is found by its composed name.
 * That element is then removed, brought up to date, or created. Changes reach the Configuration
 * object only when something was modified, and reach disk only when Save or SaveAs is called after
 * Install or Uninstall.
 */
namespace ZalnoNo.ADOInstaller 
{
	using System;
	using System.Configuration;

	public class MachineConfigInstaller 
	{

		/// <summary>
		/// Once set to true, this flag is never reset, so it records whether any call on this
		/// instance changed the section.
		/// </summary>
		private string _alternateFileName;
		private Configuration _cfg;
		private bool _modified;

		public MachineConfigInstaller() : this(null) 
		{
		}

		/// <summary>
		/// Passing null opens the machine's own configuration; any other value is used as the path
		/// of a machine configuration file to map.
		/// </summary>
		public MachineConfigInstaller(string alternateFileName) 
		{
			_alternateFileName = alternateFileName;
			if (alternateFileName == null) 
			{
				_cfg = ConfigurationManager.OpenMachineConfiguration();
			}
			else 
			{
				_cfg = ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(alternateFileName));
			}
		}

		#region Public Members

		public string ConfigFile 
		{
			get { return _cfg.FilePath; }
		}

		/// <summary>
		/// Save does nothing unless an install or uninstall changed the section; SaveAs writes
		/// regardless of the flag.
		/// </summary>
		public void Save() 
		{
			if (_modified) 
			{
				_cfg.Save();
			}
		}
		public void SaveAs(string fileName) 
		{
			_cfg.SaveAs(fileName);
		}

		public void InstallDriver(ADODriverInfo driver) 
		{
			ChangeMachineConfig(driver, false);
		}

		public void UninstallDriver(ADODriverInfo driver) 
		{
			ChangeMachineConfig(driver, true);
		}
		#endregion

		private void ChangeMachineConfig(ADODriverInfo driver, bool doRemove) 
		{
			ConfigurationSection systemData = _cfg.GetSection("system.data");

			// A section with no registered handler comes back as a DefaultSection, which is what
			// allows the raw XML to be read and replaced; any other type is treated as missing.
			if (!(systemData is DefaultSection)) 
			{
				throw new InstallException("Configuration section system.data was not found.");
			}

			ConfigXmlDocument doc = new ConfigXmlDocument();
			// Whitespace is preserved so the rewritten XML keeps its layout, which also makes
			// whitespace nodes available for the removal step to drop.
			doc.PreserveWhitespace = true;

			System.Xml.XmlDocumentFragment fragment = doc.CreateDocumentFragment();

			fragment.InnerXml = systemData.SectionInformation.GetRawXml();
			if (fragment.FirstChild.Name != "system.data") 
			{
				throw new InstallException("Configuration section system.data was not found.");
			}

			System.Xml.XmlNode dbProviderFactoriesNode = fragment.FirstChild["DbProviderFactories"];
			if (dbProviderFactoriesNode == null) 
			{
				throw new InstallException("Configuration section DbProviderFactories was not found.");
			}

			// The entry is identified only by this composed name; for example, a short name "Foo"
			// with ADOVersion 3 gives "Foo3 Data Provider".
			string fullProviderName = string.Format("{0}{1} Data Provider", driver.ProviderShortDisplayName, driver.ADOVersion);

			System.Xml.XmlElement	provider=null;

			// Only "add" elements that have all four attributes count; if several match, the last
			// one is used.
			foreach (System.Xml.XmlNode node in dbProviderFactoriesNode.ChildNodes) 
			{

				if (node.Name == "add") 
				{

					System.Xml.XmlAttribute	name = node.Attributes["name"];
					System.Xml.XmlAttribute	invariant = node.Attributes["invariant"];
					System.Xml.XmlAttribute	description = node.Attributes["description"];
					System.Xml.XmlAttribute	type = node.Attributes["type"];

					if (name != null && invariant != null && description != null
						&& type != null && name.InnerText == fullProviderName) 
					{
						provider = node as System.Xml.XmlElement;
					}
				}
			}

			if (doRemove) 
			{

				if (provider != null) 
				{
					// The whitespace node after the element is removed first, so deleting the
					// entry does not leave an empty line behind.
					System.Xml.XmlNode node = provider.NextSibling;
					if (node != null && node.Name == "#whitespace") 
					{
						dbProviderFactoriesNode.RemoveChild(node);
					}
					dbProviderFactoriesNode.RemoveChild(provider);
					_modified = true;
					Console.WriteLine("Removed the existing provider registration.");
				}
			}
			else if (provider != null) 
			{
				// Each attribute is rewritten only when it differs, so re-installing an identical
				// driver changes nothing, although the "Updated" message is printed either way.
				System.Xml.XmlAttribute	name = provider.Attributes["name"];
				System.Xml.XmlAttribute	invariant = provider.Attributes["invariant"];
				System.Xml.XmlAttribute	description = provider.Attributes["description"];
				System.Xml.XmlAttribute	type = provider.Attributes["type"];

				if (name.InnerText != fullProviderName) 
				{
					name.InnerText = fullProviderName;
					_modified = true;
				}
				if (invariant.InnerText != driver.InvariantName) 
				{
					invariant.InnerText = driver.InvariantName;
					_modified = true;
				}
				if (description.InnerText != driver.ProviderDisplayName) 
				{
					description.InnerText = driver.ProviderDisplayName;
					_modified = true;
				}
				if (type.InnerText != driver.ProviderType) 
				{
					type.InnerText = driver.ProviderType;
					_modified = true;
				}
				Console.WriteLine("Updated the existing provider registration.");
			}
			else 
			{
				// A new entry is appended at the end of the list, with its four attributes set
				// from the driver.
				provider = doc.CreateElement("add");
				dbProviderFactoriesNode.AppendChild(provider);
				provider.SetAttribute("name", fullProviderName);
				provider.SetAttribute("invariant", driver.InvariantName);
				provider.SetAttribute("description", driver.ProviderDisplayName);
				provider.SetAttribute("type", driver.ProviderType);
				_modified = true;
				Console.WriteLine("Added a new provider registration.");
			}

			if (_modified) 
			{
				// This writes the edited XML into the in-memory section; because the flag is
				// cumulative, it may also run when only an earlier call made changes.
				systemData.SectionInformation.SetRawXml(fragment.InnerXml);
			}
		}
	}
}
