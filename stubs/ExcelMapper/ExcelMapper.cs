// Stand-in for the ExcelMapper package (Ganss.Excel): only the members TalvoLia's Host calls, on NPOI.
// Maps the rows of one sheet to objects and back: row 0 is the header row, a property goes to the column
// named by its [Column] attribute, else to the column named like the property.

using System.Globalization;
using System.Reflection;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Ganss.Excel
{
    /// <summary>Names the sheet column a property is read from and written to.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ColumnAttribute : Attribute
    {
        /// <summary>
        /// Only the by-name form exists here; the package's ColumnAttribute can also pick a column
        /// by its index.
        /// </summary>
        public ColumnAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>Reads objects from and writes objects into a sheet of the workbook it was built with.</summary>
    public class ExcelMapper
    {
        private const string DateFormat = "yyyy-mm-dd hh:mm:ss";
        private static readonly DateTime FirstExcelDate = new DateTime(1900, 1, 1);

        private readonly IWorkbook _Workbook;

        public ExcelMapper(IWorkbook workbook)
        {
            _Workbook = workbook ?? throw new ArgumentNullException(nameof(workbook));
        }

        /// <summary>Reads every non-blank row below the header of sheet <paramref name="sheetName"/> as a T.</summary>
        public IEnumerable<T> Fetch<T>(string sheetName)
        {
            ISheet _Sheet = _Workbook.GetSheet(sheetName)
                ?? throw new ArgumentException("Sheet '" + sheetName + "' not found in the workbook.", nameof(sheetName));
            var _Result = new List<T>();
            IRow _Header = _Sheet.GetRow(0);
            if (_Header == null)
            {
                return _Result;
            }

            var _Columns = new List<(PropertyInfo Property, int Column)>();
            foreach (PropertyInfo _Property in MappedProperties(typeof(T)))
            {
                int _Column = FindColumn(_Header, _Property);
                if (_Column >= 0)
                {
                    _Columns.Add((_Property, _Column));
                }
            }

            for (int _RowIndex = 1; _RowIndex <= _Sheet.LastRowNum; _RowIndex++)
            {
                IRow _Row = _Sheet.GetRow(_RowIndex);
                if (_Row == null)
                {
                    continue;
                }

                T _Item = Activator.CreateInstance<T>();
                bool _HasValue = false;
                foreach (var (_Property, _Column) in _Columns)
                {
                    object _Raw = ReadCell(_Row.GetCell(_Column));
                    if (_Raw == null)
                    {
                        if (!_Property.PropertyType.IsValueType || Nullable.GetUnderlyingType(_Property.PropertyType) != null)
                        {
                            _Property.SetValue(_Item, null);
                        }
                        continue;
                    }

                    _HasValue = true;
                    try
                    {
                        _Property.SetValue(_Item, Convert(_Raw, _Property.PropertyType));
                    }
                    catch (Exception _Ex) when (_Ex is FormatException || _Ex is InvalidCastException || _Ex is OverflowException)
                    {
                        throw new FormatException("Sheet '" + sheetName + "', row " + (_RowIndex + 1) + ", column " + (_Column + 1)
                            + ": cannot convert '" + _Raw + "' to " + _Property.PropertyType.Name + " for " + _Property.Name + ".", _Ex);
                    }
                }

                if (_HasValue)
                {
                    _Result.Add(_Item);
                }
            }

            return _Result;
        }

        /// <summary>
        /// Writes <paramref name="objects"/> into sheet <paramref name="sheetName"/> of the mapper's workbook (created if
        /// missing; the other sheets are kept) and saves the whole workbook to <paramref name="file"/>.
        /// With <paramref name="overwrite"/> the sheet's data rows are replaced by the objects, else the objects are
        /// appended below them. An existing header keeps its column order; columns missing from it are added at its end.
        /// </summary>
        public void Save<T>(string file, IEnumerable<T> objects, string sheetName, bool xlsx = true, bool overwrite = false)
        {
            ISheet _Sheet = _Workbook.GetSheet(sheetName) ?? _Workbook.CreateSheet(sheetName);
            IRow _Header = _Sheet.GetRow(0) ?? _Sheet.CreateRow(0);

            var _Columns = new List<(PropertyInfo Property, int Column)>();
            foreach (PropertyInfo _Property in MappedProperties(typeof(T)))
            {
                int _Column = FindColumn(_Header, _Property);
                if (_Column < 0)
                {
                    _Column = Math.Max((int)_Header.LastCellNum, 0);
                    _Header.CreateCell(_Column).SetCellValue(ColumnNames(_Property)[0]);
                }
                _Columns.Add((_Property, _Column));
            }

            int _RowIndex;
            if (overwrite)
            {
                for (int i = _Sheet.LastRowNum; i >= 1; i--)
                {
                    IRow _Old = _Sheet.GetRow(i);
                    if (_Old != null)
                    {
                        _Sheet.RemoveRow(_Old);
                    }
                }
                _RowIndex = 1;
            }
            else
            {
                _RowIndex = Math.Max(_Sheet.LastRowNum, 0) + 1;
            }

            ICellStyle _DateStyle = DateStyle();
            foreach (T _Item in objects ?? Enumerable.Empty<T>())
            {
                IRow _Row = _Sheet.CreateRow(_RowIndex++);
                foreach (var (_Property, _Column) in _Columns)
                {
                    WriteCell(_Row.CreateCell(_Column), _Property.GetValue(_Item), _DateStyle);
                }
            }

            using (var _Stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                _Workbook.Write(_Stream, true);
            }
        }

        /// <summary>
        /// Here every public, readable and writable, non-indexed property is mapped; the package
        /// also leaves out properties marked with its Ignore attribute, which this stub lacks.
        /// </summary>
        private static IEnumerable<PropertyInfo> MappedProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
        }

        private static List<string> ColumnNames(PropertyInfo property)
        {
            var _Names = property.GetCustomAttributes<ColumnAttribute>().Select(a => a.Name).ToList();
            if (_Names.Count == 0)
            {
                _Names.Add(property.Name);
            }
            return _Names;
        }

        private static int FindColumn(IRow header, PropertyInfo property)
        {
            List<string> _Names = ColumnNames(property);
            foreach (ICell _Cell in header)
            {
                string _Text = ReadCell(_Cell)?.ToString()?.Trim();
                if (_Text != null && _Names.Contains(_Text))
                {
                    return _Cell.ColumnIndex;
                }
            }
            return -1;
        }

        // The cell's value as string, double, DateTime or bool; null for a missing, blank or error cell.
        private static object ReadCell(ICell cell)
        {
            if (cell == null)
            {
                return null;
            }

            CellType _Type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (_Type)
            {
                case CellType.String:
                    string _Text = cell.StringCellValue;
                    return string.IsNullOrEmpty(_Text) ? null : _Text;
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        return cell.DateCellValue;
                    }
                    return cell.NumericCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                default:
                    return null;
            }
        }

        private static object Convert(object raw, Type propertyType)
        {
            Type _Type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

            if (_Type == typeof(string))
            {
                return raw switch
                {
                    double d => d.ToString(CultureInfo.InvariantCulture),
                    _ => raw.ToString()
                };
            }

            if (raw is string _Text)
            {
                _Text = _Text.Trim();
                if (_Text.Length == 0)
                {
                    return propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null
                        ? Activator.CreateInstance(propertyType)
                        : null;
                }
                if (_Type == typeof(bool))
                {
                    return _Text == "1" || (_Text != "0" && bool.Parse(_Text));
                }
                if (_Type == typeof(DateTime))
                {
                    return DateTime.TryParse(_Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime _Date)
                        ? _Date
                        : DateTime.Parse(_Text, CultureInfo.InvariantCulture);
                }
                return System.Convert.ChangeType(_Text, _Type, CultureInfo.InvariantCulture);
            }

            if (_Type == typeof(DateTime))
            {
                return raw is double _Serial ? DateUtil.GetJavaDate(_Serial) : (DateTime)raw;
            }
            if (_Type == typeof(bool))
            {
                return raw is double _Number ? _Number != 0 : (bool)raw;
            }
            if (raw is DateTime _When)
            {
                raw = DateUtil.GetExcelDate(_When);
            }
            return System.Convert.ChangeType(raw, _Type, CultureInfo.InvariantCulture);
        }

        private static void WriteCell(ICell cell, object value, ICellStyle dateStyle)
        {
            switch (value)
            {
                case null:
                    cell.SetBlank();
                    break;
                case string s:
                    cell.SetCellValue(s);
                    break;
                case bool b:
                    cell.SetCellValue(b);
                    break;
                case DateTime d:
                    if (d < FirstExcelDate)
                    {
                        cell.SetBlank();
                    }
                    else
                    {
                        cell.SetCellValue(d);
                        cell.CellStyle = dateStyle;
                    }
                    break;
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    cell.SetCellValue(System.Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    cell.SetCellValue(System.Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        // One date style per workbook, reused across saves.
        private ICellStyle DateStyle()
        {
            short _Format = _Workbook.CreateDataFormat().GetFormat(DateFormat);
            for (int i = 0; i < _Workbook.NumCellStyles; i++)
            {
                ICellStyle _Style = _Workbook.GetCellStyleAt(i);
                if (_Style.DataFormat == _Format)
                {
                    return _Style;
                }
            }
            ICellStyle _New = _Workbook.CreateCellStyle();
            _New.DataFormat = _Format;
            return _New;
        }
    }
}
