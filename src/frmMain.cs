/*
 * A Windows Forms editor for command key bindings. On load it reads config.xml from the
 * executable's folder into a Configuration object, then fills the command list and the two key
 * combo boxes. It takes the pak file path from that config, or else from the registry. Selecting a
 * row shows the command's description and current keys. Assign or the Delete key updates that
 * command and redraws its row. Save writes the config, saves config.xml and patches the pak file.
 * The cfg field is created only in frmMain_Load, so every handler that uses it relies on Load
 * having run first.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace PMC
{
	/// <summary>
	/// Main form class for powermad command
	/// key configuration.
	/// </summary>

	public class frmMain : System.Windows.Forms.Form
	{
		#region Forms designer generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Configuration cfg;
		private System.Windows.Forms.ListView lvwCommands;
		private System.Windows.Forms.ColumnHeader colCommand;
		private System.Windows.Forms.ColumnHeader colKeyCombination;
		private System.Windows.Forms.Label lblModifierKey;
		private System.Windows.Forms.ComboBox cboModifierKeys;
		private System.Windows.Forms.Label lblAccessKey;
		private System.Windows.Forms.ComboBox cboAccessKeys;
		private System.Windows.Forms.Label lblCommand;
		private System.Windows.Forms.GroupBox grpCommandDescription;
		private System.Windows.Forms.Label lblCommandDescription;
		private System.Windows.Forms.Button btnAssign;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.Button btnDefaults;
		private System.Windows.Forms.OpenFileDialog openFile;
		private System.Windows.Forms.Label lblPowermad;
		private System.Windows.Forms.TextBox txtPowermad;
		private System.Windows.Forms.Button btnBrowse;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Only builds the controls; cfg stays null until frmMain_Load runs.
		/// </summary>
		public frmMain()
		{
			//
			// Required for Windows Form Designer support

			InitializeComponent();
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			Application.DoEvents();
			Application.Run(new frmMain());
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// disposing is true only on an explicit Dispose call, so the designer components are
			// released only then, never from the finalizer.
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lvwCommands = new System.Windows.Forms.ListView();
			this.colCommand = new System.Windows.Forms.ColumnHeader();
			this.colKeyCombination = new System.Windows.Forms.ColumnHeader();
			this.lblModifierKey = new System.Windows.Forms.Label();
			this.cboModifierKeys = new System.Windows.Forms.ComboBox();
			this.lblAccessKey = new System.Windows.Forms.Label();
			this.cboAccessKeys = new System.Windows.Forms.ComboBox();
			this.lblCommand = new System.Windows.Forms.Label();
			this.grpCommandDescription = new System.Windows.Forms.GroupBox();
			this.lblCommandDescription = new System.Windows.Forms.Label();
			this.btnAssign = new System.Windows.Forms.Button();
			this.btnSave = new System.Windows.Forms.Button();
			this.btnDefaults = new System.Windows.Forms.Button();
			this.openFile = new System.Windows.Forms.OpenFileDialog();
			this.lblPowermad = new System.Windows.Forms.Label();
			this.txtPowermad = new System.Windows.Forms.TextBox();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.grpCommandDescription.SuspendLayout();
			this.SuspendLayout();
			this.lvwCommands.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lvwCommands.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.colCommand,
																						  this.colKeyCombination});
			this.lvwCommands.FullRowSelect = true;
			this.lvwCommands.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lvwCommands.HideSelection = false;
			this.lvwCommands.Location = new System.Drawing.Point(8, 32);
			this.lvwCommands.MultiSelect = false;
			this.lvwCommands.Name = "lvwCommands";
			this.lvwCommands.Size = new System.Drawing.Size(436, 432);
			this.lvwCommands.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvwCommands.TabIndex = 0;
			this.lvwCommands.View = System.Windows.Forms.View.Details;
			this.lvwCommands.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lvwCommands_KeyDown);
			this.lvwCommands.SelectedIndexChanged += new System.EventHandler(this.lvwCommands_SelectedIndexChanged);
			this.colCommand.Text = "Command";
			this.colCommand.Width = 200;
			this.colKeyCombination.Text = "Key Combination";
			this.colKeyCombination.Width = 200;
			this.lblModifierKey.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.lblModifierKey.Location = new System.Drawing.Point(460, 64);
			this.lblModifierKey.Name = "lblModifierKey";
			this.lblModifierKey.Size = new System.Drawing.Size(100, 16);
			this.lblModifierKey.TabIndex = 1;
			this.lblModifierKey.Text = "Modifier key";
			this.cboModifierKeys.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cboModifierKeys.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboModifierKeys.Location = new System.Drawing.Point(564, 60);
			this.cboModifierKeys.Name = "cboModifierKeys";
			this.cboModifierKeys.Size = new System.Drawing.Size(121, 21);
			this.cboModifierKeys.TabIndex = 2;
			this.lblAccessKey.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.lblAccessKey.Location = new System.Drawing.Point(460, 88);
			this.lblAccessKey.Name = "lblAccessKey";
			this.lblAccessKey.Size = new System.Drawing.Size(100, 16);
			this.lblAccessKey.TabIndex = 3;
			this.lblAccessKey.Text = "Access key";
			this.cboAccessKeys.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cboAccessKeys.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboAccessKeys.Location = new System.Drawing.Point(564, 84);
			this.cboAccessKeys.Name = "cboAccessKeys";
			this.cboAccessKeys.Size = new System.Drawing.Size(121, 21);
			this.cboAccessKeys.TabIndex = 4;
			this.lblCommand.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.lblCommand.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblCommand.Location = new System.Drawing.Point(460, 36);
			this.lblCommand.Name = "lblCommand";
			this.lblCommand.Size = new System.Drawing.Size(224, 16);
			this.lblCommand.TabIndex = 5;
			this.lblCommand.Text = "Command";
			this.grpCommandDescription.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.grpCommandDescription.Controls.Add(this.lblCommandDescription);
			this.grpCommandDescription.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.grpCommandDescription.Location = new System.Drawing.Point(456, 112);
			this.grpCommandDescription.Name = "grpCommandDescription";
			this.grpCommandDescription.Size = new System.Drawing.Size(228, 324);
			this.grpCommandDescription.TabIndex = 6;
			this.grpCommandDescription.TabStop = false;
			this.grpCommandDescription.Text = " Command description";
			this.lblCommandDescription.Anchor = (System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.lblCommandDescription.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblCommandDescription.Location = new System.Drawing.Point(13, 23);
			this.lblCommandDescription.Name = "lblCommandDescription";
			this.lblCommandDescription.Size = new System.Drawing.Size(199, 281);
			this.lblCommandDescription.TabIndex = 0;
			this.lblCommandDescription.Text = "Description";
			this.btnAssign.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnAssign.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnAssign.Location = new System.Drawing.Point(456, 444);
			this.btnAssign.Name = "btnAssign";
			this.btnAssign.Size = new System.Drawing.Size(64, 20);
			this.btnAssign.TabIndex = 7;
			this.btnAssign.Text = "&Assign";
			this.btnAssign.Click += new System.EventHandler(this.btnAssign_Click);
			this.btnSave.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnSave.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnSave.Location = new System.Drawing.Point(538, 444);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(64, 20);
			this.btnSave.TabIndex = 8;
			this.btnSave.Text = "&Save";
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			this.btnDefaults.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnDefaults.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnDefaults.Location = new System.Drawing.Point(620, 444);
			this.btnDefaults.Name = "btnDefaults";
			this.btnDefaults.Size = new System.Drawing.Size(64, 20);
			this.btnDefaults.TabIndex = 9;
			this.btnDefaults.Text = "&Defaults";
			this.btnDefaults.Click += new System.EventHandler(this.btnDefaults_Click);
			this.lblPowermad.Location = new System.Drawing.Point(8, 8);
			this.lblPowermad.Name = "lblPowermad";
			this.lblPowermad.Size = new System.Drawing.Size(180, 16);
			this.lblPowermad.TabIndex = 10;
			this.lblPowermad.Text = "Powermad Pakfile (powermad.pak)";
			this.txtPowermad.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtPowermad.Location = new System.Drawing.Point(180, 4);
			this.txtPowermad.Name = "txtPowermad";
			this.txtPowermad.Size = new System.Drawing.Size(472, 20);
			this.txtPowermad.TabIndex = 11;
			this.txtPowermad.Text = "<pick your powermad.pak file>";
			this.txtPowermad.TextChanged += new System.EventHandler(this.txtPowermad_TextChanged);
			this.btnBrowse.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnBrowse.Location = new System.Drawing.Point(660, 4);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(24, 20);
			this.btnBrowse.TabIndex = 12;
			this.btnBrowse.Text = "...";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			this.AcceptButton = this.btnAssign;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(692, 473);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnBrowse,
																		  this.txtPowermad,
																		  this.lblPowermad,
																		  this.btnDefaults,
																		  this.btnSave,
																		  this.btnAssign,
																		  this.grpCommandDescription,
																		  this.lblCommand,
																		  this.cboAccessKeys,
																		  this.lblAccessKey,
																		  this.cboModifierKeys,
																		  this.lblModifierKey,
																		  this.lvwCommands});
			this.MinimumSize = new System.Drawing.Size(500, 300);
			this.Name = "frmMain";
			this.Text = "PMC";
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.grpCommandDescription.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Event handlers

		private void lvwCommands_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// SelectedIndexChanged also fires when the selection is cleared, for example while
			// moving between rows, which leaves zero selected items.
			if(lvwCommands.SelectedItems.Count > 0)
			{
				lblCommand.Text = lvwCommands.SelectedItems[0].Text;
				lblCommandDescription.Text = cfg.CommandDescription(lvwCommands.SelectedItems[0].Text);

				// Both combo boxes are handed over so the Configuration can select the command's
				// current modifier and access key in them.
				cfg.PickCommandEntries(lvwCommands.SelectedItems[0].Text, cboAccessKeys, cboModifierKeys);
			}
		}

		/// <summary>
		/// Sets new command/key relation
		/// </summary>
		private void btnAssign_Click(object sender, System.EventArgs e)
		{
			if(lvwCommands.SelectedItems.Count > 0)
			{
				// A modifier with no access key is rejected. Index 0 in both boxes, or an access
				// key with no modifier, passes through.
				if(cboAccessKeys.SelectedIndex == 0 && cboModifierKeys.SelectedIndex != 0)
				{
					MessageBox.Show(this, "Please select an access key", 
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				cfg.UpdateCommand(lvwCommands.SelectedItems[0].Text, (string)cboModifierKeys.SelectedItem, (string)cboAccessKeys.SelectedItem);
				// Only the selected row is redrawn from the updated configuration.
				cfg.FillListViewItem(lvwCommands.SelectedItems[0], lvwCommands.SelectedItems[0].Text);
			}
		}

		private void btnDefaults_Click(object sender, System.EventArgs e)
		{
			string msg = "This will reset all of your custom settings.\n"+
				"Do you want to continue?";

			if(MessageBox.Show(this, msg, "Attention", 
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
				return;

			// Replaces the in-memory settings with the embedded defaults. Nothing reaches disk
			// until Save is pressed.
			cfg.ReadConfigFromResource("PMC.defaults.xml");
			cfg.FillListView(lvwCommands);
		}

		/// <summary>
		/// Patches powermad.pak... and only powermad.pak ({LSCRIPT_PATH}/Data/LScripts/powermad.pak
		/// </summary>
		private void btnSave_Click(object sender, System.EventArgs e)
		{
			// && short-circuits, so if WriteConfig returns false, neither config.xml nor the pak
			// is written. Any false result shows the same error.
			if(cfg.WriteConfig() &&
				cfg.SaveConfig(Path.GetDirectoryName(Application.ExecutablePath)+@"\config.xml") &&
				cfg.WritePowermadPak() )
			{
				MessageBox.Show(this, "Powermad.pak patched.", "Completed.", 
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			MessageBox.Show(this, "Saving data failed.", "Error", 
				MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Reads painkiller install path from registry.
		/// </summary>
		private string ReadPowermadPath()
		{
			RegistryKey rkKey = null;
			string sPath = string.Empty;

			try
			{
				// If the key is missing, the path stays empty. A SecurityException is swallowed
				// and also leaves it empty.
				rkKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PeopleCanFly\Painkiller");
				if(rkKey != null)
				{
					sPath = (string)rkKey.GetValue("EXEpath");
					if(sPath != null && sPath != string.Empty && File.Exists(sPath))
					{
						// Example: an EXEpath of X:\Game\Bin\Game.exe is cut to X:\Game, which
						// then becomes X:\Game\Data\LScripts\powermad.pak.
						int binIndex = sPath.IndexOf(@"\Bin\", StringComparison.OrdinalIgnoreCase);
						// Without a \Bin\ segment, there is no base folder to derive from.
						if(binIndex < 0)
							return string.Empty;
						sPath = sPath.Substring(0, binIndex);
						sPath += @"\Data\LScripts\powermad.pak";
					}
					else
						sPath = string.Empty;
				}
			}
			catch(SecurityException)
			{
				// ignore
			}
			finally
			{
				// Runs on every exit path, including the early return and the caught exception.
				if(rkKey != null)
				{
					rkKey.Close();
				}
			}
			return sPath;
		}
		#endregion

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			// Seeds the dialog with the current text, which may be a placeholder rather than a
			// path.
			openFile.FileName = txtPowermad.Text;
			openFile.Title = "Select powermad.pak";

			if(openFile.ShowDialog(this) == DialogResult.OK)
			{
				txtPowermad.Text = openFile.FileName;
				cfg.PowermadPath = txtPowermad.Text;
			}
		}

		private void frmMain_Load(object sender, System.EventArgs e)
		{
			lblCommandDescription.Text = string.Empty;

			cfg = new Configuration();

			// The form is the one passed to Application.Run, so closing it here ends the program.
			if(!cfg.ReadConfig(Path.GetDirectoryName(Application.ExecutablePath)+@"\config.xml"))
			{
				Close();
				return;
			}
			cfg.FillListView(lvwCommands);
			cfg.FillModifiersComboBox(cboModifierKeys, true);
			cfg.FillKeysComboBox(cboAccessKeys, true);

			// A path stored in the config takes priority over the registry lookup.
			if(cfg.PowermadPath == string.Empty)
			{
				txtPowermad.Text = ReadPowermadPath();
				cfg.PowermadPath = txtPowermad.Text;
			}
			else
				txtPowermad.Text = cfg.PowermadPath;

			// Setting this placeholder fires TextChanged, which copies it into PowermadPath as
			// well.
			if(txtPowermad.Text == string.Empty)
				txtPowermad.Text = "<please select file 'powermad.pak'>";
		}

		private void txtPowermad_TextChanged(object sender, System.EventArgs e)
		{
			// Fires for programmatic assignments too, keeping cfg.PowermadPath equal to the box
			// text.
			cfg.PowermadPath = txtPowermad.Text;
		}

		private void lvwCommands_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if(lvwCommands.SelectedItems.Count > 0 && e.KeyCode == Keys.Delete)
			{
				// An empty modifier and an empty access key remove the command's binding.
				cfg.UpdateCommand(lvwCommands.SelectedItems[0].Text, string.Empty, string.Empty);
				cfg.FillListViewItem(lvwCommands.SelectedItems[0], lvwCommands.SelectedItems[0].Text);
			}
		}

	}
}
