/*
 * Describes one column of a table definition: its table and column names, field type, display
 * format, index flag, validation text, description and an optional list of values. Setting
 * FieldType resets Format to that type's default, so a caller who wants another format must assign
 * Format after FieldType. Static helpers convert a field type and format to a .NET data type and
 * back. Lookup dictionaries convert the combined FormatOptionEnum to and from the Boolean, date,
 * time and number format enums. ToArray flattens an instance into an object row, joining Values
 * with semicolons.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Seagull.Framework.Extensions;

namespace Seagull.Data.DataBuilder
{
    public class BtColumnProperties
    {
        /// <summary>
        /// Backing field for FieldType, so that its setter can also reset Format.
        /// </summary>
        private FieldTypeEnum _fieldType;

        #region Properties

        public string TableName { get; set; }

        public string ColumnName { get; set; }

        public string Description { get; set; }

        public FieldTypeEnum FieldType
        {
            get { return _fieldType; }
            set
            {
                _fieldType = value;
                // Any assignment to FieldType, even to the same value, overwrites Format: Boolean
                // gives Checkbox and every other type gives General.
                Format = this.GetDefaultFormatOption();
            }
        }

        public FormatOptionEnum Format { get; set; }

        public bool Indexed { get; set; }

        public bool IsNumeric
        {
            // True for both AutoNumber and Number, although only Number can be given a numeric
            // format through FieldTypeToDataType.
            get { return FieldType.In(FieldTypeEnum.AutoNumber, FieldTypeEnum.Number); }
        }

        public bool IsAutoNumber
        {
            get { return FieldType == FieldTypeEnum.AutoNumber; }
        }

        public bool SupportsIndex
        {
            // Only these four types report index support; Boolean, Image, AutoNumber and any type
            // not listed report false.
            get { return FieldType.In(FieldTypeEnum.Date, FieldTypeEnum.Number, FieldTypeEnum.Text, FieldTypeEnum.Time); }
        }

        public bool SupportsSorting
        {
            get { return !FieldType.In(FieldTypeEnum.Boolean, FieldTypeEnum.Image); }
        }

        public string Validation { get; set; }

        public string ValidationErrorMessage { get; set; }

        public bool SupportsValidation
        {
            // AutoNumber and Image are excluded; every other field type accepts validation.
            get { return !FieldType.In(FieldTypeEnum.AutoNumber, FieldTypeEnum.Image); }
        }

        /// <summary>
        /// Stored as a single semicolon-joined string by ToValuesString; null stands for no values.
        /// </summary>
        public List<string> Values { get; set; }

        #endregion

        public BtColumnProperties(string tableName, string columnName)
        {
            TableName = tableName;
            ColumnName = columnName;
            FieldType = FieldTypeEnum.Text;
            Format = FormatOptionEnum.General;
        }

        public BtColumnProperties(string tableName, DataColumn column)
        {
            TableName = tableName;

            ColumnName = column.ColumnName;
            FieldTypeEnum newFieldType;
            // Column types not tested for (long, float and others) fall through to Text.
            DataTypeToFieldType(column.DataType, out newFieldType);
            FieldType = newFieldType;
            // A double column is a Number in Scientific format, the format that maps back to
            // double; other columns take their field type's default format.
            Format = (column.DataType == typeof(double)) ? FormatOptionEnum.Scientific : GetDefaultFormatOption(newFieldType);
        }

        #region Static Methods

        /// <summary>
        /// The format matters only for Number. For example, Number with Integer gives int, Number
        /// with Scientific gives double, and Number with Currency or General gives decimal. Text
        /// and any unlisted field type give string.
        /// </summary>
        public static Type FieldTypeToDataType(FieldTypeEnum fieldType, FormatOptionEnum format)
        {
            switch (fieldType)
            {
                case FieldTypeEnum.AutoNumber:
                    return typeof(int);
                case FieldTypeEnum.Boolean:
                    return typeof(bool);
                case FieldTypeEnum.Date:
                    return typeof(DateTime);
                case FieldTypeEnum.Image:
                    return typeof(byte[]);
                case FieldTypeEnum.Number:
                    switch (format)
                    {
                        case FormatOptionEnum.Integer:
                            return typeof(int);
                        case FormatOptionEnum.Scientific:
                            return typeof(double);
                        default:
                            return typeof(decimal);
                    }
                case FieldTypeEnum.Time:
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// Tested one type at a time, and the first match returns. For example, int, decimal and
        /// double all become Number, and DateTime becomes Date rather than Time.
        /// </summary>
        public static void DataTypeToFieldType(Type columnType, out FieldTypeEnum fieldType)
        {
            // Set before any test so that the out parameter is always assigned and unmatched types
            // end as Text.
            fieldType = FieldTypeEnum.Text;
            if (columnType == typeof(bool))
            {
                fieldType = FieldTypeEnum.Boolean;
                return;
            }
            if (columnType == typeof(byte[]))
            {
                fieldType = FieldTypeEnum.Image;
                return;
            }
            if (columnType == typeof(DateTime))
            {
                fieldType = FieldTypeEnum.Date;
                return;
            }
            if (columnType == typeof(string))
            {
                fieldType = FieldTypeEnum.Text;
                return;
            }
            if (columnType == typeof(decimal) || columnType == typeof(double))
            {
                fieldType = FieldTypeEnum.Number;
                return;
            }
            if (columnType == typeof(int))
            {
                fieldType = FieldTypeEnum.Number;
                return;
            }
        }

        /// <summary>
        /// Boolean is the only type with a non-General default, Checkbox.
        /// </summary>
        public static FormatOptionEnum GetDefaultFormatOption(FieldTypeEnum fieldType)
        {
            switch (fieldType)
            {
                case FieldTypeEnum.Boolean:
                    return FormatOptionEnum.Checkbox;
                default:
                    return FormatOptionEnum.General;
            }

        }

        #endregion

        /// <summary>
        /// Pairs each Boolean-relevant combined format with its Boolean format. ValueOf reads
        /// forward and KeyOf reads in reverse, so every value must appear once.
        /// </summary>
        private static readonly Dictionary<FormatOptionEnum, BoolFormatOptionEnum> _boolFormatMap = new Dictionary<FormatOptionEnum, BoolFormatOptionEnum>
        {
            {FormatOptionEnum.General, BoolFormatOptionEnum.General},
            {FormatOptionEnum.Checkbox, BoolFormatOptionEnum.Checkbox},
            {FormatOptionEnum.OnOff, BoolFormatOptionEnum.OnOff},
            {FormatOptionEnum.TrueFalse, BoolFormatOptionEnum.TrueFalse},
            {FormatOptionEnum.YesNo, BoolFormatOptionEnum.YesNo}
        };

        /// <summary>
        /// For example, ["a", "b"] gives "a;b". Entries must not contain ';', or FromValuesString
        /// will split them into more entries.
        /// </summary>
        public static string ToValuesString(List<string> values)
        {
            if (values == null || values.Count == 0) return null;
            return string.Join(";", values);
        }

        /// <summary>
        /// Null, empty or whitespace-only input gives null rather than an empty list. "a;;b" gives
        /// three entries, the middle one empty.
        /// </summary>
        public static List<string> FromValuesString(string valuesString)
        {
            if (string.IsNullOrWhiteSpace(valuesString)) return null;
            var arr = valuesString.Split(';');
            if (arr == null || arr.Length == 0) return null;
            return new List<string>(arr);
        }

        public static BoolFormatOptionEnum FormatOptionToBool(FormatOptionEnum format)
        {
            // Looks up the Boolean format that pairs with the combined format in _boolFormatMap.
            return _boolFormatMap.ValueOf(format);
        }

        public static FormatOptionEnum BoolOptionToFormat(BoolFormatOptionEnum boolop)
        {
            // Reverse lookup: finds the combined format whose value is boolop.
            return _boolFormatMap.KeyOf(boolop);
        }

        /// <summary>
        /// Date formats share General with the other maps; only LongDate and ShortDate are
        /// date-specific.
        /// </summary>
        private static readonly Dictionary<FormatOptionEnum, DateFormatOptionEnum> _dateFormatMap = new Dictionary<FormatOptionEnum, DateFormatOptionEnum>
        {
            {FormatOptionEnum.General, DateFormatOptionEnum.General},
            {FormatOptionEnum.LongDate, DateFormatOptionEnum.LongDate},
            {FormatOptionEnum.ShortDate, DateFormatOptionEnum.ShortDate}
        };

        public static DateFormatOptionEnum FormatOptionToDate(FormatOptionEnum format)
        {
            return _dateFormatMap.ValueOf(format);
        }

        public static FormatOptionEnum DateOptionToFormat(DateFormatOptionEnum dateop)
        {
            return _dateFormatMap.KeyOf(dateop);
        }

        /// <summary>
        /// Same shape as the date map, for the time formats.
        /// </summary>
        private static readonly Dictionary<FormatOptionEnum, TimeFormatOptionEnum> _timeFormatMap = new Dictionary<FormatOptionEnum, TimeFormatOptionEnum>
        {
            {FormatOptionEnum.General, TimeFormatOptionEnum.General},
            {FormatOptionEnum.LongTime, TimeFormatOptionEnum.LongTime},
            {FormatOptionEnum.ShortTime, TimeFormatOptionEnum.ShortTime}
        };

        public static TimeFormatOptionEnum FormatOptionToTime(FormatOptionEnum format)
        {
            return _timeFormatMap.ValueOf(format);
        }

        public static FormatOptionEnum TimeOptionToFormat(TimeFormatOptionEnum timeop)
        {
            return _timeFormatMap.KeyOf(timeop);
        }

        /// <summary>
        /// Covers every format that FieldTypeToDataType checks for Number, plus General, Currency,
        /// Decimal and Percent, which all give decimal.
        /// </summary>
        private static readonly Dictionary<FormatOptionEnum, NumberFormatOptionEnum> _numberFormatMap = new Dictionary<FormatOptionEnum, NumberFormatOptionEnum>
        {
            {FormatOptionEnum.General, NumberFormatOptionEnum.General},
            {FormatOptionEnum.Currency, NumberFormatOptionEnum.Currency},
            {FormatOptionEnum.Decimal, NumberFormatOptionEnum.Decimal},
            {FormatOptionEnum.Integer, NumberFormatOptionEnum.Integer},
            {FormatOptionEnum.Percent, NumberFormatOptionEnum.Percent},
            {FormatOptionEnum.Scientific, NumberFormatOptionEnum.Scientific}
        };

        public static NumberFormatOptionEnum FormatOptionToNumeric(FormatOptionEnum format)
        {
            return _numberFormatMap.ValueOf(format);
        }

        public static FormatOptionEnum NumericOptionToFormat(NumberFormatOptionEnum numeric)
        {
            return _numberFormatMap.KeyOf(numeric);
        }

        #region Methods

        public object[] ToArray()
        {
            // Fixed positional order: table, column, field type name, format name, Indexed as
            // "True" or "False", validation, error message, description and the joined values. Any
            // consumer reading the row depends on this order.
            return new object[] { TableName, ColumnName, FieldType.ToString(), Format.ToString(), Indexed.ToString(), Validation, ValidationErrorMessage, Description, ToValuesString(Values) };
        }

        public Type FieldTypeToDataType()
        {
            // Uses the current FieldType and Format, so the result follows the last assignments
            // made to them.
            return FieldTypeToDataType(FieldType, Format);
        }

        public FormatOptionEnum GetDefaultFormatOption()
        {
            // Used by the FieldType setter to reset Format.
            return GetDefaultFormatOption(this.FieldType);
        }

        /// <summary>
        /// Compares values without regard to order. Null matches only null, so null against an
        /// empty list gives false.
        /// </summary>
        public bool ValuesMatch(List<string> toTest)
        {
            if (this.Values == null && toTest == null) return true;
            if (this.Values == null || toTest == null) return false;
            if (this.Values.Count != toTest.Count) return false;

            // Checks only that equal-length lists contain each other's entries. For example, ["a",
            // "a", "b"] against ["a", "b", "b"] gives true.
            return this.Values.All(val => toTest.Contains(val));
        }

        #endregion
    }
}
