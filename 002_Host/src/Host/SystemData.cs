/*
 * Keeps shipped-device records, new-stack records and a trimmed user-view list in shared static
 * lists. It loads them from Excel workbooks under the QC root path, saves them back, and writes
 * single records as JSON into per-device folders. Fetch_Data reads a temporary copy of the
 * database workbook, fills As_Shipped_Record_List and New_Stack_Record_List from two sheets, and
 * converts each shipped record's Date text into Datetime. Create_Record_From_Device_Definition
 * builds a record from the connected device and looks it up in the new-stack list, so a successful
 * Fetch_Data must come first. Populate_User_View_Record_List reshapes records for viewing, and
 * Save_ExcelDB writes all three lists back.
 */
using Ganss.Excel;
using NPOI.SS.Formula;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Host
{
    public static class SystemData
    {
        /// <summary>
        /// Every read and save here opens a fresh FileCache copy and an ExcelWorkbook inside nested
        /// using blocks. Neither object outlives a single call, and the copy is deleted even when
        /// the body throws.
        /// </summary>
        public static class ExcelDB //This implementation of the ExcelDB is how we will handle datastreams from excel. This will read the file every time we want to read it.
        {
            /// <summary>
            /// Loads the whole workbook from a read-only stream that the using block closes as soon
            /// as the constructor finishes. Only the in-memory XSSFWorkbook remains until Dispose
            /// closes it.
            /// </summary>
            public class ExcelWorkbook : IDisposable   //File handling and safety class to handle just this.
            {
                private XSSFWorkbook _workbook;
                private bool _disposed = false;

                public ExcelWorkbook(string filePath)
                {
                    using (var tempFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        _workbook = new XSSFWorkbook(tempFileStream);
                    }
                }

                public XSSFWorkbook Workbook
                {
                    get
                    {
                        // Once Dispose has closed the workbook, access throws rather than handing
                        // back a closed object.
                        if (_disposed)
                        {
                            throw new ObjectDisposedException(nameof(ExcelWorkbook));
                        }
                        return _workbook;
                    }
                }

                public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }

                /// <summary>
                /// The _disposed flag makes a second Dispose call a no-op. The workbook is closed
                /// only on the disposing path, so a call with false just marks the object disposed.
                /// </summary>
                protected virtual void Dispose(bool disposing)
                {
                    if (!_disposed)
                    {
                        if (disposing)
                        {
                            _workbook.Close();
                        }
                        _disposed = true;
                    }
                }
            }

            /// <summary>
            /// Both paths are rebuilt from QC_Root_Path on every access, so a change to
            /// Settings.QCRootPath applies to the next read or save without a restart.
            /// </summary>
            private static string File_Path => Path.Combine(QC_Root_Path, "ExcelDB", "Test_DB.xlsx");
            private static string User_View_File_Path => Path.Combine(QC_Root_Path, "ExcelDB", "User_View.xlsx");
            /// <summary>
            /// Sheet names used for both reading and writing; the user-view save also writes under
            /// As_Shipped_List_Sheetname.
            /// </summary>
            private static string As_Shipped_List_Sheetname { get; set; } = "As_Shipped_List";
            private static string NSP_Sheetname { get; set; } = "NSP_List";

            /// <summary>
            /// Returns true only when both sheets were read. Any exception is written to the
            /// console and turned into false, so callers must check the result before using the
            /// lists.
            /// </summary>
            public static bool Fetch_Data()
            {
                try
                {
                    using (FileCache cache = new FileCache(File_Path))
                    {
                        using (var excelWorkbook = new ExcelWorkbook(cache.CachedFilePath))
                        {
                            // The mapper reads from the in-memory workbook built from the cached
                            // copy, not from the database file itself.
                            var mapper = new ExcelMapper(excelWorkbook.Workbook);
                            SystemData.As_Shipped_Record_List = mapper.Fetch<SystemData.As_Shipped_Record>(As_Shipped_List_Sheetname).ToList();
                            // The sheet carries dates only as text in Date, so ParseDates fills
                            // Datetime here. Rows whose text does not parse keep the default
                            // DateTime value.
                            SystemData.As_Shipped_Record_List = SystemData.ParseDates(SystemData.As_Shipped_Record_List);
                            // If this second fetch throws, As_Shipped_Record_List has already been
                            // replaced while New_Stack_Record_List keeps its previous value, and
                            // false is returned.
                            SystemData.New_Stack_Record_List = mapper.Fetch<SystemData.New_Stack_Record>(NSP_Sheetname).ToList();



                            return true;
                        }
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + "\r\nError Fetching Data From ExcelDB");

                    return false;
                }


            }

            /// <summary>
            /// Builds the mapper on a fresh copy of the database workbook, then writes
            /// As_Shipped_Record_List to the real File_Path under the As_Shipped sheet name. A
            /// read-only target raises IOException, which Save_ExcelDB catches.
            /// </summary>
            private static void Save_As_Shipped_Data()
            {
                using (FileCache cache = new FileCache(File_Path))
                {
                    using (var excelWorkbook = new ExcelWorkbook(cache.CachedFilePath))
                    {
                        var mapper = new ExcelMapper(excelWorkbook.Workbook);
                        // IsOkayToOpen looks only at the read-only attribute of an existing file
                        // and creates the file if it is missing.
                        if (SystemData.IsOkayToOpen(File_Path))
                        {
                            mapper.Save(File_Path, SystemData.As_Shipped_Record_List, As_Shipped_List_Sheetname, overwrite: true);
                        }
                        else
                        {
                            throw new IOException(File_Path + "\r\nIs already open in another process");
                        }
                    }
                }
            }
            /// <summary>
            /// Writes User_View_Record_List, which must already have been filled by
            /// Populate_User_View_Record_List. The output goes to User_View.xlsx, or to a
            /// timestamped sibling file when that write throws.
            /// </summary>
            private static void Save_User_View_Data()
            {
                using (FileCache cache = new FileCache(User_View_File_Path))
                {
                    using (var excelWorkbook = new ExcelWorkbook(cache.CachedFilePath))
                    {
                        var mapper = new ExcelMapper(excelWorkbook.Workbook);

                        string tempPath = "";

                        // Cleanup runs before the save, so only fallback files from earlier saves
                        // are removed, never the one this call may create.
                        Check_For_And_Delete_Old_User_Views();
                        try
                        {

                            tempPath = User_View_File_Path;
                            mapper.Save(tempPath, SystemData.User_View_Record_List, As_Shipped_List_Sheetname, overwrite: true);

                        }
                        catch
                        {

                            // Gives names such as User_View_ plus a yyyy-MM-dd_HH-mm-ss stamp,
                            // unique to the second. Each contains "User_View_", so the next save's
                            // cleanup deletes it.
                            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                            string newFileName = Path.GetFileNameWithoutExtension(User_View_File_Path) + "_" + timestamp + Path.GetExtension(User_View_File_Path);
                            tempPath = Path.Combine(Path.GetDirectoryName(User_View_File_Path), newFileName);

                            mapper.Save(tempPath, SystemData.User_View_Record_List, As_Shipped_List_Sheetname, overwrite: true);

                        }
                        
                    }
                }
            }

            /// <summary>
            /// Scans only the top level of the ExcelDB folder and deletes every file whose full
            /// path contains "User_View_".
            /// </summary>
            private static void Check_For_And_Delete_Old_User_Views()
            {
                string directory = Path.GetDirectoryName(User_View_File_Path);
                string[] files = Directory.GetFiles(directory);

                foreach (string file in files)
                {


                    // User_View.xlsx itself does not match, because a dot rather than an
                    // underscore follows "View", so only the timestamped fallbacks and any
                    // similarly named files go.
                    if (file.Contains("User_View_"))
                    {
                        try
                        {
                            File.Delete(file);

                        }
                        catch { }
                    }
                }
            }

            /// <summary>
            /// Same sequence as Save_As_Shipped_Data, but writes New_Stack_Record_List to the NSP
            /// sheet of the same database file.
            /// </summary>
            private static void Save_As_NSP_Data()
            {
                using (FileCache cache = new FileCache(File_Path))
                {
                    using (var excelWorkbook = new ExcelWorkbook(cache.CachedFilePath))
                    {
                        var mapper = new ExcelMapper(excelWorkbook.Workbook);
                        if (SystemData.IsOkayToOpen(File_Path))
                        {
                            mapper.Save(File_Path, SystemData.New_Stack_Record_List, NSP_Sheetname, overwrite: true);
                        }
                        else
                        {
                            throw new IOException(File_Path + "\r\nIs already open in another process");
                        }
                    }
                }
            }

            /// <summary>
            /// The saves run in a fixed order and the first exception stops the rest. For example,
            /// a read-only database file means neither the NSP sheet nor the user view is written,
            /// and false is returned.
            /// </summary>
            public static bool Save_ExcelDB()
            {
                try
                {
                    Save_As_Shipped_Data();
                    Save_As_NSP_Data();
                    Save_User_View_Data();
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred while saving records to excel': " + ex.Message);
                    return false;
                }
            }
        }







        /// <summary>
        /// Read through on each access, so every path derived from it follows the current setting.
        /// </summary>
        public static string QC_Root_Path => Settings.QCRootPath;
        /// <summary>
        /// These lists are shared static state. They stay null until Fetch_Data or
        /// Populate_User_View_Record_List assigns them, and every save and lookup below reads them
        /// directly.
        /// </summary>
        public static List<As_Shipped_Record> As_Shipped_Record_List;
        public static List<User_View_As_Shipped_Record> User_View_Record_List;
        public static List<New_Stack_Record> New_Stack_Record_List;

        /// <summary>
        /// Copies values by reflection, matching public properties on name alone. As_Shipped
        /// properties with no namesake, such as Device_Name, Has_NSP_Data and JSON, are dropped,
        /// and renaming a property on either class silently stops that value from being copied.
        /// </summary>
        private static User_View_As_Shipped_Record PopulateUserViewRecord(As_Shipped_Record asShippedRecord)
        {
            var userViewRecord = new User_View_As_Shipped_Record();

            Type asShippedType = typeof(As_Shipped_Record);
            Type userViewType = typeof(User_View_As_Shipped_Record);

            foreach (PropertyInfo asShippedProperty in asShippedType.GetProperties())
            {
                PropertyInfo userViewProperty = userViewType.GetProperty(asShippedProperty.Name);
                if (userViewProperty != null)
                {
                    userViewProperty.SetValue(userViewRecord, asShippedProperty.GetValue(asShippedRecord));
                }
            }

            return userViewRecord;
        }

        /// <summary>
        /// Builds one view record per input record, so an empty input gives an empty list.
        /// </summary>
        public static List<User_View_As_Shipped_Record> Populate_User_View_Record_List(List<As_Shipped_Record> asShippedRecordList)
        {
            List<User_View_As_Shipped_Record> output = new List<User_View_As_Shipped_Record>();

            foreach (var asShippedRecord in asShippedRecordList)
            {
                output.Add(PopulateUserViewRecord(asShippedRecord));
            }

            // Orders by serial number text descending, then newest first within a serial. For
            // example, "B200" comes before "A100", and two "A100" rows are ordered by Datetime.
            output = output.OrderByDescending(x => x.Serial_Number).ThenByDescending(x => x.Datetime).ToList();

            return output;
        }

        /// <summary>
        /// Returns false only for an existing read-only file. A missing file is created empty and
        /// reported as openable, so callers always have a file to write to.
        /// </summary>
        public static bool IsOkayToOpen(string file_path)
        {
            if (File.Exists(file_path))
            {
                FileInfo file = new FileInfo(file_path);
                if (file.IsReadOnly)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // Dispose releases the handle that File.Create returns, so the later save can open
                // the new file.
                File.Create(file_path).Dispose();
                return true;
            }
        }

        /// <summary>
        /// Needs New_Stack_Record_List to be loaded, because the NSP lookup iterates it. Datetime
        /// and Date both come from a single DateTime.Now, so the two always agree.
        /// </summary>
        public static As_Shipped_Record Create_Record_From_Device_Definition(string jobNumber)
        {
            var device_definition = Program.DeviceHandler.DeviceDefinition;
            var record = new As_Shipped_Record();

            var serial_number = device_definition.DeviceId.SerialNumber;
            // Has_NSP_Data is stored as the text "True" or "False", not as a bool like Repair.
            if(Validate_That_This_System_Has_NSP_Data(serial_number,jobNumber))
            {

                record.Has_NSP_Data = "True";
            }else
            {
                record.Has_NSP_Data = "False";
                Console.WriteLine("No NSP Data found for this serial number (" +serial_number + ") and job number ("+jobNumber + ")");
            }

            // Uses the same job-then-serial format as Create_UID elsewhere, so records built here
            // match lookups by UID.
            record.UID = Create_UID(device_definition.DeviceId.SerialNumber, jobNumber);
            record.Serial_Number = serial_number;
            record.Job_Number = jobNumber;
            record.Repair = Is_Repair(serial_number, jobNumber);
            record.Datetime = DateTime.Now;
            // Date is the DateTime formatted in the current culture. ParseDates later reads it
            // back with the same culture's rules.
            record.Date = record.Datetime.ToString();
            record.Device_Name = device_definition.DeviceId.Name;
            record.Device_Acronym = device_definition.DeviceId.Acronym;
            // Joins acronym, firmware and revision. For example, acronym "ABC", firmware "1" and
            // revision "2" give "ABC_1.2".
            record.Firmware_Full_Version = device_definition.DeviceId.Acronym + "_" + device_definition.DeviceId.Firmware + "." + device_definition.DeviceId.Revision;
            record.Firmware_Version = device_definition.DeviceId.Firmware;
            record.Firmware_Revision = device_definition.DeviceId.Revision;
            record.Supervisor_Firmware_Version = device_definition.DeviceId.SupervisorFirmware;
            record.Processor_Board_Rev = device_definition.ProcessorBoardRevision;
            record.Driver_Board_Rev = device_definition.DriverBoardRevision;
            record.Connector_Board_Rev = device_definition.ConnectorBoardRevision;
            record.CSV = device_definition.AttributesCSV;
            record.JSON = device_definition.AttributesJSON;

            return record;
        }

        /// <summary>
        /// A linear scan that needs an exact match on both serial and job number. It returns false
        /// for an empty list and throws if the list was never loaded.
        /// </summary>
        public static bool Validate_That_This_System_Has_NSP_Data(string serialNumber, string jobNumber)
        {

            foreach (var nsp_record in SystemData.New_Stack_Record_List)
            {
                if (nsp_record.Serial_Number == serialNumber && nsp_record.Job_Number == jobNumber)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps rows whose Stack_ID equals UID and returns the one with the latest
        /// Built_And_Programmed_Date. Unparsable dates count as DateTime.MinValue and sort last; no
        /// match returns null.
        /// </summary>
        public static New_Stack_Record Get_Most_Recent_NSP_Record(string UID)
        {
            return SystemData.New_Stack_Record_List
        .Where(r => r.Stack_ID == UID)
        .OrderByDescending(r => DateTime.TryParse(r.Built_And_Programmed_Date, out DateTime _Date) ? _Date : DateTime.MinValue) 
        .FirstOrDefault();
        }




        /// <summary>
        /// For example, job "J1234" and serial "S5678" give "J1234_S5678".
        /// </summary>
        public static string Create_UID(string serialNumber, string jobNumber)
        {
            return jobNumber + "_" + serialNumber;
        }
        /// <summary>
        /// Treats a unit as a repair when the first five characters of its serial and job number
        /// differ.
        /// </summary>
        public static bool Is_Repair(string serialNumber, string jobNumber)
        {

            // For example, serial "240010001" with job "230150" compares "24001" with "23015" and
            // returns true. If either string is shorter than five characters, the result is false.
            if (serialNumber.Length >= 5 && jobNumber.Length >= 5 && serialNumber.Substring(0, 5) != jobNumber.Substring(0, 5))
            {
                return true;

            }

            return false;
        }

        /// <summary>
        /// Changes the records in place and returns the same list instance, so the assignment in
        /// Fetch_Data keeps the same list.
        /// </summary>
        public static List<As_Shipped_Record> ParseDates(List<As_Shipped_Record> records)
        {
            foreach(As_Shipped_Record record in records)
            {
                DateTime tempdt;
                bool parsed = DateTime.TryParse(record.Date,out tempdt);
                if(parsed)
                {

                record.Datetime = tempdt;
                }
            }

            return records;
        }

        /// <summary>
        /// Writes one record as indented JSON into a per-unit folder under the QC root and returns
        /// false, after logging, if the folder or file cannot be created.
        /// </summary>
        public static bool Save_As_Shipped_Record_To_QC(As_Shipped_Record asShippedRecord)
        {
            string parentDirectory = QC_Root_Path;

            string folderName;
            // For example, serial "S1", job "J1", acronym "ABC" and Repair true give folder
            // "S1_J1_ABC_Repair". A repair and a non-repair of the same unit therefore land in
            // separate folders.
            if (asShippedRecord.Repair)
            {
                folderName = $"{asShippedRecord.Serial_Number}_{asShippedRecord.Job_Number}_{asShippedRecord.Device_Acronym}_Repair";
            }
            else
            {
                folderName = $"{asShippedRecord.Serial_Number}_{asShippedRecord.Job_Number}_{asShippedRecord.Device_Acronym}";
            }

            string directoryPath = Path.Combine(parentDirectory, folderName);

            // The file name repeats the folder name, for example
            // "S1_J1_ABC_Repair_as_shipped_record.json".
            string fileName = folderName+"_as_shipped_record.json";

            string filePath = Path.Combine(directoryPath, fileName);

            if (!Directory.Exists(directoryPath))
            {
                try
                {
                    Directory.CreateDirectory(directoryPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred while creating the directory '" + directoryPath + "': " + ex.Message);
                    return false;
                }
            }

            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(asShippedRecord, Newtonsoft.Json.Formatting.Indented);

                // WriteAllText replaces any earlier file of the same name, so saving a unit again
                // keeps only the latest record.
                File.WriteAllText(filePath, json);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while saving the file: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Row shape of the As_Shipped sheet, mapped column by column through the Column
        /// attributes.
        /// </summary>
        public class As_Shipped_Record
        {
            [ColumnAttribute("UID")]
            public string UID { get; set; }

            [Ganss.Excel.Column("Serial Number")]
            public string Serial_Number { get; set; }

            [Ganss.Excel.Column("Job Number")]
            public string Job_Number { get; set; }

            [Ganss.Excel.Column("Repair")]
            public bool Repair { get; set; }

            [Ganss.Excel.Column("Date")]
            public string Date { get; set; }

            /// <summary>
            /// Filled from Date by ParseDates after a fetch, and set directly when a record is
            /// built from the device.
            /// </summary>
            public DateTime Datetime { get; set; }

            [Ganss.Excel.Column("Device Name")]
            public string Device_Name { get; set; }

            [Ganss.Excel.Column("Device Acronym")]
            public string Device_Acronym { get; set; }

            [Ganss.Excel.Column("Firmware Full Version")]
            public string Firmware_Full_Version { get; set; }

            [Ganss.Excel.Column("Firmware Version")]
            public string Firmware_Version { get; set; }

            [Ganss.Excel.Column("Firmware Revision")]
            public string Firmware_Revision { get; set; }

            [Ganss.Excel.Column("Supervisor Firmware Version")]
            public string Supervisor_Firmware_Version { get; set; }

            [Ganss.Excel.Column("Processor Board Rev")]
            public string Processor_Board_Rev { get; set; }

            [Ganss.Excel.Column("Driver Board Rev")]
            public string Driver_Board_Rev { get; set; }

            [Ganss.Excel.Column("Connector Board Rev")]
            public string Connector_Board_Rev { get; set; }

            [Ganss.Excel.Column("Has NSP Data")]
            public string Has_NSP_Data { get; set; }

            [Ganss.Excel.Column("CSV")]
            public string CSV { get; set; }

            [Ganss.Excel.Column("JSON")]
            public string JSON { get; set; }
        }

        /// <summary>
        /// A reduced copy of As_Shipped_Record. Its property names and types must match that class
        /// for the reflection copy in PopulateUserViewRecord to fill them.
        /// </summary>
        public class User_View_As_Shipped_Record
        {
            [ColumnAttribute("UID")]
            public string UID { get; set; }

            [Ganss.Excel.Column("Serial Number")]
            public string Serial_Number { get; set; }

            [Ganss.Excel.Column("Job Number")]
            public string Job_Number { get; set; }

            [Ganss.Excel.Column("Repair")]
            public bool Repair { get; set; }

            [Ganss.Excel.Column("Date")]
            public string Date { get; set; }

            public DateTime Datetime { get; set; }

            [Ganss.Excel.Column("Device Acronym")]
            public string Device_Acronym { get; set; }

            [Ganss.Excel.Column("Firmware Version")]
            public string Firmware_Version { get; set; }

            [Ganss.Excel.Column("Firmware Revision")]
            public string Firmware_Revision { get; set; }

            [Ganss.Excel.Column("Firmware Full Version")]
            public string Firmware_Full_Version { get; set; }

            [Ganss.Excel.Column("Supervisor Firmware Version")]
            public string Supervisor_Firmware_Version { get; set; }

            [Ganss.Excel.Column("Processor Board Rev")]
            public string Processor_Board_Rev { get; set; }

            [Ganss.Excel.Column("Driver Board Rev")]
            public string Driver_Board_Rev { get; set; }

            [Ganss.Excel.Column("Connector Board Rev")]
            public string Connector_Board_Rev { get; set; }

            [Ganss.Excel.Column("CSV")]
            public string CSV { get; set; }
        }

        /// <summary>
        /// Row shape of the NSP sheet; its column headers use underscores, unlike the As_Shipped
        /// sheet.
        /// </summary>
        public class New_Stack_Record
        {
            [Ganss.Excel.Column("Stack_ID")]
            public string Stack_ID { get; set; }

            [ColumnAttribute("UID")]

            public string UID { get; set; }

            [Ganss.Excel.Column("Serial_Number")]
            public string Serial_Number { get; set; }

            [Ganss.Excel.Column("Job_Number")]
            public string Job_Number { get; set; }

            [Ganss.Excel.Column("Stack_Assignment")]
            public string Stack_Assignment { get; set; }

            [Ganss.Excel.Column("Device_Type")]
            public string Device_Type { get; set; }


            [Ganss.Excel.Column("Firmware_Version")]
            public string Firmware_Version { get; set; }

            [Ganss.Excel.Column("Firmware_Revision")]
            public string Firmware_Revision { get; set; }

            [Ganss.Excel.Column("Firmware_Full_Version")]
            public string Firmware_Full_Version { get; set; }

            [Ganss.Excel.Column("Supervisor_Firmware_Version")]
            public string Supervisor_Firmware_Version { get; set; }

            [Ganss.Excel.Column("Processor_Board_QR")]
            public string Processor_Board_QR { get; set; }

            [Ganss.Excel.Column("Processor_Board_Drawing_Number")]
            public string Processor_Board_Drawing_Number { get; set; }

            [Ganss.Excel.Column("Processor_Board_SN")]
            public string Processor_Board_SN { get; set; }

            [Ganss.Excel.Column("Processor_Board_Rev")]
            public string Processor_Board_Rev { get; set; }

            [Ganss.Excel.Column("Driver_Board_QR")]
            public string Driver_Board_QR { get; set; }

            [Ganss.Excel.Column("Driver_Board_Drawing_Number")]
            public string Driver_Board_Drawing_Number { get; set; }

            [Ganss.Excel.Column("Driver_Board_SN")]
            public string Driver_Board_SN { get; set; }

            [Ganss.Excel.Column("Driver_Board_Rev")]
            public string Driver_Board_Rev { get; set; }

            [Ganss.Excel.Column("Connector_Board_QR")]
            public string Connector_Board_QR { get; set; }

            [Ganss.Excel.Column("Connector_Board_Drawing_Number")]
            public string Connector_Board_Drawing_Number { get; set; }

            [Ganss.Excel.Column("Connector_Board_SN")]
            public string Connector_Board_SN { get; set; }

            [Ganss.Excel.Column("Connector_Board_Rev")]
            public string Connector_Board_Rev { get; set; }

            [Ganss.Excel.Column("Built_And_Programmed_Date")]
            public string Built_And_Programmed_Date { get; set; }

            /// <summary>
            /// Get_Most_Recent_NSP_Record sorts by parsing Built_And_Programmed_Date on the fly,
            /// not by this property.
            /// </summary>
            public DateTime Datetime { get; set; }


            [Ganss.Excel.Column("T36_SN")]
            public string T36_SN { get; set; }

            [Ganss.Excel.Column("As_Found_OSCCAL")]
            public string As_Found_OSCCAL { get; set; }

            [Ganss.Excel.Column("Updated_OSCCAL")]
            public string Updated_OSCCAL { get; set; }

            [Ganss.Excel.Column("Notes")]
            public string Notes { get; set; }
        }

        /// <summary>
        /// Copies a file to "cached_" plus its name in the current working directory and deletes
        /// the copy on Dispose. Two caches of the same file name share one path, so they must not
        /// be open at the same time.
        /// </summary>
        public class FileCache : IDisposable
        {
            private string _cachedFilePath;

            public FileCache(string filePath)
            {
                string cachedFileName = "cached_" + Path.GetFileName(filePath);
                _cachedFilePath = Path.Combine(Directory.GetCurrentDirectory(), cachedFileName);


                // A leftover copy from an earlier run is removed first, because File.Copy without
                // overwrite would throw on it.
                if (File.Exists(_cachedFilePath))
                {
                    File.Delete(_cachedFilePath);
                }
                // Throws if the source file is missing, so a fetch or save with no database file
                // fails here before any workbook is opened.
                File.Copy(filePath, _cachedFilePath);
            }

            public string CachedFilePath
            {
                get { return _cachedFilePath; }
            }

            public void Dispose()
            {
                if (File.Exists(_cachedFilePath))
                {
                    File.Delete(_cachedFilePath);
                }
            }
        }
    }
}
