/*
 * Holds the command bindings and key-name lists read from an XML config through the inherited
 * Config readers, fills the form's list view and combo boxes from them, and writes them back out.
 * ReadConfig loads the file and fills the sorted command list, both key-name arrays and the pak
 * path, while ReadConfigFromResource refreshes only the command list. Edits go through
 * UpdateCommand into the shared ConfigEntry objects. WriteConfig copies those entries and the path
 * into the loaded document and SaveConfig writes it to a file, and the tests call them in that
 * order. WritePowermadPak turns the same entries into a Lua script stored in the archive at
 * PowermadPath.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Pakfile;

namespace PMC
{
	/// <summary>
	/// Powermad command configuration: the commands with their
	/// key bindings, the key names and the path of powermad.pak.
	/// </summary>
	public class Configuration : Config
	{
		// Name of the script entry in powermad.pak that holds the bindings
		public const string KeysEntryName = "Powermad/Keys.lua";

		// Members
		private SortedList<string, ConfigEntry> slCommands = new SortedList<string, ConfigEntry>();
		/// <summary>
		/// Empty until ReadConfig succeeds, so before that the fill methods leave the boxes with at
		/// most the blank item.
		/// </summary>
		private string[] asModifierKeys = new string[0];
		private string[] asAccessKeys = new string[0];
		private string sPowermadPath = string.Empty;

		// Powermad path
		public string PowermadPath
		{
			get { return sPowermadPath; }
			set { sPowermadPath = value; }
		}

		// Read/Write config
		public bool ReadConfig(string Filename)
		{
			// Load takes no argument, so the file name reaches the base class through the
			// inherited sFilename field.
			sFilename = Filename;
			try
			{
				Load();
				// Every read below works on the document that Load just parsed. A throw partway
				// through keeps the fields already set and leaves the rest as they were.
				ReadCommands();
				asModifierKeys = ReadKeyNames("ModifierKeys");
				asAccessKeys = ReadKeyNames("AccessKeys");
				sPowermadPath = ReadValue("Settings", "PowermadPath");
			}
			catch(Exception e)
			{
				// Config throws ConfigException, or NullReferenceException for a missing section
				// or attribute.
				string msg = "Reading " + Filename + " failed.\n" + e.Message;
				// The inner exception often carries the real cause, so its message goes on a
				// second line.
				if(e.InnerException != null)
				{
					msg += "\n" + e.InnerException.Message;
				}
				MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// The error has already been shown here, so callers only check the result.
				return false;
			}
			return true;
		}

		/// <summary>
		/// Unlike ReadConfig it catches nothing, so a missing resource or bad XML reaches the
		/// caller, and the key-name arrays are not read again.
		/// </summary>
		public void ReadConfigFromResource(string ResourceName)
		{
			// Only the bindings are replaced; the powermad path stays.
			LoadFromResource(ResourceName);
			ReadCommands();
		}

		public bool WriteConfig()
		{
			try
			{
				foreach(ConfigEntry entry in slCommands.Values)
				{
					// A cleared binding writes two empty strings as its attributes.
					WriteAttributeValue("Commands", entry.Command, "ModifierKey", entry.ModifierKey);
					WriteAttributeValue("Commands", entry.Command, "AccessKey", entry.AccessKey);
				}
				WriteValue("Settings", "PowermadPath", sPowermadPath);
			}
			catch(ConfigException)
			{
				// Only ConfigException becomes false; any other exception type reaches the caller.
				return false;
			}
			return true;
		}

		public bool SaveConfig(string Filename)
		{
			try
			{
				Save(Filename);
			}
			catch(ConfigException)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Puts the bindings as a Lua script into powermad.pak.
		/// </summary>
		public bool WritePowermadPak()
		{
			// One row follows the header line for each command, in the sorted order of slCommands,
			// with CRLF line ends; for example, QuickSave with Left Shift and F6 gives
			// PowermadKeys["QuickSave"] = { Modifier = "Left Shift", Key = "F6" }.
			StringBuilder script = new StringBuilder("PowermadKeys = {}\r\n");
			foreach(ConfigEntry entry in slCommands.Values)
			{
				script.Append("PowermadKeys[\"" + entry.Command + "\"] = { Modifier = \"" + entry.ModifierKey +
					"\", Key = \"" + entry.AccessKey + "\" }\r\n");
			}

			try
			{
				PakArchive pak = new PakArchive(sPowermadPath);
				// SetEntry replaces an entry that already has this name or appends a new one, so
				// repeated saves keep a single keys entry.
				pak.SetEntry(KeysEntryName, Encoding.ASCII.GetBytes(script.ToString()));
				// Save rewrites the whole file; if the constructor or SetEntry throws, the file on
				// disk is left untouched.
				pak.Save();
			}
			catch(Exception)
			{
				// No file at the path, not an archive or not writable
				return false;
			}
			return true;
		}

		// Commands
		public void UpdateCommand(string Command, string ModifierKey, string AccessKey)
		{
			// An unknown command throws KeyNotFoundException. The entry is changed in place, so a
			// row shows the change only after FillListViewItem runs again.
			ConfigEntry entry = slCommands[Command];
			entry.ModifierKey = ModifierKey;
			entry.AccessKey = AccessKey;
		}

		public string CommandDescription(string Command)
		{
			return slCommands[Command].Description;
		}

		// Controls
		public void FillListView(ListView Commands)
		{
			// Clearing first lets repeated calls, such as after loading defaults, replace the rows
			// instead of adding to them.
			Commands.Items.Clear();
			foreach(ConfigEntry entry in slCommands.Values)
			{
				ListViewItem item = new ListViewItem();
				entry.FillListViewItem(item);
				Commands.Items.Add(item);
			}
		}

		public void FillListViewItem(ListViewItem Item, string Command)
		{
			slCommands[Command].FillListViewItem(Item);
		}

		public void FillModifiersComboBox(ComboBox ModifierKeys, bool AddBlank)
		{
			FillComboBox(ModifierKeys, asModifierKeys, AddBlank);
		}

		public void FillKeysComboBox(ComboBox AccessKeys, bool AddBlank)
		{
			FillComboBox(AccessKeys, asAccessKeys, AddBlank);
		}

		public void PickCommandEntries(string Command, ComboBox AccessKeys, ComboBox ModifierKeys)
		{
			// A key that is not set picks the blank entry.
			ConfigEntry entry = slCommands[Command];
			// IndexOf gives -1 for a name that is not in the box, which clears the selection. An
			// empty key finds the blank item only if the box was filled with AddBlank true.
			AccessKeys.SelectedIndex = AccessKeys.Items.IndexOf(entry.AccessKey);
			ModifierKeys.SelectedIndex = ModifierKeys.Items.IndexOf(entry.ModifierKey);
		}

		private void FillComboBox(ComboBox Box, string[] KeyNames, bool AddBlank)
		{
			Box.Items.Clear();
			if(AddBlank)
			{
				Box.Items.Add(string.Empty);
			}
			Box.Items.AddRange(KeyNames);
		}

		private void ReadCommands()
		{
			// The commands are built in a local list and swapped in at the end, so a read that
			// throws partway keeps the previous commands. A duplicate name makes Add throw
			// ArgumentException.
			SortedList<string, ConfigEntry> commands = new SortedList<string, ConfigEntry>();
			foreach(string command in Keys("Commands"))
			{
				ConfigEntry entry = new ConfigEntry();
				entry.Command = command;
				entry.ModifierKey = ReadAttributeValue("Commands", command, "ModifierKey");
				entry.AccessKey = ReadAttributeValue("Commands", command, "AccessKey");
				entry.Description = ReadValue("Commands", command);
				commands.Add(command, entry);
			}
			slCommands = commands;
		}

		private string[] ReadKeyNames(string Section)
		{
			// Key children are read by 1-based index; for example, three keys give Key[1], Key[2]
			// and Key[3] in names[0] to names[2].
			string[] names = new string[NumberOfKeys(Section + "/Key")];
			for(int i = 0; i < names.Length; i++)
			{
				names[i] = ReadValue(Section, "Key[" + (i + 1) + "]");
			}
			return names;
		}
	}
}
