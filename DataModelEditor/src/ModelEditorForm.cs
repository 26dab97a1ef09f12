using System;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.WinForms.ModelEditor
{
    /// <summary>
    /// The editor's main window: a tree of the model's entities and attributes (and of its tables
    /// and links) with a property grid on the chosen node, the File menu and the new-model wizard.
    /// </summary>
    public class ModelEditorForm : Form
    {
        private TreeView treeViewModel;
        private PropertyGrid propertyGrid;
        private ToolStripStatusLabel labelStatus;

        private Assembly _mainAssembly;
        private LoginRequestEventHandler _loginRequestHandler;
        private DbModel _model;
        private string _fileName;

        public ModelEditorForm()
        {
            var menuStrip = new MenuStrip();
            var menuFile = new ToolStripMenuItem("&File");
            menuFile.DropDownItems.Add("&New model...", null, (s, e) => RunNewModelWizard());
            menuFile.DropDownItems.Add("&Open...", null, (s, e) => OpenModel());
            menuFile.DropDownItems.Add("&Save", null, (s, e) => SaveModel(_fileName));
            menuFile.DropDownItems.Add("Save &as...", null, (s, e) => SaveModel(null));
            menuFile.DropDownItems.Add(new ToolStripSeparator());
            menuFile.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menuStrip.Items.Add(menuFile);

            treeViewModel = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            treeViewModel.AfterSelect += (s, e) => propertyGrid.SelectedObject = e.Node.Tag;
            propertyGrid = new PropertyGrid { Dock = DockStyle.Fill };
            var splitContainer = new SplitContainer { Dock = DockStyle.Fill };
            splitContainer.Panel1.Controls.Add(treeViewModel);
            splitContainer.Panel2.Controls.Add(propertyGrid);

            labelStatus = new ToolStripStatusLabel();
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(labelStatus);

            // The filled control first: docking places the controls added later around it.
            Controls.Add(splitContainer);
            Controls.Add(statusStrip);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            MinimumSize = new Size(640, 480);
            Text = "Data model editor";
        }

        /// <summary>
        /// The program's assembly: gives the window title and the connection-string dialogs
        /// (its types that implement <see cref="IConnectionStringBuilderDlg"/>).
        /// </summary>
        public Assembly MainAssembly
        {
            get { return _mainAssembly; }
            set
            {
                _mainAssembly = value;
                AssemblyName name = value.GetName();
                Text = name.Name + " " + name.Version;
            }
        }

        /// <summary>
        /// The folder where Open and Save start and where the wizard saves a new model.
        /// </summary>
        public string WorkFolder { get; set; } = "";

        public bool RunNewModelWizardOnStart { get; set; }

        /// <summary>
        /// Attaches the handler to the login request of every gate the wizard uses.
        /// </summary>
        public void ApplyLoginRequestHandler(LoginRequestEventHandler handler)
        {
            _loginRequestHandler = handler;
        }

        /// <summary>
        /// Places the window as saved; a zero size keeps the current one.
        /// </summary>
        public void LoadConfig(ConfigSettings config)
        {
            Location = new Point(config.PositionX, config.PositionY);
            if (config.SizeX > 0 && config.SizeY > 0)
                Size = new Size(config.SizeX, config.SizeY);
        }

        /// <summary>
        /// Stores the window's normal placement (also when it is minimized or maximized).
        /// </summary>
        public void SaveConfig(ConfigSettings config)
        {
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            config.PositionX = bounds.X;
            config.PositionY = bounds.Y;
            config.SizeX = bounds.Width;
            config.SizeY = bounds.Height;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (RunNewModelWizardOnStart)
                RunNewModelWizard();
        }

        public void LoadModelFromFile(string fileName)
        {
            try
            {
                var model = new DbModel();
                model.LoadFromXmlFile(fileName);
                ShowModel(model, fileName);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void OpenModel()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Model files (*.xml)|*.xml|All files (*.*)|*.*";
                dlg.InitialDirectory = WorkFolder;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    LoadModelFromFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Saves the model to the file, or to a file the user picks when none is given.
        /// </summary>
        private void SaveModel(string fileName)
        {
            if (_model == null)
                return;

            if (string.IsNullOrEmpty(fileName))
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Filter = "Model files (*.xml)|*.xml";
                    dlg.InitialDirectory = WorkFolder;
                    dlg.FileName = _model.ID + ".xml";
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return;
                    fileName = dlg.FileName;
                }
            }

            try
            {
                _model.SaveToXmlFile(fileName);
                _fileName = fileName;
                labelStatus.Text = fileName;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Creates a model from a database: a registered gate, its connection string (the gate's
        /// own dialog where the program has one), the login when the string holds no credentials;
        /// then saves it as WorkFolder/&lt;database&gt;.xml.
        /// </summary>
        public void RunNewModelWizard()
        {
            DbGate[] gates = DbGate.DbGateTypes.Select(t => (DbGate)Activator.CreateInstance(t)).ToArray();
            var comboBoxGate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            comboBoxGate.Items.AddRange(gates.Select(g => g.GetName()).ToArray());
            if (gates.Length > 0)
                comboBoxGate.SelectedIndex = 0;
            if (!RunInputDialog("Database gate", comboBoxGate) || comboBoxGate.SelectedIndex < 0)
                return;
            DbGate gate = gates[comboBoxGate.SelectedIndex];

            string connectionString = GetConnectionString(gate);
            if (connectionString == null)
                return;

            var connectionBuilder = new DbConnectionStringBuilder();
            connectionBuilder.ConnectionString = connectionString;
            gate.ConnectionString = connectionString;
            gate.LoginPrompt = !HasCredentials(connectionBuilder);
            if (_loginRequestHandler != null)
                gate.LoginRequest += _loginRequestHandler;
            try
            {
                gate.Connected = true;
                var model = new DbModel();
                model.FillByDbGate(gate, new DbConnectionModelLoaderOptions());
                string dbName = gate.Connection.Database;
                object dbFile;
                // A file database (SQLite through ODBC) has no database name: its file names the model.
                if (string.IsNullOrEmpty(dbName) && connectionBuilder.TryGetValue("Database", out dbFile))
                    dbName = System.IO.Path.GetFileNameWithoutExtension(dbFile.ToString());
                model.ID = dbName;
                model.Name = dbName;
                model.DbParams.GateClass = gate.GetType().FullName;
                model.DbParams.ConnectionString = connectionString;
                model.DbParams.LoginPrompt = gate.LoginPrompt;

                string fileName = System.IO.Path.Combine(WorkFolder, dbName + ".xml");
                model.SaveToXmlFile(fileName);
                ShowModel(model, fileName);
                gate.Connected = false;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// The connection string from the program's dialog for this gate, or from a text box;
        /// null when cancelled.
        /// </summary>
        private string GetConnectionString(DbGate gate)
        {
            IConnectionStringBuilderDlg dlg = MainAssembly?.GetTypes()
                .Where(t => typeof(IConnectionStringBuilderDlg).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IConnectionStringBuilderDlg)Activator.CreateInstance(t))
                .FirstOrDefault(d => d.DBGateName == gate.GetName());
            if (dlg != null)
                return dlg.RunDialog(gate, true) ? dlg.ConnectionString : null;

            var textBoxConnectionString = new TextBox();
            return RunInputDialog("Connection string", textBoxConnectionString) ? textBoxConnectionString.Text : null;
        }

        /// <summary>
        /// True when the connection string holds a password or uses the system's login.
        /// </summary>
        private static bool HasCredentials(DbConnectionStringBuilder builder)
        {
            return builder.ContainsKey("Password") || builder.ContainsKey("PWD")
                || builder.ContainsKey("Integrated Security") || builder.ContainsKey("Trusted_Connection");
        }

        /// <summary>
        /// Shows a small dialog with one input control and OK/Cancel; true for OK.
        /// </summary>
        private bool RunInputDialog(string caption, Control input)
        {
            var dlg = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(420, 80)
            };
            input.SetBounds(12, 12, 396, 23);
            var buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(252, 45, 75, 23) };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(333, 45, 75, 23) };
            dlg.Controls.AddRange(new Control[] { input, buttonOK, buttonCancel });
            dlg.AcceptButton = buttonOK;
            dlg.CancelButton = buttonCancel;
            try
            {
                return dlg.ShowDialog(this) == DialogResult.OK;
            }
            finally
            {
                // The caller reads the input afterwards.
                dlg.Controls.Remove(input);
                dlg.Dispose();
            }
        }

        private void ShowModel(DbModel model, string fileName)
        {
            _model = model;
            _fileName = fileName;
            labelStatus.Text = fileName;

            treeViewModel.BeginUpdate();
            treeViewModel.Nodes.Clear();
            TreeNode nodeEntities = treeViewModel.Nodes.Add("Entities");
            AddEntityNodes(nodeEntities, model.EntityRoot);
            TreeNode nodeTables = treeViewModel.Nodes.Add("Tables");
            foreach (Table table in model.Tables)
                nodeTables.Nodes.Add(new TreeNode(table.ToString()) { Tag = table });
            TreeNode nodeLinks = treeViewModel.Nodes.Add("Links");
            foreach (TableLink link in model.Links)
                nodeLinks.Nodes.Add(new TreeNode(link.ToString()) { Tag = link });
            treeViewModel.ExpandAll();
            treeViewModel.EndUpdate();
            propertyGrid.SelectedObject = model;
        }

        private static void AddEntityNodes(TreeNode parent, Entity entity)
        {
            foreach (Entity subEntity in entity.SubEntities)
                AddEntityNodes(parent.Nodes.Add(subEntity.Name), subEntity);
            foreach (EntityAttr attr in entity.Attributes)
                parent.Nodes.Add(new TreeNode(attr.Caption) { Tag = attr });
            parent.Tag = entity;
        }

        private void ShowError(Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
