/*
 * Holds one command with its key binding and description, and fills a ListView row with the
 * command text and a "Modifier + Key" column.
 */
using System;
using System.Windows.Forms;

namespace PMC
{
	public class ConfigEntry
	{
		// Members
		public string Command;
		public string ModifierKey;
		public string AccessKey;
		public string Description;

		public void FillListViewItem(ListViewItem Item)
		{
			Item.Text = Command;

			string Keyname = String.Empty;
			// For example, "Ctrl" and "F5" give "Ctrl + F5", and an empty modifier gives just
			// "F5".
			if(ModifierKey != String.Empty)
			{
				Keyname = ModifierKey + " + ";
			}
			Keyname += AccessKey;

			// The second column is reused when present, so refilling the same item adds no extra
			// columns.
			if(Item.SubItems.Count > 1)
			{
				Item.SubItems[1].Text = Keyname;
			}
			else
			{
				Item.SubItems.Add(Keyname);
			}
		}
	}
}
