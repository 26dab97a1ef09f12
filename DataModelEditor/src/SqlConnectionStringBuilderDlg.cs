/*
 * A modal Windows Forms dialog that collects a SQL Server name, an authentication mode with
 * optional credentials and a database name, and turns them into a connection string. RunDialog
 * stores the DbGate, starts the timer and shows the form; the first timer tick runs the
 * server-list routine. Edits to the server name, user name or authentication choice re-check
 * whether the database panel is enabled. Opening the database drop-down builds the connection
 * string from the current controls, passes it to the gate and lists the databases the gate
 * returns.
 */
using System;
using System.Drawing;
using System.Data.Common;
using System.ComponentModel;
using System.Windows.Forms;

using Korzh.EasyQuery.Db;

namespace DataModelEditor
{
	/// <summary>
	/// Summary description for SqlConnectionStringBuilderDlg.
	/// </summary>
	public class SqlConnectionStringBuilderDlg : System.Windows.Forms.Form, IConnectionStringBuilderDlg
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label labelServerName;
		private System.Windows.Forms.ComboBox comboBoxServerName;
		private System.Windows.Forms.Button buttonRefreshServerList;
		private System.Windows.Forms.GroupBox groupBoxAuthentication;
		private System.Windows.Forms.RadioButton radioButtonWinAuth;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.RadioButton radioButtonServerAuth;
		private System.Windows.Forms.Panel panelServerAuth;
		private System.Windows.Forms.TextBox textBoxPassword;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.TextBox textBoxUserName;
		private System.Windows.Forms.Label labelUserName;
		private System.Windows.Forms.Panel panelDbName;
		private System.Windows.Forms.ComboBox comboBoxDbName;
		private System.Windows.Forms.Label labelDbName;
		private System.Windows.Forms.Button buttonCancel;
		/// <summary>
		/// Set by RunDialog and used only by FillDbCombo, which runs while the dialog shown by
		/// RunDialog is open.
		/// </summary>
		private DbGate _dbGate;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
            this.labelServerName = new System.Windows.Forms.Label();
            this.comboBoxServerName = new System.Windows.Forms.ComboBox();
            this.buttonRefreshServerList = new System.Windows.Forms.Button();
            this.groupBoxAuthentication = new System.Windows.Forms.GroupBox();
            panelServerAuth = new System.Windows.Forms.Panel();
            textBoxPassword = new System.Windows.Forms.TextBox();
            labelPassword = new System.Windows.Forms.Label();
            radioButtonServerAuth = new System.Windows.Forms.RadioButton();
            radioButtonWinAuth = new System.Windows.Forms.RadioButton();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            textBoxUserName = new System.Windows.Forms.TextBox();
            labelUserName = new System.Windows.Forms.Label();
            panelDbName = new System.Windows.Forms.Panel();
            comboBoxDbName = new System.Windows.Forms.ComboBox();
            labelDbName = new System.Windows.Forms.Label();
            this.groupBoxAuthentication.SuspendLayout();
            panelServerAuth.SuspendLayout();
            panelDbName.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelServerName
            // 
            this.labelServerName.AutoSize = true;
            this.labelServerName.Location = new System.Drawing.Point(12, 9);
            this.labelServerName.Name = "labelServerName";
            this.labelServerName.Size = new System.Drawing.Size(66, 13);
            this.labelServerName.TabIndex = 0;
            this.labelServerName.Text = "ServerName";
            // 
            // comboBoxServerName
            // 
            this.comboBoxServerName.FormattingEnabled = true;
            this.comboBoxServerName.Location = new System.Drawing.Point(15, 25);
            this.comboBoxServerName.Name = "comboBoxServerName";
            this.comboBoxServerName.Size = new System.Drawing.Size(277, 21);
            this.comboBoxServerName.TabIndex = 1;
            this.comboBoxServerName.TextChanged += new System.EventHandler(this.comboBoxServerName_TextChanged);
            // 
            // buttonRefreshServerList
            // 
            this.buttonRefreshServerList.Location = new System.Drawing.Point(298, 23);
            this.buttonRefreshServerList.Name = "buttonRefreshServerList";
            this.buttonRefreshServerList.Size = new System.Drawing.Size(75, 23);
            this.buttonRefreshServerList.TabIndex = 2;
            this.buttonRefreshServerList.Text = "Refresh";
            this.buttonRefreshServerList.UseVisualStyleBackColor = true;
            this.buttonRefreshServerList.Click += new System.EventHandler(this.buttonRefreshServerList_Click);
            // 
            // groupBoxAuthentication
            // 
            this.groupBoxAuthentication.Controls.Add(panelServerAuth);
            this.groupBoxAuthentication.Controls.Add(this.radioButtonServerAuth);
            this.groupBoxAuthentication.Controls.Add(this.radioButtonWinAuth);
            this.groupBoxAuthentication.Location = new System.Drawing.Point(15, 61);
            this.groupBoxAuthentication.Name = "groupBoxAuthentication";
            this.groupBoxAuthentication.Size = new System.Drawing.Size(358, 138);
            this.groupBoxAuthentication.TabIndex = 3;
            this.groupBoxAuthentication.TabStop = false;
            this.groupBoxAuthentication.Text = "Log on to the server";
            // 
            // panelServerAuth
            // 
            panelServerAuth.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panelServerAuth.Controls.Add(textBoxPassword);
            panelServerAuth.Controls.Add(labelPassword);
            panelServerAuth.Controls.Add(textBoxUserName);
            panelServerAuth.Controls.Add(labelUserName);
            panelServerAuth.Enabled = false;
            panelServerAuth.Location = new System.Drawing.Point(6, 66);
            panelServerAuth.Name = "panelServerAuth";
            panelServerAuth.Size = new System.Drawing.Size(346, 66);
            panelServerAuth.TabIndex = 2;
            // 
            // textBoxPassword
            // 
            textBoxPassword.Location = new System.Drawing.Point(112, 32);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.Size = new System.Drawing.Size(231, 20);
            textBoxPassword.TabIndex = 3;
            // 
            // labelPassword
            // 
            labelPassword.AutoSize = true;
            labelPassword.Location = new System.Drawing.Point(22, 35);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new System.Drawing.Size(56, 13);
            labelPassword.TabIndex = 2;
            labelPassword.Text = "Password:";
            // 
            // textBoxUserName
            // 
            textBoxUserName.Location = new System.Drawing.Point(112, 6);
            textBoxUserName.Name = "textBoxUserName";
            textBoxUserName.Size = new System.Drawing.Size(231, 20);
            textBoxUserName.TabIndex = 1;
            textBoxUserName.TextChanged += new System.EventHandler(this.textBoxUserName_TextChanged);
            // 
            // labelUserName
            // 
            labelUserName.AutoSize = true;
            labelUserName.Location = new System.Drawing.Point(22, 9);
            labelUserName.Name = "labelUserName";
            labelUserName.Size = new System.Drawing.Size(61, 13);
            labelUserName.TabIndex = 0;
            labelUserName.Text = "User name:";
            // 
            // radioButtonServerAuth
            // 
            this.radioButtonServerAuth.AutoSize = true;
            this.radioButtonServerAuth.Location = new System.Drawing.Point(16, 42);
            this.radioButtonServerAuth.Name = "radioButtonServerAuth";
            this.radioButtonServerAuth.Size = new System.Drawing.Size(173, 17);
            this.radioButtonServerAuth.TabIndex = 1;
            this.radioButtonServerAuth.Text = "Use SQL Server Authentication";
            this.radioButtonServerAuth.UseVisualStyleBackColor = true;
            this.radioButtonServerAuth.CheckedChanged += new System.EventHandler(this.radioButtonServerAuth_CheckedChanged);
            // 
            // radioButtonWinAuth
            // 
            this.radioButtonWinAuth.AutoSize = true;
            this.radioButtonWinAuth.Checked = true;
            this.radioButtonWinAuth.Location = new System.Drawing.Point(16, 19);
            this.radioButtonWinAuth.Name = "radioButtonWinAuth";
            this.radioButtonWinAuth.Size = new System.Drawing.Size(162, 17);
            this.radioButtonWinAuth.TabIndex = 0;
            this.radioButtonWinAuth.TabStop = true;
            this.radioButtonWinAuth.Text = "Use Windows Authentication";
            this.radioButtonWinAuth.UseVisualStyleBackColor = true;
            this.radioButtonWinAuth.CheckedChanged += new System.EventHandler(this.radioButtonWinAuth_CheckedChanged);
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(217, 273);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 5;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(298, 273);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 7;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // panelDbName
            // 
            panelDbName.Controls.Add(comboBoxDbName);
            panelDbName.Controls.Add(labelDbName);
            panelDbName.Location = new System.Drawing.Point(2, 205);
            panelDbName.Name = "panelDbName";
            panelDbName.Size = new System.Drawing.Size(381, 62);
            panelDbName.TabIndex = 8;
            // 
            // comboBoxDbName
            // 
            comboBoxDbName.FormattingEnabled = true;
            comboBoxDbName.Location = new System.Drawing.Point(13, 29);
            comboBoxDbName.Name = "comboBoxDbName";
            comboBoxDbName.Size = new System.Drawing.Size(358, 21);
            comboBoxDbName.TabIndex = 8;
            comboBoxDbName.DropDown += new System.EventHandler(this.comboBoxDbName_DropDown);
            // 
            // labelDbName
            // 
            labelDbName.AutoSize = true;
            labelDbName.Location = new System.Drawing.Point(10, 13);
            labelDbName.Name = "labelDbName";
            labelDbName.Size = new System.Drawing.Size(161, 13);
            labelDbName.TabIndex = 7;
            labelDbName.Text = "Select or enter a database name";
            // 
            // SqlConnectionStringBuilderDlg
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(388, 308);
            this.Controls.Add(panelDbName);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.groupBoxAuthentication);
            this.Controls.Add(this.buttonRefreshServerList);
            this.Controls.Add(this.comboBoxServerName);
            this.Controls.Add(this.labelServerName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SqlConnectionStringBuilderDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connection string builder (MS SQL Server)";
            this.groupBoxAuthentication.ResumeLayout(false);
            this.groupBoxAuthentication.PerformLayout();
            panelServerAuth.ResumeLayout(false);
            panelServerAuth.PerformLayout();
            panelDbName.ResumeLayout(false);
            panelDbName.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		public SqlConnectionStringBuilderDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// The timer fills the server list once the dialog's message loop is running, not in the
		/// constructor. Returns true only when closed with OK.
		/// </summary>
		public bool RunDialog(DbGate dbGate)
		{
			_dbGate = dbGate;
			timer1.Enabled = true;
			// ShowDialog blocks until the form closes; the OK and Cancel buttons close it because
			// their DialogResult values are set in InitializeComponent.
			return (ShowDialog() == DialogResult.OK);
		}

		/// <summary>
		/// Explicit interface implementation that delegates to the public RunDialog with the same
		/// gate.
		/// </summary>
		bool IConnectionStringBuilderDlg.RunDialog(DbGate dbGate, bool changeSourceControls)
		{
			return RunDialog(dbGate);
		}

		public string DBGateName
		{
			get
			{
				return "MS SQL Server (native)";
			}
		}

		/// <summary>
		/// ConnectionString property. Created based on other properties
		/// </summary>
		public string ConnectionString
		{
			get
			{
				// Built from the current control values on every read. An empty database name
				// leaves Initial Catalog out.
				DbConnectionStringBuilder connString = new DbConnectionStringBuilder();
				// The builder quotes values as needed, so a server name or password containing a
				// semicolon or quote still yields a parseable string.
				connString["Data Source"] = comboBoxServerName.Text;
				if (comboBoxDbName.Text != "")
				{
					connString["Initial Catalog"] = comboBoxDbName.Text;
				}
				// User ID and Password are added only for SQL Server authentication; with Windows
				// authentication they are omitted even if the fields hold text.
				if (radioButtonWinAuth.Checked)
				{
					connString["Integrated Security"] = "True";
				}
				else
				{
					connString["Integrated Security"] = "False";
					connString["User ID"] = textBoxUserName.Text;
					connString["Password"] = textBoxPassword.Text;
				}
				// With server "srv", database "Sales" and Windows authentication, the result holds
				// three pairs: Data Source, Initial Catalog and Integrated Security.
				return connString.ConnectionString;
			}
		}

		/// <summary>
		/// SelectedDataSourceType property
		/// </summary>
		public string SelectedDataSourceType
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// The wait cursor is restored in finally, so it is reset even if the list work throws.
		/// </summary>
		private void FillDbServerList()
		{
			this.Cursor = Cursors.WaitCursor;
			try
			{
				comboBoxServerName.Items.Clear();
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// A Windows Forms timer ticks on the UI thread, first after its default 100 ms interval,
		/// by which point the form is showing.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			FillDbServerList();
			// Disabled after the first tick, so the automatic fill runs once per RunDialog.
			timer1.Enabled = false;
		}

		private void buttonRefreshServerList_Click(object sender, EventArgs e)
		{
			FillDbServerList();
		}

		/// <summary>
		/// Runs when this button is checked or unchecked, and it sets the same panel state either
		/// way.
		/// </summary>
		private void radioButtonWinAuth_CheckedChanged(object sender, EventArgs e)
		{
			panelServerAuth.Enabled = false;
			EnableDbNamePanel();
		}

		private void radioButtonServerAuth_CheckedChanged(object sender, EventArgs e)
		{
			panelServerAuth.Enabled = true;
			EnableDbNamePanel();
		}

		private void comboBoxServerName_TextChanged(object sender, EventArgs e)
		{
			EnableDbNamePanel();
		}

		/// <summary>
		/// Database selection needs a server name, plus a user name unless Windows authentication
		/// is chosen. The password is not checked, so an empty one still enables it.
		/// </summary>
		private void EnableDbNamePanel()
		{
			// Example: server "srv" with SQL Server authentication and an empty user name gives
			// false; typing "sa" as the user gives true; switching to Windows authentication gives
			// true regardless of the user name.
			panelDbName.Enabled = comboBoxServerName.Text != "" &&
					 (radioButtonWinAuth.Checked || textBoxUserName.Text != "");
		}

		/// <summary>
		/// Runs each time the drop-down opens, pointing the gate at the current connection string.
		/// If the connection fails, the list stays empty and typed text is kept.
		/// </summary>
		private void FillDbCombo()
		{
			this.Cursor = Cursors.WaitCursor;
			try
			{
				comboBoxDbName.Items.Clear();
				// The gate receives the string built at this moment, so edits to the server or
				// credentials take effect the next time the list opens.
				_dbGate.ConnectionString = ConnectionString;
				foreach (DbInfo dbInfo in _dbGate.GetDatabases())
				{
					comboBoxDbName.Items.Add(dbInfo.Name);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		private void textBoxUserName_TextChanged(object sender, EventArgs e)
		{
			EnableDbNamePanel();
		}

		/// <summary>
		/// Fires on every opening, so the list is re-queried each time rather than cached.
		/// </summary>
		private void comboBoxDbName_DropDown(object sender, EventArgs e)
		{
			FillDbCombo();
		}
	}
}
