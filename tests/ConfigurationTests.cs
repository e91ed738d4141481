/*
 * Exercises Configuration against the config.xml beside the test binaries, following the calls the
 * main form makes: reading, filling the list view and key boxes, picking and changing bindings,
 * restoring defaults and saving. ReadShipped is shared with the pak tests and asserts that the
 * read succeeds, so every test starts from the same shipped bindings. Tests that need a file use a
 * temporary one and delete it in finally. Parallel test runs are turned off for the whole
 * assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using PMC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfigurationTests
{
	// The config.xml that the build ships beside PMC.exe
	public static readonly string ShippedConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml");

	public static Configuration ReadShipped()
	{
		Configuration cfg = new Configuration();
		Assert.True(cfg.ReadConfig(ShippedConfig));
		return cfg;
	}

	private static string RowText(Configuration cfg, string Command)
	{
		ListViewItem item = new ListViewItem();
		cfg.FillListViewItem(item, Command);
		// Column 1 holds the binding text, such as Left Ctrl + H, or an empty string when the
		// command has no keys.
		return item.SubItems[1].Text;
	}

	[Fact]
	public void StartListsTheCommandsAndKeyNamesOfConfigXml()
	{
		// The calls of frmMain_Load, in its order
		Configuration cfg = ReadShipped();
		ListView commands = new ListView();
		ComboBox modifierKeys = new ComboBox();
		ComboBox accessKeys = new ComboBox();
		cfg.FillListView(commands);
		cfg.FillModifiersComboBox(modifierKeys, true);
		cfg.FillKeysComboBox(accessKeys, true);

		XmlDocument doc = new XmlDocument();
		doc.Load(ShippedConfig);
		// The expected names are the XML element names under Commands; both sides are sorted, so
		// the order of the rows does not matter.
		string[] expected = doc.SelectNodes("/*/Commands/*").Cast<XmlNode>().Select(n => n.Name).OrderBy(n => n).ToArray();
		Assert.Equal(expected, commands.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(n => n).ToArray());
		Assert.Equal("Left Ctrl + H", commands.Items.Cast<ListViewItem>().Single(i => i.Text == "ToggleHUD").SubItems[1].Text);

		Assert.Equal(new object[] { "", "Left Ctrl", "Right Ctrl", "Left Shift", "Right Shift", "Left Alt", "Right Alt" },
			modifierKeys.Items.Cast<object>().ToArray());
		// The count includes the blank item that AddBlank true puts at index 0.
		Assert.Equal(1 + 26 + 10 + 12, accessKeys.Items.Count);
		Assert.Equal("", accessKeys.Items[0]);
		Assert.Equal("A", accessKeys.Items[1]);
		// The shipped file has an empty PowermadPath, and ReadConfig accepts it.
		Assert.Equal(string.Empty, cfg.PowermadPath);

		// A comment among the commands is no command
		string file = Path.GetTempFileName();
		try
		{
			// The comment becomes the first child of Commands. It is read through a plain Config,
			// so only Keys is checked here.
			doc.SelectSingleNode("/*/Commands").PrependChild(doc.CreateComment(" bindings "));
			doc.Save(file);
			Config commented = new Config(file);
			commented.Load();
			Assert.Equal(expected, commented.Keys("Commands").OrderBy(n => n).ToArray());
		}
		finally
		{
			File.Delete(file);
		}
	}

	[Fact]
	public void SelectShowsDescriptionAndPicksBothKeys()
	{
		Configuration cfg = ReadShipped();
		ComboBox modifierKeys = new ComboBox();
		ComboBox accessKeys = new ComboBox();
		cfg.FillModifiersComboBox(modifierKeys, true);
		cfg.FillKeysComboBox(accessKeys, true);

		Assert.Equal("Shows or hides the head-up display.", cfg.CommandDescription("ToggleHUD"));
		cfg.PickCommandEntries("ToggleHUD", accessKeys, modifierKeys);
		Assert.Equal("Left Ctrl", modifierKeys.SelectedItem);
		Assert.Equal("H", accessKeys.SelectedItem);

		// A command without a modifier picks the blank entry
		cfg.PickCommandEntries("QuickSave", accessKeys, modifierKeys);
		// Index 0 is the blank item, which is there because the box was filled with AddBlank true.
		Assert.Equal(0, modifierKeys.SelectedIndex);
		Assert.Equal("F5", accessKeys.SelectedItem);
	}

	[Fact]
	public void AssignAndClearChangeTheBindingAndItsRow()
	{
		Configuration cfg = ReadShipped();
		ListViewItem item = new ListViewItem();
		cfg.FillListViewItem(item, "QuickSave");

		cfg.UpdateCommand("QuickSave", "Left Shift", "F6");
		cfg.FillListViewItem(item, "QuickSave");
		Assert.Equal("Left Shift + F6", item.SubItems[1].Text);

		// Delete passes two empty strings
		cfg.UpdateCommand("QuickSave", string.Empty, string.Empty);
		cfg.FillListViewItem(item, "QuickSave");
		// The same item has been filled three times and must still have two subitems, so rows do
		// not grow on refill.
		Assert.Equal(2, item.SubItems.Count);
		Assert.Equal("", item.SubItems[1].Text);
	}

	[Fact]
	public void DefaultsBringBackTheBindingsAndKeepThePath()
	{
		Configuration cfg = ReadShipped();
		ListView commands = new ListView();
		cfg.FillListView(commands);
		cfg.UpdateCommand("ToggleHUD", string.Empty, "J");
		cfg.PowermadPath = "/games/pk/powermad.pak";

		cfg.ReadConfigFromResource("PMC.defaults.xml");
		cfg.FillListView(commands);

		Assert.Equal("Left Ctrl + H", RowText(cfg, "ToggleHUD"));
		Assert.Equal("/games/pk/powermad.pak", cfg.PowermadPath);
		// The defaults must hold as many commands as the shipped file.
		Assert.Equal(ReadShipped().Keys("Commands").Length, commands.Items.Count);
	}

	[Fact]
	public void SaveWritesBindingsAndPathThatReadBack()
	{
		Configuration cfg = ReadShipped();
		cfg.UpdateCommand("Screenshot", "Right Alt", "P");
		cfg.PowermadPath = "/games/pk/powermad.pak";
		string file = Path.GetTempFileName();
		try
		{
			Assert.True(cfg.WriteConfig());
			Assert.True(cfg.SaveConfig(file));
			// A path below a file can never be a directory, so the save fails and SaveConfig must
			// report false.
			Assert.False(cfg.SaveConfig(Path.Combine(file, "missing", "config.xml")));

			Configuration read = new Configuration();
			Assert.True(read.ReadConfig(file));
			Assert.Equal("Right Alt + P", RowText(read, "Screenshot"));
			Assert.Equal("F5", RowText(read, "QuickSave"));
			Assert.Equal("/games/pk/powermad.pak", read.PowermadPath);

			// A save that fails keeps the file that is there
			string saved = File.ReadAllText(file);
			// A fresh Configuration that never read a file must fail to save, and the file already
			// there must keep its exact text.
			Assert.False(new Configuration().SaveConfig(file));
			Assert.Equal(saved, File.ReadAllText(file));
		}
		finally
		{
			File.Delete(file);
		}
	}
}
