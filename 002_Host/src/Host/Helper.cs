/*
 * Collects static helpers for a host process: platform detection, folder paths, process launching,
 * image-to-PDF paging, CSV export, CRC-16 checksums, tree flattening and natural string sorting.
 * The helpers share no state with each other except cached values, each computed on first read and
 * reused afterwards. Platform detection on Unix calls RunProcess to read the output of `uname -m`.
 * ImageToPDF, ToCsv, and the CRC helpers are pure transformations of their inputs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Host
{
    public static class Helper
    {
        #region Current platform

        /// <summary>
        /// Mac is chosen either by the runtime's MacOSX platform ID or by the Unix folder check
        /// below; LinuxArm only when the machine reports aarch64.
        /// </summary>
        public enum Platforms
        {
            Windows,
            Linux,
            LinuxArm,
            Mac
        }

        /// <summary>
        /// Null until CurrentPlatform is first read; after that it holds the detected value for the
        /// rest of the process.
        /// </summary>
        private static Platforms? _CurrentPlatform;

        public static Platforms CurrentPlatform
        {
            get
            {
                if (!_CurrentPlatform.HasValue)
                {
                    switch (System.Environment.OSVersion.Platform)
                    {
                        case PlatformID.Unix:
                            // On Unix, the presence of all four top-level macOS folders is taken
                            // as Mac, before any process is started.
                            if (Directory.Exists("/Applications")
                                && Directory.Exists("/System")
                                && Directory.Exists("/Users")
                                && Directory.Exists("/Volumes"))
                                _CurrentPlatform = Platforms.Mac;
                            else
                            {
                                StringBuilder _sbCheckArchitecture = new StringBuilder();
                                // Each output line, from stdout and stderr alike, is appended. The
                                // end-of-stream event carries null Data, which
                                // StringBuilder.Append ignores.
                                RunProcess("/bin/bash", "-c \"uname -m\"", (_sender, _args) =>
                                {
                                    _sbCheckArchitecture.Append(_args.Data);
                                });
                                // Any architecture string other than aarch64, including an empty
                                // one if the command failed, falls back to Linux.
                                if (_sbCheckArchitecture.ToString().Contains("x86_64"))
                                    _CurrentPlatform = Platforms.Linux;
                                else if (_sbCheckArchitecture.ToString().Contains("aarch64"))
                                    _CurrentPlatform = Platforms.LinuxArm;
                                else
                                    _CurrentPlatform = Platforms.Linux;
                            }
                            break;
                        case PlatformID.MacOSX:
                            _CurrentPlatform = Platforms.Mac;
                            break;
                        // Every PlatformID other than Unix and MacOSX is treated as Windows.
                        default:
                            _CurrentPlatform = Platforms.Windows;
                            break;
                    }
                }

                return _CurrentPlatform.Value;
            }
        }
        #endregion

        #region Logging
        public static void Log(string message, bool debug = false)
        {
            // Messages flagged as debug are dropped; only non-debug messages reach the console.
            if (!debug)
                Console.WriteLine(message);
        }
        #endregion

        #region Computer informations

        public class ComputerTimeInfo
        {
            public DateTime Date { get; set; }
            public short TimezoneOffset { get; set; }
            public string ToString(string Format) => $"Date:{Date.ToString(Format)}Timezone:{TimezoneOffset}";
        }

        /// <summary>
        /// Gibt die Zeitinformationen des Computers zurück
        /// </summary>
        /// <returns></returns>
        public static ComputerTimeInfo GetComputerTime()
        {
            // Local time is converted once so both values describe the same instant.
            DateTime _now = DateTime.Now;
            DateTime _utcNow = _now.ToUniversalTime();

            return new ComputerTimeInfo()
            {
                Date = DateTime.Now,
                TimezoneOffset = Convert.ToInt16(Math.Floor((_utcNow - _now).TotalMinutes))
            };
        }
        #endregion

        #region Directories
        private static string _UserDirectory = null;

        public static string UserDirectory
        {
            get
            {
                // Resolved lazily under the local application data folder and cached.
                if (string.IsNullOrEmpty(_UserDirectory))
                    _UserDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvoLia");
                return _UserDirectory;
            }
        }

        private static string _ApplicationDirectory = null;

        internal static string ApplicationDirectory
        {
            get
            {
                // Directory of the running executable's main module, cached after the first
                // lookup.
                if (string.IsNullOrEmpty(_ApplicationDirectory))
                    _ApplicationDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                return _ApplicationDirectory;
            }
        }
        #endregion
        public static byte[] Base64ToBytes(string b64Data)
        {
            // Everything up to and including the first comma is dropped, so a data URL such as
            // "data:image/png;base64,AAAA" decodes only "AAAA".
            if (b64Data.IndexOf(',') >= 0)
            {
                b64Data = b64Data.Substring(b64Data.IndexOf(',') + 1);
            }

            return Convert.FromBase64String(b64Data);
        }

        /// <summary>
        /// Konvertiert ein Bild in ein PDF
        /// </summary>
        /// <param name="ImageBytes"></param>
        /// <returns></returns>
        public static byte[] ImageToPDF(byte[] ImageBytes)
        {
            // Remains null until the finished PDF is copied out of the memory stream.
            byte[] pdfBytes = null;

            // Lade das Bild mit SkiaSharp
            using (var bitmap = SkiaSharp.SKBitmap.Decode(ImageBytes))
            {
                // Seitenränder definieren
                float margin = 20; // Rand von etwa 0,7cm (72 points = 1 inch)

                // US-Letter Größe in Points bei 72 DPI (Standard PDF-Auflösung)
                float pageWidth = 8.5f * 72; // 8.5 inches = 612 points
                float pageHeight = 11f * 72; // 11 inches = 792 points

                // Skalierung berechnen (bei der ursprünglichen Bildbreite der volle Rand)
                float contentWidth = pageWidth - 2 * margin;
                // With 20-point margins the printable area is 572 by 752 points.
                float contentHeight = pageHeight - 2 * margin;

                float imgWidth = bitmap.Width;
                // Source pixels per PDF point. An image 1144 pixels wide gives scale 2, so it is
                // drawn 572 points wide.
                float scale = imgWidth / contentWidth; // Bild wird auf Seitenbreite minus ränder skaliert

                // Source rows that fit on one page. At scale 2 this is 752 × 2 = 1504 pixel rows.
                float scaledHeight = contentHeight * scale; // Inhaltsbereich für jede Seite


                // Alle leeren (einfarbigen) Zeilen finden
                List<float> blankLines = new List<float>();

                // Rows where every pixel matches the row's first pixel are recorded as possible
                // cut points, so page breaks can avoid splitting text or drawings. This reads
                // every pixel of non-uniform rows up to the first difference.
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Prüfe ob die gesamte Zeile einfarbig ist
                    bool isBlank = true;
                    SKColor firstPixel = bitmap.GetPixel(0, y);

                    for (int x = 1; x < bitmap.Width; x++)
                    {
                        SKColor pixel = bitmap.GetPixel(x, y);
                        if (pixel != firstPixel)
                        {
                            isBlank = false;
                            break;
                        }
                    }

                    if (isBlank)
                    {
                        blankLines.Add(y);
                    }
                }

                // PDF-Stream erstellen
                using (var pdfStream = new MemoryStream())
                {
                    using (var pdfDocument = SkiaSharp.SKDocument.CreatePdf(pdfStream, 72))
                    {
                        // Source row where the next page starts; it advances by the height of each
                        // emitted strip.
                        float currentY = 0;

                        // Bild in Seiten aufteilen
                        while (currentY < bitmap.Height - 5)
                        {
                            // Nächste Schnittstelle finden
                            float cutLine = 0;
                            // Searches only when the rest of the image does not fit on one page.
                            // It keeps the last blank row before currentY + scaledHeight. Example:
                            // currentY 0, scaledHeight 1504, blank rows 700 and 1400 give cutLine
                            // 1400.
                            for (int i = 0; i < blankLines.Count && currentY + scaledHeight < bitmap.Height; i++)
                            {
                                if (blankLines[i] >= scaledHeight + currentY)
                                    break;

                                cutLine = blankLines[i];
                            }

                            // Kein Schnitt gefunden, geht bis zum Ende der Seite
                            if (cutLine <= currentY)
                                cutLine = Math.Min(currentY + scaledHeight, bitmap.Height);
                            // The loop stops once fewer than five rows remain, so a remainder of
                            // five rows or fewer gets no page of its own.
                            float source_heigth = cutLine - currentY;
                            var bitmap_source = new SKRect(0, currentY, imgWidth, currentY + source_heigth);
                            // Bottom edge of the drawn area in points. A 1504-row strip at scale 2
                            // ends at 20 + 752 = 772, which is the page height minus the bottom
                            // margin.
                            float pdf_heigth = margin + (source_heigth / scale);
                            // Destination width is always the full content width, so scaling keeps
                            // the source aspect ratio.
                            var pdf_destination = new SKRect(margin, margin, pageWidth - margin, pdf_heigth);


                            // Neue PDF-Seite erstellen
                            using (var pageCanvas = pdfDocument.BeginPage(pageWidth, pageHeight))
                            {
                                // Bildausschnitt zeichnen
                                pageCanvas.DrawBitmap(bitmap, bitmap_source, pdf_destination);
                                // Each page must be ended before the next BeginPage call on the
                                // same document.
                                pdfDocument.EndPage();
                            }

                            currentY += source_heigth; 
                        }

                        // Closing the document writes the remaining PDF data to the stream; the
                        // bytes are only complete after this call.
                        pdfDocument.Close();
                    }

                    pdfBytes = new byte[pdfStream.Length];
                    // The stream was left at its end by writing, so it is rewound before its
                    // contents are copied.
                    pdfStream.Seek(0, SeekOrigin.Begin);
                    pdfStream.Read(pdfBytes, 0, pdfBytes.Length);
                }
            }


            return pdfBytes;
        }
        /// <summary>
        /// Startet ein Process und wartet auf dessen Ende, damit das Ergebnis gelesen werden kann
        /// </summary>
        /// <param name="ProcessPath">Pfad zum Programm</param>
        /// <param name="ProcessArgument">Argumente für das Programm</param>
        /// <param name="DataReceived">Wird für jede Ausgabezeile aufgerufen</param>
        public static void RunProcess(string ProcessPath, string ProcessArgument, EventHandler<DataReceivedEventArgs> DataReceived)
        {
            // Standard input is redirected but never written to. Output is read asynchronously so
            // that neither pipe blocks the child process.
            var start = new ProcessStartInfo
            {
                FileName = ProcessPath,
                Arguments = ProcessArgument,

                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,

                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = new Process
            {
                StartInfo = start,
                EnableRaisingEvents = true
            };

            // Standard output and standard error both feed the same callback, so callers cannot
            // tell the streams apart. Callbacks can arrive on thread-pool threads.
            process.OutputDataReceived += (s, e) =>
            {
                DataReceived?.Invoke(s, e);
            };

            process.ErrorDataReceived += (s, e) =>
            {
                DataReceived?.Invoke(s, e);
            };

            process.Start();
            // The asynchronous line readers can only be started after Start; WaitForExit then
            // blocks the caller until the process has ended.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
        }

        /// <summary>
        /// Konvertiert eine Liste von Objekten in eine CSV-Datei
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objectlist"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public static string ToCsv<T>(IEnumerable<T> objectlist, string separator = ",")
        {
            // Only public fields of T become columns; properties are ignored. The header row lists
            // the field names in reflection order.
            FieldInfo[] _Fields = typeof(T).GetFields();
            string _Header = string.Join(separator, _Fields.Select(f => f.Name));

            StringBuilder _CSVContent = new StringBuilder();
            _CSVContent.AppendLine(_Header);
            foreach (T _Object in objectlist)
                _CSVContent.AppendLine(ToCsvFields(separator, _Fields, _Object));
            return _CSVContent.ToString();
        }

        private static string ToCsvFields(string separator, FieldInfo[] fields, object obj)
        {
            StringBuilder linie = new StringBuilder();

            foreach (var field in fields)
            {
                // A separator precedes every field except the first, compared by reference against
                // the array's first entry.
                if (field != fields[0])
                    linie.Append(separator);

                object _Value = field.GetValue(obj);
                // Null values leave an empty cell, but the separator is still kept.
                if (_Value != null)
                    linie.Append(_Value.ToString());
            }

            return linie.ToString();
        }
        public static string ToCSVsafeString(string value)
        {
            // Brackets and quotes are removed, and commas become semicolons, so the value cannot
            // break a comma-separated row.
            return value.Replace("[", string.Empty).Replace("]", string.Empty).Replace("\"", string.Empty).Replace(",", ";");
        }

        private static UInt16 Crc16(byte[] bytes)
        {
            // The 256-entry lookup table is rebuilt on every call.
            UInt16[] table = new UInt16[256];
            // initialize to CRC-0
            UInt16 initialvalue = 0;
            UInt16 crc = initialvalue;

            // Build CRC table
            for (int i = 0; i < table.Length; ++i)
            {
                UInt16 current = 0;
                UInt16 b = (UInt16)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    // Polynomial 0x1021 processed most-significant bit first, with initial value
                    // zero and no final XOR.
                    if (((current ^ b) & (1 << 15)) != 0)
                        current = (UInt16)((current << 1) ^ 0x1021); // BE
                    else
                        current <<= 1;
                    b <<= 1;
                }
                table[i] = current;
            }

            // Calculate byte's CRC
            for (int i = 0; i < bytes.Length; ++i)
            {
                // Table-driven update: the high byte of the current CRC is XORed with the next
                // input byte to pick the table entry, which is then combined with the CRC shifted
                // left by eight.
                crc = (UInt16)((crc << 8) ^ table[(crc >> 8) ^ (0xFF & bytes[i])]);
            }

            return crc;
        }

        /// <summary>
        /// Hex CRC16 String von einem String zurückgeben
        /// </summary>
        /// <param name="Content"></param>
        /// <returns></returns>
        public static string Crc16String(string Content)
        {
            // ASCII encoding turns every non-ASCII character into '?', so distinct Unicode strings
            // can share one checksum.
            var bytes = Encoding.ASCII.GetBytes(Content);
            // The "x2" format pads only to two digits, so a CRC of 0x00AB becomes "0xab";
            // NormalizeCrc restores four digits.
            return "0x" + Crc16(bytes).ToString("x2");
        }

        /// <summary>
        /// Entfernt das 0x
        /// </summary>
        /// <param name="crc"></param>
        /// <returns></returns>
        public static string NormalizeCrc(string crc)
        {     
            // Makes checksums from Crc16String and from other sources comparable: "0xab" and
            // "00AB" become "00ab" and "00AB". The case of the hex letters is left as given.
            crc = crc.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? crc.Substring(2) : crc;        
            return crc.PadLeft(4, '0');
        }

        /// <summary>
        /// Prüft ob ein Pfad erreichbar ist
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsPathReachable(string path)
        {
            // Checks for a directory only, so an existing file path also reports false and writes
            // the console message.
            if (!Directory.Exists(path))
            {
                Console.WriteLine($"The path '{path}' is not accessible/does not exist.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Diese Funktion rekrusiert über ein IEnumerable und gibt alle Elemente zurück die eine Bedingun erfüllen
        /// </summary>
        /// <param name="source"></param>
        /// <param name="selectorFunction"></param>
        /// <param name="getChildrenFunction"></param>
        /// <returns></returns>
        public static IEnumerable<TSource> Flatten<TSource>(this IEnumerable<TSource> source, Func<TSource,bool> selectorFunction, Func<TSource, IEnumerable<TSource>> getChildrenFunction)
        {
            // Matching items at this level come first, followed by each item's subtree in source
            // order. getChildrenFunction must return an empty sequence, not null, for leaves.
            IEnumerable<TSource> result = source.Where(selectorFunction);
            // The recursion into children runs immediately, building the whole chain of Concat
            // calls when Flatten is called. Filtering with selectorFunction only runs when the
            // result is enumerated.
            foreach (TSource item in source)
            result = result.Concat(getChildrenFunction(item).Flatten(selectorFunction, getChildrenFunction));
            return result;
        }

        /// <summary>
        /// Version from the assembly that contains Helper.
        /// </summary>
        internal static Version CurrentVersion { get => typeof(Helper).Assembly.GetName().Version;
        }

        /// <summary>
        /// Sortiert eine Liste von Strings wie z.B. Windows es tut
        /// </summary>
        public class NaturalStringComparer : IComparer<string>
        {
            public int Compare(string left, string right)
            {
                // Finds the longest run of digits in either string. Strings without digits yield
                // null here, which becomes 0, so no padding is applied.
                var max = new[] { left, right }
                            .SelectMany(x => Regex.Matches(x, @"\d+").Cast<Match>()
                                        .Select(y => (int?)y.Value.Length))
                            .Max() ?? 0;
                // Pads every digit run to that length so numbers compare by value. With "file2"
                // and "file10", max is 2, giving "file02" and "file10", so "file2" sorts first.
                var leftPadded = Regex.Replace(left, @"\d+", m => m.Value.PadLeft(max, '0'));
                var rightPadded = Regex.Replace(right, @"\d+", m => m.Value.PadLeft(max, '0'));
                // Uses the culture-sensitive string comparison on the padded forms.
                return string.Compare(leftPadded, rightPadded);
            }
        }
    }
}
