/*
 * Main window of a launcher that starts a server process (only when the server address is this
 * machine), then a host process, then a small HTTP server for a web UI, and shows that UI in an
 * embedded web view or in the default browser. Command-line options are parsed into a Parameters
 * object in the constructor, and the launch runs on a BackgroundWorker once the form has loaded,
 * waiting for each child process to print a ready marker on its redirected output. The first close
 * request is cancelled so a second worker can send "stop" to the children before the application
 * quits. A third worker runs the update chain (check, download, prepare), each stage started from
 * the previous stage's completion handler with an object array whose first element names the
 * stage. Child output and errors reach the activity log window through LogText, which marshals
 * onto the UI thread.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO.Compression;
using CommandLine;
using CommandLine.Text;




namespace Launcher
{
    /// <summary>
    /// The window has one table row of three cells, and only the middle one scales. That middle
    /// cell holds either the embedded web view or a single button, depending on browser mode.
    /// </summary>
    public class frmMain : Form
    {
        #region insert_main_controls


        /// <summary>
        /// The cell's content is filled in by the constructor after InitializeComponent has run: a
        /// WebView in embedded mode, or a button in browser mode.
        /// </summary>
        private TableCell tbcBrowser;
        private MenuBar mnbMain;
        private Command cmdQuit, cmdCheckForUpdates, cmdAbout;
        private ButtonMenuItem mniHelp;
        /// <summary>
        /// Each help command carries its topic in CommandParameter. CmdHelp_Executed turns that
        /// value into a URL on the local web server.
        /// </summary>
        private Command cmdHelpPST, cmdHelpWTSLV, cmdHelpPPS, cmdHelpRAS, cmdHelpSUPR, cmdHelpRoCSI;
        private Command cmdLog;
        /// <summary>
        /// This instance only keeps a field initialised. CmdAbout_Executed replaces it with a new
        /// dialog each time About is chosen.
        /// </summary>
        private AboutDialog dlgAbout;

        /// <summary>
        /// This builds only the controls and the layout. Titles, shortcuts, handlers and menu
        /// contents are set in the constructor after this call returns.
        /// </summary>
        private void InitializeComponent()
        {

            this.tbcBrowser = new TableCell { ScaleWidth = true };
            this.mnbMain = new MenuBar();
            cmdCheckForUpdates = new Command();
            cmdQuit = new Command();
            cmdAbout = new Command();
            mniHelp = new ButtonMenuItem();
            cmdHelpPST = new Command();
            cmdHelpWTSLV = new Command();
            cmdHelpPPS = new Command();
            cmdHelpRAS = new Command();
            cmdHelpSUPR = new Command();
            cmdHelpRoCSI = new Command();
            cmdLog = new Command();
            dlgAbout = new AboutDialog();

            this.Padding = 2;   

            this.Content = new TableLayout()
            {
                Rows =
                    {
                        new TableRow()
                        {
                            Cells =
                            {
                                // fill up extra space on left/...
                                new TableCell(),

                                // the main area with scaling
                                tbcBrowser,

                                // fill up extra space on right/...
                                new TableCell(),
                            }
                        }
                }
            };

        }
        #endregion


        #region Variables

        /// <summary>
        /// Holds every launch setting in one place: parsed command-line options, detected platform,
        /// local IP, and the paths of the server, host and web UI. A single instance is passed to
        /// the launch worker, the UI launcher and the update worker.
        /// </summary>
        internal class Parameters
        {
            public Helper.Platforms currentPlatform { get; set; }
            public string localIP { get; set; }
            public string serverIP { get; set; }
            public string serverPort { get; set; }
            public string basePath { get; set; }
            public string serverPath { get; set; }
            public string hostPath { get; set; }
            public string webUIPath { get; set; }
            public string updateServer { get; set; }
            public bool proMode { get; set; }
            public bool activityLog { get; set; }
            public bool browser { get; set; }
            public string Error { get; set; }

            /// <summary>
            /// If parsing fails, Error holds the generated help and error text and the other
            /// settings keep the defaults of a freshly built CommandLineOptions. Any non-empty
            /// Error stops BgwLaunch_DoWork from starting anything, and the completion handler
            /// shows the text in the log instead.
            /// </summary>
            public Parameters(string[] args = null)
            {
                CommandLineOptions _options = new CommandLineOptions();
                StringBuilder _ParserErrors = new StringBuilder();
                // Setting HelpWriter to null keeps the parser from writing help to the console.
                // Errors are collected only through the WithNotParsed branch below.
                Parser _Parser = new Parser(_C => { _C.HelpWriter = null; });
                ParserResult<CommandLineOptions> _ParserResults = _Parser.ParseArguments<CommandLineOptions>(args);
                _ParserResults.WithParsed(_O =>
                {
                    _options = _O;
                })
                .WithNotParsed(_E =>
                {
                    HelpText _HelpText = HelpText.AutoBuild(_ParserResults,
                        _H =>
                        {
                            _H.Heading = string.Empty;
                            _H.Copyright = string.Empty;
                            _H.AdditionalNewLineAfterOption = false;
                            _H.AddNewLineBetweenHelpSections = false;
                            _H.AutoVersion = false;
                            return HelpText.DefaultParsingErrorsHandler(_ParserResults, _H);
                        }, e => e);
                    _ParserErrors.Append(_HelpText.ToString());
                });
                Error = _ParserErrors.ToString();
                currentPlatform = Helper.CurrentPlatform;
                localIP = Helper.LocalIPAddress;
                serverIP = _options.ServerIP;
                // The port is kept as a string because it is passed straight into process
                // arguments and URLs.
                serverPort = _options.ServerPort.ToString();
                proMode = _options.ProMode;
                activityLog = _options.Log;
                updateServer = _options.UpdateServer;
                browser = _options.Browser;
                basePath = Helper.BaseDirectory;
                // The executable name gets ".exe" only on Windows. The same rule applies to the
                // host path on the next line.
                serverPath = Path.Combine(Helper.ServerDirectory, currentPlatform == Helper.Platforms.Windows ? "Server.exe" : "Server");
                hostPath = Path.Combine(Helper.HostDirectory, currentPlatform == Helper.Platforms.Windows ? "Host.exe" : "Host");
                webUIPath = Helper.WebUIFile;
            }

            public override string ToString()
            {
                // Reflection lists every public instance property as "Name: value", one per line.
                // A default run yields lines such as "serverPort: 50123" and "proMode: False".
                return String.Join(Environment.NewLine, typeof(Parameters).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(_S => string.Format("{0}: {1}", _S.Name, _S.GetValue(this))));
            }

            // local classes definitions

            class CommandLineOptions
            {
                /// <summary>
                /// Short and long switches are declared here, for example -m or --pro. None of them
                /// is required, so an empty argument list parses successfully and keeps every
                /// default.
                /// </summary>
                [Option('m', "pro", Required = false, HelpText = "Launch in PRO mode")]
                public bool ProMode { get; set; }
                [Option('l', "log", Required = false, HelpText = "Open Activity Log on startup")]
                public bool Log { get; set; }
                [Option('b', "browser", Required = false, HelpText = "Use default web browser as UI")]
                public bool Browser { get; set; }
                /// <summary>
                /// Defaults to this machine's IP, which is the same value as localIP. So unless -s
                /// names another address, BgwLaunch_DoWork also starts the server locally.
                /// </summary>
                [Option('s', "server", Required = false, HelpText = "Server address")]
                public string ServerIP { get; set; } = Helper.LocalIPAddress;
                [Option('p', "port", Required = false, HelpText = "Server TCP Port number")]
                public int ServerPort { get; set; } = 8092;


                /// <summary>
                /// The launcher appends file names and relative paths to this value directly, with
                /// no separator in between. A URL passed here therefore has to end with "/".
                /// </summary>
                [Option('u', "updateserver", Required = false, HelpText = "Update server URL")]
                public string UpdateServer { get; set; } = "http://update.rentator.example:8082/external/update/talvolia/";

                /// <summary>
                /// Property initialisers run before this body, so the 8092 default is always
                /// replaced by a free port. An explicit -p value is applied by the parser after
                /// construction and still takes precedence.
                /// </summary>
                public CommandLineOptions()
                {
                    // Binding to port 0 on loopback makes the OS pick an unused port. The listener
                    // is stopped straight away, and only the number is kept for the server.
                    TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
                    _Listener.Start();
                    int _Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
                    _Listener.Stop();
                    ServerPort = _Port;
                }
            }


        }
        /// <summary>
        /// Set once in the constructor and never replaced afterwards. Launch, the help button and
        /// the manual update check all read this same instance.
        /// </summary>
        Parameters currentParameters { get; set; }

        /// <summary>
        /// These two fields stay null until BgwLaunch_DoWork starts the processes. _pServer stays
        /// null for good when the server address is not local.
        /// </summary>
        private Process _pServer;
        private Process _pHost;
        private BackgroundWorker bgwLaunch;
        private BackgroundWorker bgwStop;
        private BackgroundWorker bgwCheckForUpdate;
        private frmAsync _frmAsync;
        private frmLog _frmLog;
        /// <summary>
        /// Created at the end of the launch worker. Its Port is needed to build both the UI URL and
        /// the help URLs, so both depend on the launch having finished.
        /// </summary>
        SimpleHTTPServer _webServer;
        private Control browser;
        /// <summary>
        /// Used as a flag: 0 until _pServer_OutputDataReceived sees the server's ready text, then
        /// 1. It is written on the output-reader thread and polled by the launch worker, so both
        /// sides go through Interlocked.
        /// </summary>
        private long _ServerStarted = 0;
        /// <summary>
        /// Held in a static field so the named mutex stays referenced after the constructor
        /// returns.
        /// </summary>
        static Mutex _SingleInstanceMutex = null;
        /// <summary>
        /// Works like _ServerStarted, but is set by _pHost_OutputDataReceived when the host reports
        /// it is running.
        /// </summary>
        private long _HostStarted = 0;

        #endregion

        #region Constructor
        /// <summary>
        /// The parameters are parsed first because the single-instance check needs proMode.
        /// Everything else, including menus and workers, is set up only if that check passes.
        /// </summary>
        public frmMain(string[] args)
        {
            currentParameters = new Parameters(args);
            bool _proMode = currentParameters.proMode;

            bool _Created;
            // With initiallyOwned true, _Created comes back false when another process already
            // created this named mutex.
            _SingleInstanceMutex = new Mutex(true, "TalvoLiaSingleInstance", out _Created);
            // Both the mutex and Helper.LockSingleInstance must succeed for this instance to count
            // as the only one. Pro mode skips the check entirely, so several instances can run in
            // pro mode.
            _Created = Helper.LockSingleInstance() && _Created;
            if (!_proMode && !_Created)
            {
                MessageBox.Show(("There is already one instance of TalvoLia running."), "TalvoLia", MessageBoxButtons.OK, type: MessageBoxType.Information);
                Application.Instance.Quit();
                return;
            }

            // complete initialization here
            this.InitializeComponent();

            _frmLog = new frmLog();
            _frmLog.Closing += _frmLog_Closing;
            // These are the requested sizes for the embedded web view. Browser mode shrinks them
            // to 300×100 because the window then holds only a button.
            int _Width = 1260;
            int _Height = 860;
            if (!currentParameters.browser)
            {

                // WebView available only in .NET 4+ version of Eto.Forms
                browser = Activator.CreateInstance(Assembly.Load("Eto").GetType("Eto.Forms.WebView")) as Control;
                tbcBrowser.Control = browser;
                browser.GetType().GetProperty("BrowserContextMenuEnabled").SetValue(browser, false);
                browser.Style = "EnableShortcuts";
            }
            else
            {
                _Width = 300;
                _Height = 100;
                Button _Button = new Button() { Text = "Launch UI in web browser" };
                // Clicks before the launch worker has created _webServer do nothing, because
                // LaunchUI needs the web server's port.
                _Button.Click += (_s, _e) => { if (_webServer != null) LaunchUI(currentParameters); };
                tbcBrowser.Control = _Button;
            }
            Size = new Eto.Drawing.Size(_Width, _Height);
            if (currentParameters.currentPlatform == Helper.Platforms.Windows)
            {
                // On Windows each dimension is the smaller of 95% of the working area and the
                // requested size, both divided by RealScale. For example, with a 1920×1040 working
                // area at scale 1.5, the width becomes min(1216, 840) = 840 and the height becomes
                // min(658, 573) = 573.
                this.Size = new Eto.Drawing.Size((int) Math.Min(Screen.WorkingArea.Width * 0.95 / Screen.RealScale, _Width / Screen.RealScale), (int) Math.Min(Screen.WorkingArea.Height * 0.95 / Screen.RealScale, _Height / Screen.RealScale));
                // This centres the window in the working area. If the icon loads, the Windows
                // branch below overwrites this location with one centred on the full screen bounds
                // instead.
                this.Location = new Eto.Drawing.Point((int) (Screen.WorkingArea.Width - this.Size.Width) / 2, (int) (Screen.WorkingArea.Height - this.Size.Height) / 2);
            }
            // Any failure while loading the icon is swallowed. In that case the window keeps its
            // default icon and the location set above.
            try {
                this.Icon = Eto.Drawing.Icon.FromResource("Launcher.TalvoLia.ico");
                if (Helper.CurrentPlatform == Helper.Platforms.Windows)
                {
                    this.Location = new Point((int) (Screen.Bounds.Width / 2.0 - this.Width / 2.0), (int) (Screen.Bounds.Height / 2.0 - this.Height / 2.0));
                }
            }
            catch (Exception _Exception) {
            }

            Version _Version = Helper.CurrentVersion;
            // The title shows Major.Minor and adds .Build only when Build is not zero. So version
            // 2.3.0 shows "[2.3]" and 2.3.5 shows "[2.3.5]".
            Title = string.Format("TalvoLia - [{0}.{1}{2}]", _Version.Major, _Version.Minor, _Version.Build != 0 ? string.Concat(".", _Version.Build) : string.Empty);

            cmdQuit.MenuText = Helper.CurrentPlatform == Helper.Platforms.Windows ? "Exit" : "Quit";
            // Only macOS gets a quit shortcut, using the platform's common modifier (Command) plus
            // Q.
            cmdQuit.Shortcut = Platform.IsMac ? Application.Instance.CommonModifier | Keys.Q : Keys.None;
            cmdQuit.Executed += CmdQuit_Executed;

            dlgAbout.Title = "About";
            cmdAbout.MenuText = "About";
            cmdAbout.Executed += CmdAbout_Executed;

            mniHelp.Text = "Content";
            // The help submenu stays disabled until the launch completes, because help URLs need
            // the local web server's port.
            mniHelp.Enabled = false;
            cmdHelpPST.MenuText = "PST";
            cmdHelpPST.CommandParameter = "PST";
            cmdHelpPST.Executed += CmdHelp_Executed;
            cmdHelpWTSLV.MenuText = "WTS-LV";
            cmdHelpWTSLV.CommandParameter = "WTS-LV";
            cmdHelpWTSLV.Executed += CmdHelp_Executed;
            cmdHelpPPS.MenuText = "PPS";
            cmdHelpPPS.CommandParameter = "PPS";
            cmdHelpPPS.Executed += CmdHelp_Executed;
            cmdHelpRAS.MenuText = "RAS";
            cmdHelpRAS.CommandParameter = "RAS";
            cmdHelpRAS.Executed += CmdHelp_Executed;
            cmdHelpSUPR.MenuText = "SuPR";
            cmdHelpSUPR.CommandParameter = "SuPR";
            cmdHelpSUPR.Executed += CmdHelp_Executed;
            cmdHelpRoCSI.MenuText = "RoCSI";
            // The CommandParameter value, not the menu text, becomes the path segment in the help
            // URL, so this topic is requested as "ROCSI".
            cmdHelpRoCSI.CommandParameter = "ROCSI";
            cmdHelpRoCSI.Executed += CmdHelp_Executed;
            mniHelp.Items.AddRange(new Command[] { cmdHelpPST, cmdHelpWTSLV, cmdHelpPPS, cmdHelpRAS, cmdHelpSUPR, cmdHelpRoCSI });

            cmdLog.MenuText = "Activity Log";
            cmdLog.Executed += CmdLog_Executed;

            cmdCheckForUpdates.MenuText = "Check for Updates";
            cmdCheckForUpdates.Executed += CmdCheckForUpdates_Executed;

            mnbMain.QuitItem = cmdQuit;
            mnbMain.AboutItem = cmdAbout;
            mnbMain.ApplicationItems.AddRange(new MenuItem[]
            {
                cmdCheckForUpdates
            });
            mnbMain.HelpItems.Add(mniHelp);
            // Index 0 puts Activity Log ahead of the help content submenu in the Help menu.
            mnbMain.HelpItems.Add(cmdLog, 0);

            this.Menu = mnbMain;
            this.LoadComplete += FrmMain_LoadComplete;
            this.Closed += FrmMain_Closed;
            this.Closing += FrmMain_Closing;

            // The launch and stop workers share Bgw_ProgressChanged, which opens the progress
            // dialog and updates its text. The update worker has its own handler, because its
            // progress payload is an object array.
            bgwLaunch = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            bgwLaunch.DoWork += BgwLaunch_DoWork;
            bgwLaunch.ProgressChanged += Bgw_ProgressChanged;
            bgwLaunch.RunWorkerCompleted += BgwLaunch_RunWorkerCompleted;

            bgwStop = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            bgwStop.DoWork += BgwStop_DoWork;
            bgwStop.ProgressChanged += Bgw_ProgressChanged;
            bgwStop.RunWorkerCompleted += BgwStop_RunWorkerCompleted;

            bgwCheckForUpdate = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            bgwCheckForUpdate.DoWork += BgwCheckForUpdate_DoWork;
            bgwCheckForUpdate.ProgressChanged += BgwCheckForUpdate_ProgressChanged;
            bgwCheckForUpdate.RunWorkerCompleted += BgwCheckForUpdate_RunWorkerCompleted;
        }
        #endregion

        #region Menu Handling

        void CmdAbout_Executed(object sender, EventArgs e)
        {
            // A new dialog is built on every call. It gets the logo, a version string formatted
            // like the window title, the website and the contact text, and is then shown modally
            // over this window.
            dlgAbout = new AboutDialog();
            string _ProgramDescription = "RentaTor Example Company" + "\r\n" +
                        "Example Technology Park" + "\r\n" +
                        "100 Sample Drive" + "\r\n" +
                        "Sampletown, ST 00000  USA" + "\r\n\r\n" +
                        "Tel: +1(555)555-0100" + "\r\n" +
                        "Fax: +1(555)555-0101\r\n\r\n";
            dlgAbout.Logo = Eto.Drawing.Icon.FromResource("Launcher.TalvoLia.ico");
            Version _Version = Helper.CurrentVersion;
            dlgAbout.Version = string.Format("Version {0}.{1}{2}", _Version.Major, _Version.Minor, _Version.Build != 0 ? string.Concat(".", _Version.Build) : string.Empty);
            dlgAbout.Website = new Uri("http://www.rentator.example");
            dlgAbout.WebsiteLabel = "http://www.rentator.example";
            dlgAbout.ProgramDescription = _ProgramDescription;
            dlgAbout.ShowDialog(this);
        }


        private void CmdHelp_Executed(object sender, EventArgs e)
        {
            string _Type = (string)((Command)sender).CommandParameter;
            string _Url = String.Format("http://localhost:{0}/help/{1}/help.html", _webServer.Port, _Type);
            if (currentParameters.browser)
            {
                Process _process = new Process
                {
                    StartInfo = new ProcessStartInfo(Helper.ShellFileName(_Url), Helper.ShellArguments(_Url))
                    {
                        UseShellExecute = true
                    }
                };
                _process.Start();
            }
            else
            {
                // In embedded mode, help opens in frmHelp. If that throws for any reason, the same
                // URL is opened through the shell as in browser mode.
                try
                {
                    frmHelp.ShowForm(_Url);
                }
                catch (Exception _Exception)
                {
                    Process _process = new Process
                    {
                        StartInfo = new ProcessStartInfo(Helper.ShellFileName(_Url), Helper.ShellArguments(_Url))
                        {
                            UseShellExecute = true
                        }
                    };
                    _process.Start();
                }
            }
        }

        private void CmdLog_Executed(object sender, EventArgs e)
        {
            // The same frmLog instance also receives every LogText line in the background, so
            // showing it reveals everything logged since startup.
            _frmLog.Show();
        }

        /// <summary>
        /// Closing the log window replaces it with a fresh frmLog seeded with the old text, with
        /// this handler moved over to it. The next Activity Log command shows the new window with
        /// full history, and LogText keeps appending to it.
        /// </summary>
        private void _frmLog_Closing(object sender, CancelEventArgs e)
        {
            _frmLog.Closing -= _frmLog_Closing;
            string _Log = _frmLog.Log;
            Thread.Sleep(100);
            _frmLog = new frmLog(_Log);
            _frmLog.Closing += _frmLog_Closing;

        }

        private void CmdQuit_Executed(object sender, EventArgs e)
        {
            Application.Instance.Quit();
        }

        private void CmdCheckForUpdates_Executed(object sender, EventArgs e)
        {
            // This worker is shared with the silent check started after launch and with the
            // download and prepare stages. A manual check while any of those is running is
            // ignored.
            if (bgwCheckForUpdate.IsBusy) return;
            _frmAsync = new frmAsync("Software update", "", false);
            // The argument array is [stage, "Normal", parameters]. "Normal" means anything other
            // than "Silent", so progress text and "no update" or "unable to check" messages are
            // shown.
            bgwCheckForUpdate.RunWorkerAsync(new object[] { "Check", "Normal", currentParameters });
            _frmAsync.ShowModal(this);
        }

        #endregion

        /// <summary>
        /// The progress percentage is used as a message code, not as a percentage. 0 creates and
        /// shows the modal progress dialog, and 1 puts the UserState string into its description.
        /// </summary>
        private void Bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 0)
            {
                _frmAsync = new frmAsync("TalvoLia", "", false);
                _frmAsync.AutoProgress = true;
                _frmAsync.ShowModal(this);
                _frmAsync.Progress = 0;
            }
            else if (e.ProgressPercentage == 1)
            {
                _frmAsync.Description = (string)e.UserState;
            }
        }
        void BgwLaunch_DoWork_original(object sender, DoWorkEventArgs e)
        {
            Parameters _Params = (Parameters)e.Argument;
            if (string.IsNullOrEmpty(_Params.Error))
            {
                double _Total = 7;
                bgwLaunch.ReportProgress(0);
                if (string.Compare(_Params.serverIP, _Params.localIP, true) == 0)
                {
                    // Start local Server (so we are sharing same STDIN!)
                    bgwLaunch.ReportProgress(1, "Starting Server...");
                    ProcessStartInfo _StartInfo = new ProcessStartInfo()
                    {
                        FileName = _Params.serverPath,
                        Arguments = _Params.serverPort,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    _pServer = new Process()
                    {
                        StartInfo = _StartInfo,
                        EnableRaisingEvents = true,
                    };
                    _pServer.OutputDataReceived += _pServer_OutputDataReceived;
                    _pServer.ErrorDataReceived += _pServer_OutputDataReceived;
                    _pServer.Start();
                    _pServer.BeginOutputReadLine();
                    _pServer.BeginErrorReadLine();
                    for (double _i = 1; _i <= 3; _i += 0.25)
                    {
                        bgwLaunch.ReportProgress(2, (_i / _Total) * 100);
                        Thread.Sleep(250);
                    }
                }
                // Start Host
                bgwLaunch.ReportProgress(1, "Starting Host...");

                ProcessStartInfo _StartInfoH = new ProcessStartInfo()
                {
                    FileName = _Params.hostPath,
                    Arguments = String.Format("{0} {1}", _Params.serverIP, _Params.serverPort),
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                _pHost = new Process()
                {
                    StartInfo = _StartInfoH,
                    EnableRaisingEvents = true,
                };
                _pHost.OutputDataReceived += _pHost_OutputDataReceived;
                _pHost.ErrorDataReceived += _pHost_OutputDataReceived;
                _pHost.Start();
                _pHost.BeginOutputReadLine();
                _pHost.BeginErrorReadLine();
                for (double _i = 4; _i <= 7; _i += 0.25)
                {
                    bgwLaunch.ReportProgress(2, (_i / _Total) * 100);
                    Thread.Sleep(250);
                }
                bgwLaunch.ReportProgress(1, "Started.");
            }
            e.Result = _Params;
        }

        /// <summary>
        /// The server is started first and then the host, each waited on until it prints its ready
        /// text, and only then is the web server created. An exception thrown here reaches
        /// BgwLaunch_RunWorkerCompleted as e.Error.
        /// </summary>
        void BgwLaunch_DoWork(object sender, DoWorkEventArgs e)
        {
            Parameters _Params = (Parameters) e.Argument;
            if (string.IsNullOrEmpty(_Params.Error))
            {
                bgwLaunch.ReportProgress(0);
                // Comparing serverIP with localIP, ignoring case, decides whether a server runs
                // locally. With -s pointing at another address, only the host is started, and it
                // connects to that remote server.
                if (string.Compare(_Params.serverIP, _Params.localIP, true) == 0)
                {
                    // Start local Server (so we are sharing same STDIN!)
                    bgwLaunch.ReportProgress(1, "Starting Server...");
                    // Standard input is redirected so BgwStop_DoWork can write "stop" to it later.
                    // Output and error are both redirected and read line by line into
                    // _pServer_OutputDataReceived.
                    ProcessStartInfo _StartInfo = new ProcessStartInfo()
                    {
                        FileName = _Params.serverPath,
                        Arguments = _Params.serverPort,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    _pServer = new Process()
                    {
                        StartInfo = _StartInfo,
                        EnableRaisingEvents = true,
                    };
                    _pServer.OutputDataReceived += _pServer_OutputDataReceived;
                    _pServer.ErrorDataReceived += _pServer_OutputDataReceived;
                    _pServer.Start();
                    _pServer.BeginOutputReadLine();
                    _pServer.BeginErrorReadLine();
                    // Polls every 100 ms. The loop ends only when the output handler sets
                    // _ServerStarted or the process has exited, and in the second case it throws
                    // so the completion handler can log the reason.
                    while (Interlocked.Read(ref _ServerStarted) == 0)
                    {
                        if (_pServer.HasExited) throw new Exception("Server exited before it was running.");
                        Thread.Sleep(100);
                    }
                }
                // Start Host
                bgwLaunch.ReportProgress(1, "Starting Host...");

                ProcessStartInfo _StartInfoH = new ProcessStartInfo()
                {
                    FileName = _Params.hostPath,
                    Arguments = String.Format("{0} {1}", _Params.serverIP, _Params.serverPort),
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                _pHost = new Process()
                {
                    StartInfo = _StartInfoH,
                    EnableRaisingEvents = true,
                };
                _pHost.OutputDataReceived += _pHost_OutputDataReceived;
                _pHost.ErrorDataReceived += _pHost_OutputDataReceived;
                _pHost.Start();
                _pHost.BeginOutputReadLine();
                _pHost.BeginErrorReadLine();
                // This is the same wait as for the server, but keyed on _HostStarted and the host
                // process.
                while (Interlocked.Read(ref _HostStarted) == 0)
                {
                    if (_pHost.HasExited) throw new Exception("Host exited before it was running.");
                    Thread.Sleep(100);
                }

                bgwLaunch.ReportProgress(1, "Starting Web Server...");
                // The web server serves the folder that contains the web UI file. LaunchUI and the
                // help commands both take its Port from this instance.
                _webServer = new SimpleHTTPServer(Path.GetDirectoryName(_Params.webUIPath));

                bgwLaunch.ReportProgress(1, "Started.");
            }
            // The parameters are returned even when Error is set, so the completion handler can
            // tell a parse failure apart from a successful launch.
            e.Result = _Params;
        }

        void BgwLaunch_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Result must not be read on this path, because it rethrows the worker's exception.
            // The handler returns after showing the error in the log window.
            if (e.Error != null)
            {
                // Server or Host did not start: the log says why; closing still stops the one that runs
                _frmAsync.Close();
                LogText(e.Error.Message);
                cmdLog.Execute();
                return;
            }
            Parameters _Params = (Parameters)e.Result;
            if (string.IsNullOrEmpty(_Params.Error))
            {
                _frmAsync.Close();
                // The UI can only be launched here, after DoWork has created _webServer, because
                // the URL needs the web server's port.
                LaunchUI(_Params);

                mniHelp.Enabled = true;
                if (_Params.activityLog)
                {
                    cmdLog.Execute();
                }
                // Check for update
                bgwCheckForUpdate.RunWorkerAsync(new object[] { "Check", "Silent", _Params });
            }
            else
            {
                LogText(_Params.Error);
                cmdLog.Execute();
                // Nothing was started after a parse error, so the closing handler is removed.
                // Without that, the first close would run the stop worker against processes that
                // do not exist.
                this.Closing -= FrmMain_Closing;
            }

        }

        void LaunchUI(Parameters _Params)
        {
            Uri _URI = new Uri(String.Format("http://localhost:{0}/index.html?server=http://{1}:{2}&promode={3}",
                _webServer.Port, _Params.serverIP, _Params.serverPort, _Params.proMode ? 1 : 0), UriKind.Absolute);
            if (!_Params.browser)
            {
                browser.GetType().GetProperty("Url").SetValue(browser, _URI);
            }
            else
            {
                Process _process = new Process
                {
                    StartInfo = new ProcessStartInfo(Helper.ShellFileName(_URI.AbsoluteUri), Helper.ShellArguments(_URI.AbsoluteUri))
                    {
                        UseShellExecute = true
                    }
                };
                _process.Start();
            }
        }
        /// <summary>
        /// The first element of the argument array selects the stage. Each stage returns a result
        /// array starting with the same stage name, and BgwCheckForUpdate_RunWorkerCompleted uses
        /// it to start the next stage on this worker.
        /// </summary>
        void BgwCheckForUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            string _Mode = (string)((object[])e.Argument)[0];
            if (string.Compare(_Mode, "Check") == 0)
            {
                bool _Silent = string.Compare((string)((object[])e.Argument)[1], "Silent", true) == 0;
                Parameters _Params = (Parameters)((object[])e.Argument)[2];
                if (!_Silent)
                {
                    bgwCheckForUpdate.ReportProgress(1, new object[] { "Check", "Checking for update" });
                }
                bool _Success = true;
                string _Contents = null;
                // The platform code goes into the index file name. MAC, WIN or LIN match the
                // current platform, and an unrecognised platform gives an empty code.
                string _Platform = Helper.CurrentPlatform == Helper.Platforms.Mac ? "MAC" : Helper.CurrentPlatform == Helper.Platforms.Windows ? "WIN" : Helper.CurrentPlatform == Helper.Platforms.Linux ? "LIN" : String.Empty;

                // A fresh GUID in the query string, the NoCacheNoStore policy and the two no-cache
                // headers all keep a cached copy of the index from being returned.
                WebRequest _Request = WebRequest.Create(_Params.updateServer + "TalvoLia_Index_" + _Platform + ".txt" + "?NoCache=" + Guid.NewGuid().ToString("N"));
                _Request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                _Request.Headers.Add("pragma", "no-cache");
                _Request.Headers.Add("cache-control", "no-cache");
                try
                {
                    using (WebResponse response = _Request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            _Contents = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
                            stream.Flush();
                        }
                        response.Close();
                    }
                    _Request.Abort();
                }
                catch (WebException _Exception)
                {
                    // Only WebException marks the check as failed. The result then holds just
                    // [stage, false, silent], and a non-silent check reports that it could not
                    // check for updates.
                    _Success = false;
                }
                if (_Success)
                {
                    // Only the first non-empty line is used. Its first space-separated item is the
                    // package path and its second is the MD5. For "A_2.4.1_WIN_X.zip 0123abcd",
                    // the underscore split gives version "2.4.1", date field "X", path
                    // "A_2.4.1_WIN_X.zip" and MD5 "0123abcd".
                    string[] _Lines = _Contents.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    string[] _Items = _Lines[0].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // expected name format: TalvoLia_[VERSION]_[PLATFORM]_[DATE]
                    string[] _Name = Path.GetFileNameWithoutExtension(_Items[0]).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // The result layout is [stage, success, silent, parameters, version, date,
                    // path, MD5]. The completion handler reads these by index, so any change here
                    // has to be matched there.
                    e.Result = new object[] { "Check", _Success, _Silent, _Params, _Name[1], _Name[3], _Items[0], _Items[1].Trim() };
                }
                else
                {
                    e.Result = new object[] { "Check", _Success, _Silent };
                }
            }
            else if (string.Compare(_Mode, "Download") == 0)
            {
                // Sending -1 for both byte counts makes the progress handler show a generic
                // "Downloading update..." text until real counts arrive.
                bgwCheckForUpdate.ReportProgress(1, new object[] { "Download", -1L, -1L });
                bool _Success = true;
                Parameters _Params = (Parameters)((object[])e.Argument)[1];
                string _Version = (string)((object[])e.Argument)[2];
                string _Path = (string)((object[])e.Argument)[3];
                string _Md5 = (string)((object[])e.Argument)[4];
                WebClient _WebClient = new WebClient();
                bool _DownloadDone = false;
                int _Timeout = 10000;
                DateTime _LastProgress = DateTime.Now;
                long _BytesReceived = 0;
                long _TotalBytes = 0;
                int _ProgressInterval = 200;
                Stopwatch _ProgressTimer = new Stopwatch();
                // Byte counts are stored at most once every 200 ms. _LastProgress, which drives
                // the timeout below, moves only when such a store happens. Before _ProgressTimer
                // starts, its elapsed time is 0, so events are ignored.
                _WebClient.DownloadProgressChanged += (_s, _e) =>
                {
                    if (!_DownloadDone)
                    {
                        if (_ProgressTimer.ElapsedMilliseconds > _ProgressInterval)
                        {
                            Interlocked.Exchange(ref _BytesReceived, _e.BytesReceived);
                            Interlocked.Exchange(ref _TotalBytes, _e.TotalBytesToReceive);
                            _LastProgress = DateTime.Now;
                            _ProgressTimer.Restart();
                        }
                    }
                };
                _WebClient.DownloadFileCompleted += (_s, _e) =>
                {
                    _DownloadDone = true;
                    if (_e.Error != null)
                    {
                        _Success = false;
                    }
                };
                string _File = null;
                try
                {
                    // The package goes into a per-version folder under the user directory, as
                    // Updates/<version>/Release.upd. Any earlier folder for that version is
                    // deleted first, so every attempt starts empty.
                    string _Directory = Path.Combine(Helper.UserDirectory, "Updates", _Version);
                    if (Directory.Exists(_Directory))
                    {
                        Directory.Delete(_Directory, true);
                    }
                    Thread.Sleep(1000);
                    Directory.CreateDirectory(_Directory);
                    _File = Path.Combine(_Directory, "Release.upd");
                    _WebClient.DownloadFileAsync(new Uri(_Params.updateServer + _Path + "?NoCache=" + Guid.NewGuid().ToString("N")), _File);
                    _ProgressTimer.Start();
                }
                catch (WebException _Exception)
                {
                    _DownloadDone = true;
                    _Success = false;
                }
                // The loop reports the latest counts every 200 ms. It stops when the download
                // completes or when 10 s pass without a stored progress update.
                while (!_DownloadDone && (DateTime.Now.Subtract(_LastProgress).TotalMilliseconds < _Timeout))
                {
                    bgwCheckForUpdate.ReportProgress(1, new object[] { "Download", Interlocked.Read(ref _BytesReceived), Interlocked.Read(ref _TotalBytes) });
                    Thread.Sleep(200);
                }
                // A download that timed out is cancelled and treated as failed, even though _File
                // already names its target path.
                if (!_DownloadDone)
                {
                    _WebClient.CancelAsync();
                    _Success = false;
                }
                _WebClient.Dispose();
                // The result layout is [stage, success, file, MD5]. _File stays null if an
                // exception was thrown before the path was built.
                e.Result = new object[] { "Download", _Success, _File, _Md5 };
            }
            else if (string.Compare(_Mode, "Prepare") == 0)
            {
                bool _Success = true;
                bgwCheckForUpdate.ReportProgress(1, new object[] { "Prepare", "Verifying download" });
                string _File = (string)((object[])e.Argument)[1];
                string _Md5 = (string)((object[])e.Argument)[2];
                string _Directory = null;
                // The MD5 check through Helper.VerifyMD5 must pass before anything is extracted.
                // If it fails, _Directory stays null and the completion handler reports a
                // corrupted download.
                _Success = Helper.VerifyMD5(_File, _Md5);
                if (_Success)
                {
                    bgwCheckForUpdate.ReportProgress(1, new object[] { "Prepare", "Extracting Update" });
                    try
                    {
                        _Directory = System.IO.Path.GetDirectoryName(_File);
                        // The archive is unpacked into the same per-version folder it was
                        // downloaded to. The completion handler later looks for the installer
                        // there.
                        ZipFile.ExtractToDirectory(_File, _Directory);
                        if (Helper.CurrentPlatform == Helper.Platforms.Linux) Process.Start("chmod", "u+x \"" + Path.Combine(_Directory, "TalvoLia.run") + "\"").WaitForExit(); // the zip loses the execute bit under Mono
                        Thread.Sleep(1000);
                        // Once extracted, the downloaded archive is deleted. Any exception during
                        // extraction, chmod or deletion turns into a failed Prepare stage.
                        File.Delete(_File);
                    }
                    catch (Exception _Exception)
                    {
                        _Success = false;
                    }
                }
                e.Result = new object[] { "Prepare", _Success, _Directory };
            }
        }

        /// <summary>
        /// UserState is an array whose first element names the stage. Check and Prepare carry a
        /// text; Download carries a received count and a total count, with -1 meaning no counts
        /// yet.
        /// </summary>
        void BgwCheckForUpdate_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string _Mode = (string)((object[])e.UserState)[0];
            _frmAsync.AutoProgress = true;
            _frmAsync.AllowCancel = false;
            if (string.Compare(_Mode, "Check") == 0)
            {
                _frmAsync.Description = (string)((object[])e.UserState)[1];
            }
            else if (string.Compare(_Mode, "Download") == 0)
            {
                long _BytesReceived = (long)((object[])e.UserState)[1];
                long _TotalBytes = (long)((object[])e.UserState)[2];
                if (_BytesReceived == -1)
                {
                    _frmAsync.Description = "Downloading update...";
                }
                else
                {
                    // The percentage is rounded down, and a total of 0 gives 0 rather than a
                    // division by zero. For example, 5,242,880 of 20,971,520 bytes gives 25.
                    int _Percentage = _TotalBytes == 0 ? 0 : Convert.ToInt32(Math.Floor(((double)_BytesReceived / _TotalBytes) * 100));
                    _frmAsync.Description = string.Format("{0}/{1} [{2:0.0}%]", Helper.GetLengthString(_BytesReceived), Helper.GetLengthString(_TotalBytes), _Percentage);
                    _frmAsync.Invalidate();
                }
            }
            else if (string.Compare(_Mode, "Prepare") == 0)
            {
                _frmAsync.Description = (string)((object[])e.UserState)[1];
            }
        }

        void BgwCheckForUpdate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The stage name is read before anything else, because it decides how the rest of the
            // result array is read.
            string _Operation = (string)((object[])e.Result)[0];
            if (_frmAsync != null)
            {
                // Each stage's progress dialog is closed before the next stage opens its own.
                _frmAsync.Close();
            }
            if (string.Compare(_Operation, "Check") == 0)
            {
                bool _Success = (bool)((object[])e.Result)[1];
                bool _Silent = (bool)((object[])e.Result)[2];
                if (_Success)
                {
                    Parameters _Params = (Parameters)((object[])e.Result)[3];
                    string _Version = (string)((object[])e.Result)[4];
                    string _Date = (string)((object[])e.Result)[5];
                    string _Path = (string)((object[])e.Result)[6];
                    string _Md5 = (string)((object[])e.Result)[7];
                    Version _CurrentVersion = Helper.CurrentVersion;
                    // Both versions are compared with System.Version, field by field. A remote
                    // "2.4.1" is newer than an installed 2.4.0, and "2.4.0" also counts as newer
                    // than "2.4", because a missing Build compares as lower.
                    Version _RemoteVersion = new Version(_Version);
                    if (_RemoteVersion.CompareTo(_CurrentVersion) > 0)
                    {
                        string _Message = string.Format("Update found.\nInstalled version: {0}.\nLatest version: {1}.\n\nContinue with update?", _CurrentVersion, _RemoteVersion);
                        DialogResult _Result = MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.YesNo, MessageBoxType.Question);
                        if (_Result == DialogResult.Yes)
                        {
                            _frmAsync = new frmAsync("Software update", "", false);
                            // The next stage runs on the same worker. RunWorkerAsync can be called
                            // here because the worker is no longer busy once this completion
                            // handler is running.
                            bgwCheckForUpdate.RunWorkerAsync(new object[] { "Download", _Params, _Version, _Path, _Md5 });
                            _frmAsync.ShowModal(this);
                        }
                    }
                    else if (!_Silent)
                    {
                        string _Message = string.Format("There are no updates available.\nInstalled version: {0}.", _CurrentVersion);
                        MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.OK, MessageBoxType.Information);
                    }
                }
                else if (!_Silent)
                {
                    string _Message = "Unable to check for updates.\nInternet access may be unavailable.";
                    MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.OK, MessageBoxType.Information);
                }
            }
            else if (string.Compare(_Operation, "Download") == 0)
            {
                bool _Success = (bool)((object[])e.Result)[1];
                if (_Success)
                {
                    string _File = (string)((object[])e.Result)[2];
                    string _Md5 = (string)((object[])e.Result)[3];
                    // A successful download with a null path cannot happen through the Download
                    // stage as written. The check still routes that case to the same message as a
                    // failed download.
                    if (!string.IsNullOrEmpty(_File))
                    {
                        _frmAsync = new frmAsync("Software update", "", false);
                        bgwCheckForUpdate.RunWorkerAsync(new object[] { "Prepare", _File, _Md5 });
                        _frmAsync.ShowModal(this);
                    }
                    else
                    {
                        string _Message = "Unable to download update.\nInternet access may be unavailable.";
                        MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.OK, MessageBoxType.Information);
                    }
                }
                else
                {
                    string _Message = "Unable to download update.\nInternet access may be unavailable.";
                    MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.OK, MessageBoxType.Information);
                }
            }
            else if (string.Compare(_Operation, "Prepare") == 0)
            {
                bool _Success = (bool)((object[])e.Result)[1];
                if (_Success)
                {
                    string _Directory = (string)((object[])e.Result)[2];
                    if (!string.IsNullOrEmpty(_Directory))
                    {
                        string _Message = "New version downloaded and verified.\nTalvoLia needs to shut down to start the update.\nContinue?";
                        DialogResult _Result = MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.YesNo, MessageBoxType.Question);
                        if (_Result == DialogResult.Yes)
                        {
                            // The installer is expected in the extracted folder, with a
                            // platform-specific extension: .dmg on Mac, .msi on Windows, .run on
                            // Linux.
                            string _Extension = Helper.CurrentPlatform == Helper.Platforms.Mac ? ".dmg" : Helper.CurrentPlatform == Helper.Platforms.Windows ? ".msi" : Helper.CurrentPlatform == Helper.Platforms.Linux ? ".run" : string.Empty;
                            Process _process = new Process
                            {
                                StartInfo = new ProcessStartInfo(Path.Combine(_Directory, "TalvoLia" + _Extension))
                                {
                                    UseShellExecute = true
                                }
                            };
                            _process.Start();
                            Thread.Sleep(1000);
                            // Closing goes through FrmMain_Closing, so the host and server are
                            // told to stop before the application quits and the installer takes
                            // over.
                            this.Close();
                        }
                    }
                }
                else
                {
                    string _Message = "Unable to verify and extract update package.\nThe downloaded file may have been corrupted";
                    MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.OK, MessageBoxType.Information);
                }
            }
            else
            {
                string _Message = "Unable to verify and extract update package.\nThe downloaded file may have been corrupted";
                MessageBox.Show(this, _Message, "Software update", MessageBoxButtons.OK, MessageBoxType.Information);
            }
        }

        /// <summary>
        /// Runs on the process's output-reader thread, once per line of standard output or standard
        /// error. Every non-empty line is logged with a "Server" prefix, including the ready line
        /// that sets _ServerStarted.
        /// </summary>
        void _pServer_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    if (e.Data.Contains("Server Running."))
                    {
                        Interlocked.Exchange(ref _ServerStarted, 1);
                    }
                    LogText(e.Data, "Server");
                }
            }
            catch(Exception _Exception)
            {

            }
        }

        /// <summary>
        /// Unlike the server handler, the host's ready line only sets _HostStarted and is not
        /// logged. Every other non-empty line is logged with a "Host" prefix.
        /// </summary>
        void _pHost_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    if(e.Data.Contains("Host Running."))
                    {
                        Interlocked.Exchange(ref _HostStarted, 1);
                    }
                    else
                    {
                        LogText(e.Data, "Host");
                    }
                }
            }
            catch (Exception _Exception)
            {

            }
        }

        /// <summary>
        /// The launch begins only after the form has loaded, so the modal progress dialog opened by
        /// Bgw_ProgressChanged has a window to sit over.
        /// </summary>
        void FrmMain_LoadComplete(object sender, EventArgs e)
        {
            Launch();
        }

        void Launch()
        {
            bgwLaunch.RunWorkerAsync(currentParameters);

        }

        /// <summary>
        /// The host is sent "stop" before the server and given 1.5 s to shut down. A failed write
        /// is ignored, for example when _pServer is null because the server is remote, so the
        /// remaining steps still run.
        /// </summary>
        void BgwStop_DoWork(object sender, DoWorkEventArgs e)
        {
            bgwStop.ReportProgress(0);

            bgwStop.ReportProgress(1, "Closing Host...");
            try
            {
                _pHost.StandardInput.WriteLine("stop");
            }
            catch (Exception _Exception)
            {

            }
            Thread.Sleep(1500);
            bgwStop.ReportProgress(1, "Closing Server...");
            try
            {
                _pServer.StandardInput.WriteLine("stop");
            }
            catch (Exception _Exception)
            {

            }
            Thread.Sleep(500);

            bgwStop.ReportProgress(1, "Closing Program...");
            try
            {
                // Close releases the Process object's resources but does not terminate the child.
                // Ending the children depends on the "stop" commands sent above.
                _pHost.Close();
            }
            catch (Exception _Exception)
            {

            }
            Thread.Sleep(500);

            try
            {
                _pServer.Close();
            }
            catch (Exception _Exception)
            {

            }
            Thread.Sleep(500);
        }

        /// <summary>
        /// The closing handler is removed before quitting. Otherwise the quit would trigger
        /// FrmMain_Closing again, cancel the close and start another stop.
        /// </summary>
        void BgwStop_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _frmAsync.Close();
            if(_webServer != null)
            {
                _webServer.Stop();
            }
            _webServer = null;
            this.Closing -= FrmMain_Closing;
            Application.Instance.Quit();
        }

        /// <summary>
        /// Called from output-reader threads and workers, so the append is marshalled onto the UI
        /// thread. A prefix becomes "Prefix: ", for example "Host: connected", and with no prefix
        /// the message is appended as-is.
        /// </summary>
        void LogText(string Message, string Prefix = null)
        {
            Application.Instance.Invoke(() =>
            {
                // _frmLog is read inside the UI-thread call, so a log window swapped in by
                // _frmLog_Closing is the one that receives the line.
                if (_frmLog != null)
                {
                    _frmLog.Append(String.Format("{0}{1}", !string.IsNullOrEmpty(Prefix) ? Prefix + ": " : String.Empty, Message));
                }
            });
        }

        /// <summary>
        /// Every close request is cancelled while this handler is attached. Only the first one
        /// starts bgwStop, and BgwStop_RunWorkerCompleted later removes this handler and quits the
        /// application.
        /// </summary>
        void FrmMain_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            if (!bgwStop.IsBusy) bgwStop.RunWorkerAsync();
        }

        void FrmMain_Closed(object sender, EventArgs e)
        {
        }
    }
}
