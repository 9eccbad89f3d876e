/*
 * Holds the launcher's platform-dependent helpers: a cached platform check, folder paths built
 * from the assembly's location, a single-instance file lock, shell launch parameters, a size
 * formatter and an MD5 file check. CurrentPlatform feeds BaseDirectory, which all the subfolders
 * hang off, and the ShellFileName and ShellArguments pair.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Launcher {
	internal class Helper {
		internal enum Platforms {
			Windows,
			Linux,
			LinuxArm,
			Mac
		}

		internal static Helper.Platforms CurrentPlatform {
			get {
				// The result is cached, so the uname probe below runs at most once per process.
				if (!_CurrentPlatform.HasValue) {
					switch (Environment.OSVersion.Platform) {
						case PlatformID.MacOSX:
							_CurrentPlatform = Platforms.Mac;
							break;
						case PlatformID.Unix:
							// A Unix report is treated as Mac when all four of these top-level
							// folders exist.
							if (Directory.Exists("/Applications") && Directory.Exists("/System") && Directory.Exists("/Users") && Directory.Exists("/Volumes")) {
								_CurrentPlatform = Platforms.Mac;
							}
							else {
								StringBuilder _sbCheckArchitecture = new StringBuilder();
								// Asks the shell for the machine name via uname -m; the output
								// lines are collected by the handler and read only after the
								// process exits.
								Process _CheckArchitecture = new Process() { StartInfo = new ProcessStartInfo { FileName = "/bin/bash", Arguments = "-c \"uname -m\"", RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }, EnableRaisingEvents = true };
								_CheckArchitecture.OutputDataReceived += new DataReceivedEventHandler((_sender, _args) => {
									_sbCheckArchitecture.Append(_args.Data);
								});
								_CheckArchitecture.Start();
								_CheckArchitecture.BeginOutputReadLine();
								_CheckArchitecture.WaitForExit();
								_CheckArchitecture.Dispose();

								if (_sbCheckArchitecture.ToString().Contains("x86_64")) {
									_CurrentPlatform = Platforms.Linux;
								}
								else if (_sbCheckArchitecture.ToString().Contains("aarch64")) {
									_CurrentPlatform = Platforms.LinuxArm;
								}
								else {
									// Any other machine name, or empty output, falls back to x64
									// Linux.
									_CurrentPlatform = Platforms.Linux;
								}
							}
							break;
						default:
							_CurrentPlatform = Platforms.Windows;
							break;
					}
				}
				return _CurrentPlatform.Value;
			}
		}

		internal static string LocalIPAddress { get => "localhost"; }
		internal static string ApplicationDirectory { get => Path.GetDirectoryName(typeof(Helper).Assembly.Location); }
		/// <summary>
		/// On Mac the Host, Server and WebUI folders sit beside the assembly; elsewhere they sit in
		/// the parent of the assembly folder.
		/// </summary>
		internal static string BaseDirectory { get => CurrentPlatform == Platforms.Mac ? ApplicationDirectory : Directory.GetParent(ApplicationDirectory).FullName; }
		internal static string HostDirectory { get => Path.Combine(BaseDirectory, "Host"); }
		internal static string ServerDirectory { get => Path.Combine(BaseDirectory, "Server"); }
		internal static string WebUIDirectory { get => Path.Combine(BaseDirectory, "WebUI"); }
		internal static string WebUIFile { get => Path.Combine(WebUIDirectory, "index.html"); }
		internal static string UserDirectory { get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), typeof(frmMain).Assembly.GetName().Name); }

		internal static Version CurrentVersion { get => typeof(Helper).Assembly.GetName().Version; }

		private static string _DotNetVersion = "net8.0";
		private static Platforms? _CurrentPlatform = null;
		/// <summary>
		/// Stays open for the process's lifetime so the byte lock on the file is kept, since
		/// disposing it would release the lock.
		/// </summary>
		private static FileStream _SingleInstanceLock = null;

		// named mutexes are not shared between processes under Mono: a lock on a file is
		internal static bool LockSingleInstance() {
			// A second call in the same process returns true without reopening the file.
			if (_SingleInstanceLock == null) {
				FileStream _Stream = new FileStream(Path.Combine(Path.GetTempPath(), "TalvoLiaSingleInstance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				try {
					// Locking the first byte throws IOException while another process holds it,
					// which is reported as false.
					_Stream.Lock(0, 1);
				}
				catch (IOException) {
					_Stream.Dispose();
					return false;
				}
				_SingleInstanceLock = _Stream;
			}
			return true;
		}

		// Mono cannot hand a URL to the desktop itself: on Linux xdg-open is started with it
		internal static string ShellFileName(string _Target) { return CurrentPlatform == Platforms.Linux || CurrentPlatform == Platforms.LinuxArm ? "xdg-open" : _Target; }
		/// <summary>
		/// Used with ShellFileName: on Linux the target becomes a quoted argument to xdg-open, and
		/// elsewhere the target itself is started with no arguments.
		/// </summary>
		internal static string ShellArguments(string _Target) { return CurrentPlatform == Platforms.Linux || CurrentPlatform == Platforms.LinuxArm ? "\"" + _Target + "\"" : string.Empty; }

		internal static string GetLengthString(long _Length) {
			string[] _Sizes = { "B ", "KB", "MB", "GB" };
			double _Size = _Length;
			long _Order = 0;
			// Divides by 1024 until the value is under 1024 or reaches GB; for example, 1536
			// becomes 1.5 and is formatted as 001.5KB, while sizes past GB stay in GB.
			while (_Size >= 1024 && _Order + 1 < _Sizes.Length) {
				_Order++;
				_Size /= 1024;
			}
			return String.Format("{0:000.0}{1}", _Size, _Sizes[_Order]);
		}

		internal static bool VerifyMD5(string _FilePath, string _Hash) {
			bool _Verified = true;
			try {
				string _Current = null;
				using (var _MD5 = System.Security.Cryptography.MD5.Create()) {
					using (var _Stream = File.OpenRead(_FilePath)) {
						// Produces the digest as lowercase hex without dashes, so the expected
						// hash must be in that form to match.
						_Current = BitConverter.ToString(_MD5.ComputeHash(_Stream)).Replace("-", "").ToLower();
					}
				}
				_Verified = String.Compare(_Current, _Hash) == 0;
			}
			catch (Exception) {
				// A missing or unreadable file gives false rather than an exception.
				_Verified = false;
			}
			return _Verified;
		}
	}
}
