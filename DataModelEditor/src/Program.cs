using System;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.WinForms.ModelEditor;

using Newtonsoft.Json;

namespace DataModelEditor
{
    /// <summary>
    /// Loads saved window settings, registers the database gates, runs the model editor, and writes
    /// the settings back as JSON once the editor closes.
    /// </summary>
    static class Program
    {
        // Win API declaration

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();


        private static LoginPromptDlg loginPromptDlg;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
#if NETCOREAPP
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#else
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetProcessDPIAware();
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string configName = System.IO.Path.Combine("ContosoDataModelEditor", "settings.json");
            string configDir = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string filePath = System.IO.Path.Combine(configDir, configName);
            // settings.json wins; the .ini file is read only when no JSON file exists. Saving
            // always writes settings.json, so after one run the .ini is no longer consulted.
            if (!File.Exists(filePath))
            {
                filePath = System.IO.Path.Combine(configDir, "ContosoDataModelEditor", "settings.ini");
            }

            // A missing or unreadable file leaves these defaults in place.
            ConfigSettings config = new ConfigSettings();
            LoadConfigFile(filePath, config);

            // initialization of db gates;
            DbGate.Register(typeof(Korzh.EasyQuery.DbGates.SqlServerGate));
            DbGate.Register(typeof(Korzh.EasyQuery.DbGates.MySqlGate));
#if NETCOREAPP
            DbGate.Register(typeof(Korzh.EasyQuery.DbGates.OdpCoreGate));
#endif
            DbGate.Register(typeof(Korzh.EasyQuery.DbGates.NpgSqlGate));
            DbGate.Register(typeof(Korzh.EasyQuery.DbGates.OdbcGate));

            ModelEditorForm mainWnd = new ModelEditorForm();
            mainWnd.MainAssembly = Assembly.GetExecutingAssembly();
            mainWnd.ApplyLoginRequestHandler(DoLoginRequest);

            // Top-left at minimum size; LoadConfig runs after this, so it can override the
            // placement.
            mainWnd.StartPosition = FormStartPosition.Manual;
            mainWnd.Location = new System.Drawing.Point(0, 0);
            mainWnd.Size = mainWnd.MinimumSize;

            mainWnd.LoadConfig(config);

            // Arguments are handled in order. Prefix lengths are 9 for "-workdir:" and 6 for
            // "-file:", so "-file:a.xml" loads "a.xml". Any argument without a known prefix is
            // taken as a model file path.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-workdir:"))
                {
                    mainWnd.WorkFolder = args[i].Substring(9);
                }
                else if (args[i].StartsWith("-new"))
                {
					mainWnd.RunNewModelWizardOnStart = true;
                }
                else if (args[i].StartsWith("-file:"))
                {
                    mainWnd.LoadModelFromFile(args[i].Substring(6));
                }
                else
                {
                    mainWnd.LoadModelFromFile(args[i]);
                }
            }

            // Blocks until the main window closes; settings are read from it only afterwards.
            Application.Run(mainWnd);

            //save config
            mainWnd.SaveConfig(config);


            // Reset to the JSON name so settings first read from the .ini are saved as JSON.
            filePath = System.IO.Path.Combine(configDir, configName);
            SaveConfigFile(filePath, config);
        }

        /// <summary>
        /// One dialog instance is reused across requests. The current credentials pre-fill it, and
        /// whatever the fields hold afterwards is written back.
        /// </summary>
        private static void DoLoginRequest(object sender, LoginRequestEventArgs e)
        {
            if (loginPromptDlg == null)
                loginPromptDlg = new LoginPromptDlg();
            loginPromptDlg.UserID = e.UserID;
            loginPromptDlg.Password = e.Password;
            loginPromptDlg.ShowDialog();
            e.UserID = loginPromptDlg.UserID;
            e.Password = loginPromptDlg.Password;
        }

        /// <summary>
        /// Does nothing for a missing file. Read and parse errors are swallowed; with the .ini
        /// format, values parsed before a failing line are kept. Unknown keys are ignored.
        /// </summary>
        private static void LoadConfigFile(string filePath, ConfigSettings config)
        {
            if (File.Exists(filePath)) {
                try {
                    // The format is chosen by extension: ".ini" as key=value lines, anything else
                    // as JSON.
                    if (filePath.EndsWith(".ini")) {
                        using (TextReader reader = new StreamReader(filePath))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                string key, value;
                                if (SplitKeyAndValue(line, "=", out key, out value))
                                {
                                    switch (key)
                                    {
                                        case "position-x":
                                            config.PositionX = int.Parse(value);
                                            break;
                                        case "position-y":
                                            config.PositionY = int.Parse(value);
                                            break;
                                        case "size-x":
                                            config.SizeX = int.Parse(value);
                                            break;
                                        case "size-y":
                                            config.SizeY = int.Parse(value);
                                            break;
                                        default:
                                            break;

                                    }
                                }
                            }
                        }
                    }
                    else  {
                        string configJson = File.ReadAllText(filePath);
                        try {
                            ConfigSettings readedConfig = JsonConvert.DeserializeObject<ConfigSettings>(configJson);
                            // Copies into the caller's instance instead of replacing it, so the
                            // caller's reference stays valid.
                            config.CopyFrom(readedConfig);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        private static void SaveConfigFile(string filePath, ConfigSettings config)
        {
            Directory.CreateDirectory(new FileInfo(filePath).DirectoryName);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        /// <summary>
        /// Splits at the first separator, without trimming: "size-x=800" gives "size-x" and "800";
        /// "a=b=c" gives "a" and "b=c". Returns false with a null key for an empty line, or when
        /// the separator is missing or first.
        /// </summary>
        private static bool SplitKeyAndValue(string line, string separator, out string key, out string value)
        {
            key = null;
            value = null;

            if (string.IsNullOrEmpty(line))
                return false;

            int pos = line.IndexOf(separator);
            if (pos <= 0) {
                value = line;
                return false;
            }

            key = line.Substring(0, pos);
            value = line.Substring(pos + 1);

            return true;
        }
    } // class Program
} // namespace DataModelEditor
