/*
 * Keeps settings as strings in a static dictionary backed by a Settings.txt file of key:value
 * lines in the user directory. Properties read through GetValue, which inserts the default on
 * first read, and write through SetValue, which saves only when the value changes. Load reads
 * every public static property so the defaults exist, creates the file if it is missing, then
 * overlays the values stored in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;

namespace Host {
	public static class Settings {
		private static string FilePath => Path.Combine(Helper.UserDirectory, "Settings.txt");

		private static long _FileAccessBusy = 0;
		private static Dictionary<string, string> Storage = new Dictionary<string, string>();

		/// <summary>
		/// Spins in 100 ms steps until it owns the file flag, rewrites every pair from Storage, and
		/// releases the flag even on error.
		/// </summary>
		private static void Persist() {
			while (Interlocked.CompareExchange(ref _FileAccessBusy, 1, 0) == 1) {
				Thread.Sleep(100);
			}
			try {
				if (!Directory.Exists(Path.GetDirectoryName(FilePath))) {
					Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				}
				using (StreamWriter _Stream = new StreamWriter(FilePath, false)) {
					foreach (KeyValuePair<string, string> _Pair in Storage) {
						_Stream.WriteLine("{0}:{1}", _Pair.Key, _Pair.Value);
					}
					_Stream.Flush();
					_Stream.Close();
				}
			} finally {
				Interlocked.Exchange(ref _FileAccessBusy, 0);
			}
		}

		public static void Load() {
			// Each getter call adds its default to Storage, and values read from the file below
			// then replace those defaults.
			foreach (var _Property in typeof(Settings).GetProperties(BindingFlags.Static | BindingFlags.Public)) {
				_Property.GetValue(null);
			}
			if (!File.Exists(FilePath)) {
				Persist();
			}

			while (Interlocked.CompareExchange(ref _FileAccessBusy, 1, 0) == 1) {
				Thread.Sleep(100);
			}

			try {
				using (StreamReader _Stream = new StreamReader(FilePath)) {
					while (!_Stream.EndOfStream) {
						string _Line = _Stream.ReadLine();
						// Only the first colon splits, so Path:C:\x gives key Path and value C:\x.
						// Lines with an empty key or empty value are skipped, which leaves the
						// default in place.
						if (
							!string.IsNullOrEmpty(_Line) &&
							_Line.IndexOf(":") > 0 &&
							_Line.Length > _Line.IndexOf(":") + 1) {
							var key = _Line.Substring(0, _Line.IndexOf(":"));
							var value = _Line.Substring(_Line.IndexOf(":") + 1);
							Storage[key] = value;
						}
					}
					_Stream.Close();
				}
			} finally {
				Interlocked.Exchange(ref _FileAccessBusy, 0);
			}
		}

		/// <summary>
		/// A first read stores the default in memory only; it reaches the file at the next Persist.
		/// </summary>
		private static string GetValue(string Name, string Default) {
			if (!Storage.ContainsKey(Name)) {
				Storage.Add(Name, Default);
			}
			return Storage[Name];
		}
		private static void SetValue(string Name, string Value) {
			string _Temp = null;
			if (Storage.ContainsKey(Name)) {
				_Temp = Storage[Name];
			}
			// A missing key compares as null, so setting a new key to any non-null value saves the
			// file.
			if (string.Compare(Value, _Temp) != 0) {
				Storage[Name] = Value;
				Persist();
			}
		}
		public static string ReadSettings() {
			// Uses the same colon between keys, values and pairs, so entries a=1 and b=2 give
			// a:1:b:2.
			return string.Join(':', Storage.Select(_S => string.Join(':', _S.Key, _S.Value)));
		}

		public static void WriteSetting(string Key, string Value) {
			SetValue(Key, Value);
		}

		public static string LastUsedCOMport {
			get { return GetValue(nameof(LastUsedCOMport), Helper.CurrentPlatform == Helper.Platforms.Windows ? "COM1" : "/dev/ttyS1"); }
			set { SetValue(nameof(LastUsedCOMport), value); }
		}

		public static string FirmwareUpdateURL {
			get { return GetValue(nameof(FirmwareUpdateURL), "http://firmware-updates.example:8082/external/update/firmware/"); }
			set { SetValue(nameof(FirmwareUpdateURL), value); }
		}

		public static string QCRootPath {
			get { return GetValue(nameof(QCRootPath), @"\\fileserver.example\QC"); }
			set { SetValue(nameof(QCRootPath), value); }
		}

		public static bool DontShowAgain_EventsInThePast {
			// Compared ignoring case, so TRUE in the file reads as true and any other text reads
			// as false.
			get { return string.Compare(GetValue(nameof(DontShowAgain_EventsInThePast), "false"), "true", true) == 0; }
			set { SetValue(nameof(DontShowAgain_EventsInThePast), value ? "true" : "false"); }
		}

		public static bool DontShowAgain_EventsReorder {
			get { return string.Compare(GetValue(nameof(DontShowAgain_EventsReorder), "false"), "true", true) == 0; }
			set { SetValue(nameof(DontShowAgain_EventsReorder), value ? "true" : "false"); }
		}
	}
}
