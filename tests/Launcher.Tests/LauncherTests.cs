/*
 * Drives the launcher end to end. The static constructor writes shell-script fakes for Server,
 * Host and xdg-open under the base directory, puts fakebin first on PATH, and starts one STA
 * thread that runs queued work one item at a time. Each Run posts one launcher onto that thread,
 * releases the single-instance mutex and lock left by the previous one, and runs frmMain in an Eto
 * WinForms application. Tests then drive it through reflection on its private commands and fields,
 * press dialog buttons, and read the marks files that the fakes append to. UpdateServer serves a
 * local folder over HttpListener as the update source. Parallel tests are switched off because
 * every test shares the marks folder, PATH, the UI thread and the static single-instance state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using SWF = System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    // Runs the launcher's frmMain in an Eto application on one UI thread, as Launcher.Win's Main does, against
    // the install layout beside the test folder: fake Server and Host that print the launcher's lines and exit
    // on "stop", a WebUI folder, and an xdg-open in PATH that notes what it was asked to open.
    public class LauncherTests
    {
        /// <summary>
        /// Every fake, the WebUI folder and the marks folder live under this directory, so all
        /// tests share them.
        /// </summary>
        static readonly string Base = Helper.BaseDirectory;
        static readonly string Marks = Path.Combine(Base, "marks");
        /// <summary>
        /// Bounds every WaitFor, the handoff to the UI thread and the wait for a launcher to close.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Work items run one after another on the single UI thread. A Run's item does not return
        /// until its Application.Run ends, so the next Run cannot start while an earlier launcher
        /// is still open.
        /// </summary>
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static LauncherTests()
        {
            // Shell tail for both program fakes. It reads stdin until a line equals "stop", then
            // appends "<script name> stop" to marks/stopped and exits 0, so the line order in that
            // file shows the order in which stop reached each program. If input ends first, the
            // loop ends and nothing is written.
            string _Wait = "\nwhile read l; do [ \"$l\" = stop ] && echo \"$(basename \"$0\") stop\" >> \"" + Marks + "/stopped\" && exit 0; done\n";
            // Records the Server's arguments in started, then prints a listening line with its
            // first argument and the "Server Running." line.
            Script("Server/Server", "echo \"Server $*\" >> \"" + Marks + "/started\"\necho \"Server listening on $1\"\necho \"Server Running.\"" + _Wait);
            // "Connected as host 123." comes before "Host Running.";
            // LaunchStartsServerAndHostThenOpensTheServedUi expects the first line in the log but
            // not the second.
            Script("Host/Host", "echo \"Host $*\" >> \"" + Marks + "/started\"\necho \"Connected as host 123.\"\necho \"Host Running.\"" + _Wait);
            // Records what it was asked to open instead of opening it. The existence of
            // marks/opened is how tests see that the launcher tried to open the UI.
            Script("fakebin/xdg-open", "echo \"$@\" >> \"" + Marks + "/opened\"");
            // Putting fakebin first with the Unix ':' separator means a lookup of xdg-open by name
            // finds the fake before any real one.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Base, "fakebin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Each body is "TalvoLia <name>", so WebServerServesDistFilesWithTheirContentTypes can
            // compare bodies. data.xyz has the extension that test expects to get 415.
            foreach (string _File in new[] { "index.html", "help/PST/help.html", "app.js", "style.css", "logo.png", "data.xyz" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Base, "WebUI", _File)));
                File.WriteAllText(Path.Combine(Base, "WebUI", _File), "TalvoLia " + _File);
            }
            // Background, so the endless consuming loop does not keep the test process alive. STA,
            // because WinForms windows and dialogs need it.
            Thread _Ui = new Thread(() => { foreach (Action _Work in UiWork.GetConsumingEnumerable()) _Work(); }) { IsBackground = true };
            _Ui.SetApartmentState(ApartmentState.STA);
            _Ui.Start();
        }

        /// <summary>
        /// Writes a /bin/sh script and makes it executable. The method waits for chmod so the file
        /// can run at once. It also overwrites an existing fake, which
        /// ProgramExitingBeforeItRunsEndsTheLaunchWithItsError uses.
        /// </summary>
        static void Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Base, path)));
            File.WriteAllText(Path.Combine(Base, path), "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + Path.Combine(Base, path)).WaitForExit();
        }

        // a process ending releases its mutex; in one process it is released and closed by hand
        static void Close(Mutex mutex)
        {
            // Null until some launcher in this process has set the field.
            if (mutex == null) return;
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex. Close runs on the UI thread, the same thread earlier launchers ran
                // on, so a mutex they acquired there can be released.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // not owned
            }
            mutex.Dispose();
        }

        // ... and its single-instance lock file
        static void ReleaseLock()
        {
            // Reads Helper's private static field by reflection. If the field is renamed, GetField
            // returns null and the next line throws NullReferenceException.
            FieldInfo _Lock = typeof(Helper).GetField("_SingleInstanceLock", BindingFlags.NonPublic | BindingFlags.Static);
            ((IDisposable)_Lock.GetValue(null))?.Dispose();
            // Nulling the field lets the next launcher create its own lock instead of finding a
            // disposed one.
            _Lock.SetValue(null, null);
        }

        /// <summary>
        /// After this, Mark returns null for any mark not written since.
        /// </summary>
        static void ClearMarks()
        {
            if (Directory.Exists(Marks)) Directory.Delete(Marks, true);
            Directory.CreateDirectory(Marks);
        }

        /// <summary>
        /// Null means no fake has written that mark since the last ClearMarks.
        /// </summary>
        static string Mark(string name)
        {
            string _Path = Path.Combine(Marks, name);
            return File.Exists(_Path) ? File.ReadAllText(_Path) : null;
        }

        /// <summary>
        /// Checks the condition before the first 100 ms sleep, so a condition already true returns
        /// at once. Once Timeout has passed, the test fails with the given description.
        /// </summary>
        static void WaitFor(Func<bool> condition, string what)
        {
            for (Stopwatch _Watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            {
                Assert.True(_Watch.Elapsed < Timeout, "timed out waiting for " + what);
            }
        }

        /// <summary>
        /// Reads a private instance field of the runtime type. A wrong name makes GetField return
        /// null and throws NullReferenceException.
        /// </summary>
        static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Returns status code, content type and body. An HTTP error status comes back with null
        /// type and body. A failure with no response at all still throws WebException, which
        /// QuitSendsStopToHostThenServerAndStopsTheWebServer uses to see that the web server is
        /// gone.
        /// </summary>
        static Tuple<int, string, string> Get(string url)
        {
            try
            {
                using (HttpWebResponse _Response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
                using (StreamReader _Reader = new StreamReader(_Response.GetResponseStream()))
                {
                    return Tuple.Create((int)_Response.StatusCode, _Response.ContentType, _Reader.ReadToEnd());
                }
            }
            catch (WebException _Exception) when (_Exception.Response != null)
            {
                return Tuple.Create((int)((HttpWebResponse)_Exception.Response).StatusCode, (string)null, (string)null);
            }
        }

        // one launcher, started with the arguments a person would give
        sealed class Run
        {
            /// <summary>
            /// Set on the UI thread and polled from the test thread. _Ui is a hidden control whose
            /// handle lets Invoke and BeginInvoke marshal calls onto the UI thread.
            /// </summary>
            frmMain _Form;
            SWF.Control _Ui;
            readonly Task _Done;

            public Run(params string[] args)
            {
                ClearMarks();
                // _Ready completes once old locks are released and the application exists, just
                // before the form is built. _Finished completes when Application.Run returns.
                TaskCompletionSource<bool> _Ready = new TaskCompletionSource<bool>(), _Finished = new TaskCompletionSource<bool>();
                UiWork.Add(() =>
                {
                    try
                    {
                        // With the WinForms context installed, callbacks that frmMain posts back
                        // to its thread run on this thread.
                        SynchronizationContext.SetSynchronizationContext(new SWF.WindowsFormsSynchronizationContext());
                        _Ui = new SWF.Control();
                        _Ui.CreateControl();
                        // Reading Handle forces the window handle to exist. Invoke on a control
                        // without one throws.
                        IntPtr _Handle = _Ui.Handle;
                        // each launcher starts as its own process would: the one before has closed its single-instance mutex
                        Close((Mutex)typeof(frmMain).GetField("_SingleInstanceMutex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
                        ReleaseLock();
                        Eto.Forms.Application _Application = new Eto.Forms.Application(new Eto.WinForms.Platform());
                        _Ready.SetResult(true);
                        _Form = new frmMain(args);
                        _Application.Run(_Form);
                        _Finished.SetResult(true);
                    }
                    catch (Exception _Exception)
                    {
                        // TrySet, because _Ready may already be set. A failure inside
                        // Application.Run then shows only through _Finished, in Finished().
                        _Ready.TrySetException(_Exception);
                        _Finished.TrySetException(_Exception);
                    }
                });
                // A faulted _Ready makes Wait throw instead of returning false.
                Assert.True(_Ready.Task.Wait(Timeout), "the UI thread is still busy with an earlier launcher");
                _Done = _Finished.Task;
            }

            /// <summary>
            /// Runs read synchronously on the UI thread. The cast is needed because Control.Invoke
            /// returns object.
            /// </summary>
            public T On<T>(Func<frmMain, T> read)
            {
                WaitFor(() => _Form != null, "the main window");
                return (T)_Ui.Invoke(new Func<T>(() => read(_Form)));
            }

            public string Log()
            {
                // Reads the Log property of the private _frmLog window.
                return On(_F => ((frmLog)Field(_F, "_frmLog")).Log);
            }

            /// <summary>
            /// Command names are private Eto Command fields of frmMain. BeginInvoke does not wait,
            /// because a command may open a modal dialog that blocks until Answer presses one of
            /// its buttons.
            /// </summary>
            public void Menu(string command)
            {
                WaitFor(() => _Form != null, "the main window");
                _Ui.BeginInvoke(new Action(() => ((Eto.Forms.Command)Field(_Form, command)).Execute()));
            }

            // waits for a dialog with that button, presses it, returns the dialog's text
            public string Answer(string button)
            {
                string _Text = null;
                WaitFor(() =>
                {
                    _Ui.Invoke(new Action(() =>
                    {
                        // Looks for a visible modal form with a button of that text, searching
                        // nested controls as well. The dialog's modal loop keeps pumping messages,
                        // so this Invoke still gets through while the dialog is open.
                        SWF.Form _Dialog = SWF.Application.OpenForms.Cast<SWF.Form>().FirstOrDefault(_D => _D.Visible && _D.Modal && Controls(_D).OfType<SWF.Button>().Any(_B => _B.Text == button));
                        if (_Dialog != null)
                        {
                            // All label texts joined by "\n". A non-null _Text is what ends the
                            // WaitFor.
                            _Text = string.Join("\n", Controls(_Dialog).OfType<SWF.Label>().Select(_L => _L.Text));
                            Controls(_Dialog).OfType<SWF.Button>().First(_B => _B.Text == button).PerformClick();
                        }
                    }));
                    return _Text != null;
                }, "a dialog with " + button);
                return _Text;
            }

            // presses a button of the main window
            public void Press(string button)
            {
                // The main window is the open form whose title starts with "TalvoLia - ".
                // PerformClick runs the click handler synchronously inside On.
                On(_F => { Controls(SWF.Application.OpenForms.Cast<SWF.Form>().First(_W => _W.Text.StartsWith("TalvoLia - "))).OfType<SWF.Button>().First(_B => _B.Text == button).PerformClick(); return true; });
            }

            public void Finished()
            {
                // Completes when Application.Run on the UI thread returns, which happens after the
                // main window closes.
                Assert.True(_Done.Wait(Timeout), "the launcher did not close");
            }

            static IEnumerable<SWF.Control> Controls(SWF.Control parent)
            {
                // Depth-first list of every descendant control, each one before its children.
                return parent.Controls.Cast<SWF.Control>().SelectMany(_C => new[] { _C }.Concat(Controls(_C)));
            }
        }

        // a folder of files on loopback, as the update server
        sealed class UpdateServer : IDisposable
        {
            readonly HttpListener _Listener = new HttpListener();
            public readonly string Folder = Path.Combine(Base, "updates");
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            public readonly string Url;
            public bool Chunked;
            public bool StallPackage;

            public UpdateServer()
            {
                // Binding port 0 makes the system assign a free loopback port. The listener is
                // stopped again so HttpListener can take that port.
                System.Net.Sockets.TcpListener _Free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                _Free.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)_Free.LocalEndpoint).Port + "/talvolia/";
                _Free.Stop();
                Directory.CreateDirectory(Path.Combine(Folder, "packages"));
                // HttpListener serves only paths under this prefix.
                _Listener.Prefixes.Add(Url);
                _Listener.Start();
                new Thread(() =>
                {
                    while (_Listener.IsListening)
                    {
                        try
                        {
                            // GetContext blocks until a request arrives. After Dispose closes the
                            // listener, it throws; the empty catch swallows that, and the false
                            // IsListening ends the loop.
                            HttpListenerContext _Context = _Listener.GetContext();
                            // Records path and query, so tests can check for the index request
                            // with its NoCache query.
                            Requests.Enqueue(_Context.Request.Url.PathAndQuery);
                            // Maps the part after "/talvolia/" to a file under Folder. A missing
                            // file gets a 404 with an empty body.
                            string _File = Path.Combine(Folder, _Context.Request.Url.AbsolutePath.Substring("/talvolia/".Length));
                            byte[] _Body = File.Exists(_File) ? File.ReadAllBytes(_File) : new byte[0];
                            _Context.Response.StatusCode = File.Exists(_File) ? 200 : 404;
                            // In chunked mode no Content-Length is sent, so the client must read
                            // the stream to its end.
                            if (Chunked) _Context.Response.SendChunked = true; else _Context.Response.ContentLength64 = _Body.Length;
                            // a stalled package: half of it, then nothing for longer than the launcher waits, then the rest
                            int _First = StallPackage && _File.Contains("packages") ? _Body.Length / 2 : _Body.Length;
                            _Context.Response.OutputStream.Write(_Body, 0, _First);
                            _Context.Response.OutputStream.Flush();
                            // Pauses only when the body was split, that is, only for a stalled
                            // package.
                            Thread.Sleep(_First < _Body.Length ? 15000 : 0);
                            _Context.Response.OutputStream.Write(_Body, _First, _Body.Length - _First);
                            _Context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            // the index names the package TalvoLia_<version>_LIN_<date>.zip holding TalvoLia.run
            public void Publish(string version, bool corrupt = false)
            {
                // For example, Publish("99.1.0") names packages/TalvoLia_99.1.0_LIN_<fixed
                // date>.zip.
                string _Name = "packages/TalvoLia_" + version + "_LIN_20250101.zip";
                string _Zip = Path.Combine(Folder, _Name);
                // ZipArchiveMode.Create needs a new file, and File.Delete does not throw when the
                // file is absent.
                File.Delete(_Zip);
                using (ZipArchive _Archive = ZipFile.Open(_Zip, ZipArchiveMode.Create))
                using (StreamWriter _Writer = new StreamWriter(_Archive.CreateEntry("TalvoLia.run").Open()))
                {
                    // When started, the update script writes its own path ($0) to marks/updated.
                    // NewerUpdateAtStartIsDownloadedVerifiedUnzippedAndStarted compares that path
                    // with the expected unzip location.
                    _Writer.Write("#!/bin/sh\necho \"$0\" > \"" + Marks + "/updated\"\n");
                }
                string _Md5;
                using (System.Security.Cryptography.MD5 _Hash = System.Security.Cryptography.MD5.Create())
                {
                    // 32 lowercase hex digits, without BitConverter's dashes.
                    _Md5 = BitConverter.ToString(_Hash.ComputeHash(File.ReadAllBytes(_Zip))).Replace("-", "").ToLower();
                }
                // The index is one line, "<package path> <md5>". With corrupt, a string of zeros
                // replaces the zip's hash, and the tests expect the launcher to reject the
                // download.
                File.WriteAllText(Path.Combine(Folder, "TalvoLia_Index_LIN.txt"), _Name + " " + (corrupt ? new string('0', 32) : _Md5) + "\n");
            }

            public void Dispose()
            {
                _Listener.Close();
                // Removes downloads from the user's Updates folder so a later test does not find
                // them.
                if (Directory.Exists(Path.Combine(Helper.UserDirectory, "Updates"))) Directory.Delete(Path.Combine(Helper.UserDirectory, "Updates"), true);
            }
        }

        [Fact]
        public void WrongOptionShowsTheParserTextAndStartsNothing()
        {
            // The test expects the parser's error and its option help in the Activity Log, and no
            // program started.
            Run _Run = new Run("-m", "--bogus");
            WaitFor(() => _Run.Log().Contains("Option 'bogus' is unknown."), "the parser's text in the Activity Log");
            Assert.Contains("-p, --port", _Run.Log());
            _Run.Menu("cmdQuit");
            _Run.Finished();
            // Stays null because neither fake ever ran.
            Assert.Null(Mark("started"));
        }

        [Fact]
        public void ActivityLogKeepsItsLinesWhenClosedAndReopenedFromTheMenu()
        {
            Run _Run = new Run("-m", "--bogus");
            WaitFor(() => _Run.Log().Contains("Option 'bogus' is unknown."), "the parser's text in the Activity Log");
            // Closes the log window directly, then reopens it through the menu command.
            _Run.On(_F => { ((frmLog)Field(_F, "_frmLog")).Close(); return true; });
            _Run.Menu("cmdLog");
            WaitFor(() => _Run.On(_F => SWF.Application.OpenForms.Cast<SWF.Form>().Any(_W => _W.Visible && _W.Text == "Activity Log")), "the Activity Log shown again");
            Assert.Contains("Option 'bogus' is unknown.", _Run.Log());
            _Run.Menu("cmdQuit");
            _Run.Finished();
        }

        [Fact]
        public void SecondInstanceIsRefused()
        {
            // the first instance is a launcher process of its own
            ReleaseLock();
            ClearMarks();
            // Runs the real launcher in a separate mono process, so its single-instance state is
            // held outside this process.
            Process _First = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Base, "Launcher", "Launcher.Win.exe") + "\" -b -u http://127.0.0.1:9/") { UseShellExecute = false });
            try
            {
                // Waits until the first instance has opened the UI, so it is running before the
                // second instance starts.
                WaitFor(() => Mark("opened") != null, "the first instance to open the UI");
                Run _Run = new Run();
                // After OK, the refused launcher is expected to close by itself.
                Assert.Contains("There is already one instance of TalvoLia running.", _Run.Answer("OK"));
                _Run.Finished();
            }
            finally
            {
                // In finally, so the external process never outlives the test.
                _First.Kill();
            }
        }

        [Fact]
        public void LaunchStartsServerAndHostThenOpensTheServedUi()
        {
            Run _Run = new Run("-m", "-b", "-u", "http://127.0.0.1:9/");
            WaitFor(() => Mark("opened") != null, "the UI to be opened");
            Match _Url = Regex.Match(Mark("opened").Trim(), @"^http://localhost:(\d+)/index\.html\?server=http://localhost:(\d+)&promode=1$");
            Assert.True(_Url.Success, Mark("opened"));
            Assert.Equal("Server " + _Url.Groups[2].Value + "\nHost localhost " + _Url.Groups[2].Value + "\n", Mark("started"));
            string _Log = _Run.Log();
            Assert.Contains("Server: Server Running.", _Log);
            Assert.Contains("Host: Connected as host 123.", _Log);
            // The test expects the Host's "Host Running." line to be kept out of the log.
            Assert.DoesNotContain("Host Running.", _Log);
            // Fetches the exact URL that was opened, query included, from the launcher's web
            // server.
            Assert.Equal("TalvoLia index.html", Get(_Url.Value).Item3);
            // Ends by closing the main window instead of using the Quit command.
            _Run.On(_F => { _F.Close(); return true; });
            _Run.Finished();
        }

        [Fact]
        public void QuitSendsStopToHostThenServerAndStopsTheWebServer()
        {
            Run _Run = new Run("-m", "-b", "-u", "http://127.0.0.1:9/");
            WaitFor(() => Mark("opened") != null, "the UI to be opened");
            _Run.Menu("cmdQuit");
            _Run.Finished();
            // Host must get stop before Server.
            Assert.Equal("Host stop\nServer stop\n", Mark("stopped"));
            // Polls until the request fails with no response at all. An HTTP error status would be
            // caught inside Get and would not count.
            WaitFor(() => { try { Get(Mark("opened").Trim()); return false; } catch (WebException) { return true; } }, "the web server to stop");
        }

        [Fact]
        public void SecondQuitWhileShuttingDownStopsOnce()
        {
            Run _Run = new Run("-m", "-b", "-u", "http://127.0.0.1:9/");
            WaitFor(() => Mark("opened") != null, "the UI to be opened");
            _Run.Menu("cmdQuit");
            // Two Quit commands queued back to back; each fake must still record stop exactly
            // once.
            _Run.Menu("cmdQuit");
            _Run.Finished();
            Assert.Equal("Host stop\nServer stop\n", Mark("stopped"));
        }

        // a fake that exits without its ready line; the one before it (Host: the Server) has started and is stopped on quit
        [Theory]
        [InlineData("Server/Server", null)]
        [InlineData("Host/Host", "Server stop\n")]
        public void ProgramExitingBeforeItRunsEndsTheLaunchWithItsError(string program, string stopped)
        {
            // Keeps the fake's text so finally can restore it for later tests.
            string _Name = Path.GetFileName(program), _Fake = File.ReadAllText(Path.Combine(Base, program));
            Script(program, "echo \"" + _Name + " failed\"\nexit 1");
            try
            {
                Run _Run = new Run("-m", "-b", "-u", "http://127.0.0.1:9/");
                WaitFor(() => _Run.Log().Contains(_Name + " exited before it was running."), "the launch to end with the error");
                Assert.Contains(_Name + ": " + _Name + " failed", _Run.Log());
                // The test expects pressing the launch button after the failed launch to open
                // nothing.
                _Run.Press("Launch UI in web browser");
                _Run.Menu("cmdQuit");
                _Run.Finished();
                // Null in the Server case, where nothing was running. In the Host case, "Server
                // stop\n", because the Server had started.
                Assert.Equal(stopped, Mark("stopped"));
                Assert.Null(Mark("opened"));
            }
            finally
            {
                File.WriteAllText(Path.Combine(Base, program), _Fake);
            }
        }

        [Fact]
        public void WebServerServesDistFilesWithTheirContentTypes()
        {
            // Serves the WebUI folder written by the static constructor.
            SimpleHTTPServer _Server = new SimpleHTTPServer(Path.Combine(Base, "WebUI"));
            string _Root = "http://localhost:" + _Server.Port + "/";
            foreach (string[] _File in new[] { new[] { "index.html", "text/html" }, new[] { "help/PST/help.html", "text/html" }, new[] { "app.js", "application/javascript" }, new[] { "style.css", "text/css" }, new[] { "logo.png", "image/png" } })
            {
                Tuple<int, string, string> _Answer = Get(_Root + _File[0]);
                Assert.Equal(200, _Answer.Item1);
                // StartsWith, because the content type may carry a charset.
                Assert.StartsWith(_File[1], _Answer.Item2);
                Assert.Equal("TalvoLia " + _File[0], _Answer.Item3);
            }
            Assert.Equal(404, Get(_Root + "missing.html").Item1);
            // 415 is the status this server is expected to give an unknown extension.
            Assert.Equal(415, Get(_Root + "data.xyz").Item1);
            Assert.Contains("help/", Get(_Root).Item3);
            _Server.Stop();
        }

        [Fact]
        public void NewerUpdateAtStartIsDownloadedVerifiedUnzippedAndStarted()
        {
            using (UpdateServer _Updates = new UpdateServer())
            {
                _Updates.Publish("99.1.0");
                Run _Run = new Run("-m", "-b", "-u", _Updates.Url);
                // The first Yes accepts the download; the second, after verification, accepts the
                // install.
                Assert.Contains("Latest version: 99.1.0.", _Run.Answer("Yes"));
                Assert.Contains("New version downloaded and verified.", _Run.Answer("Yes"));
                WaitFor(() => Mark("updated") != null, "TalvoLia.run to start");
                Assert.Equal(Path.Combine(Helper.UserDirectory, "Updates", "99.1.0", "TalvoLia.run"), Mark("updated").Trim());
                // No Quit here: the launcher is expected to close by itself after starting the
                // update, stopping Host and then Server.
                _Run.Finished();
                Assert.Equal("Host stop\nServer stop\n", Mark("stopped"));
            }
        }

        [Fact]
        public void UpdateIndexSentWithoutItsLengthIsReadWhole()
        {
            // Serves the index without Content-Length.
            using (UpdateServer _Updates = new UpdateServer() { Chunked = true })
            {
                _Updates.Publish("99.3.0");
                Run _Run = new Run("-m", "-b", "-u", _Updates.Url);
                Assert.Contains("Latest version: 99.3.0.", _Run.Answer("No"));
                _Run.Menu("cmdQuit");
                _Run.Finished();
            }
        }

        [Fact]
        public void CheckForUpdatesWhileTheSilentCheckWaitsLeavesItToFinish()
        {
            // Never accepts, so the launcher's index request connects but gets no answer, and the
            // silent check keeps waiting.
            System.Net.Sockets.TcpListener _Silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            _Silent.Start(); // takes the index request and never answers
            Run _Run = new Run("-m", "-b", "-u", "http://127.0.0.1:" + ((IPEndPoint)_Silent.LocalEndpoint).Port + "/");
            WaitFor(() => Mark("opened") != null, "the UI to be opened");
            // Runs the check command synchronously on the UI thread while the silent check is
            // still waiting. Quit must still finish within Timeout.
            _Run.On(_F => { ((Eto.Forms.Command)Field(_F, "cmdCheckForUpdates")).Execute(); return true; });
            _Run.Menu("cmdQuit");
            _Run.Finished();
            _Silent.Stop();
        }

        [Fact]
        public void UpdateCheckRefusesTheCurrentVersionAndACorruptDownload()
        {
            using (UpdateServer _Updates = new UpdateServer())
            {
                _Updates.Publish(Helper.CurrentVersion.ToString());
                Run _Run = new Run("-m", "-b", "-u", _Updates.Url);
                // Waits until the silent check has requested the index and its worker is idle, so
                // the manual check cannot overlap it.
                WaitFor(() => _Updates.Requests.Any(_R => _R.StartsWith("/talvolia/TalvoLia_Index_LIN.txt?NoCache=")) && !_Run.On(_F => ((System.ComponentModel.BackgroundWorker)Field(_F, "bgwCheckForUpdate")).IsBusy), "the silent check");
                _Run.Menu("cmdCheckForUpdates");
                Assert.Contains("There are no updates available.", _Run.Answer("OK"));
                // Overwrites the index with a newer version whose hash does not match the zip.
                _Updates.Publish("99.2.0", corrupt: true);
                _Run.Menu("cmdCheckForUpdates");
                Assert.Contains("Latest version: 99.2.0.", _Run.Answer("Yes"));
                Assert.Contains("The downloaded file may have been corrupted", _Run.Answer("OK"));
                _Run.Menu("cmdQuit");
                _Run.Finished();
                Assert.Null(Mark("updated"));
            }
        }

        [Fact]
        public void StalledDownloadIsReportedUnableToDownload()
        {
            using (UpdateServer _Updates = new UpdateServer() { StallPackage = true })
            {
                // The 15 second gap in the stalled package stays within Timeout, so Answer still
                // sees the error dialog.
                _Updates.Publish("99.4.0");
                Run _Run = new Run("-m", "-b", "-u", _Updates.Url);
                Assert.Contains("Latest version: 99.4.0.", _Run.Answer("Yes"));
                Assert.Contains("Unable to download update.", _Run.Answer("OK"));
                _Run.Menu("cmdQuit");
                _Run.Finished();
                Assert.Null(Mark("updated"));
            }
        }
    }
}
