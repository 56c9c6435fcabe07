using Seagull.Data.DataBuilder.Properties;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Xml;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    /// <summary>
    /// Provides read-only, forward only access to query results returned by the BarTender Data Builder data source.
    /// </summary>
    public class DataBuilderDbDataReader : DbDataReader, IEnumerator
    {
        /// <summary>
        /// A reference to the query engine.
        /// </summary>
        private DataBuilderQueryEngine _queryEngine;

        /// <summary>
        /// Gets the value of the value in column specified by the ordinal.
        /// </summary>
        /// <param name="ordinal">Zero-based column ordinal.</param>
        /// <returns></returns>
        /// <exception cref="System.IndexOutOfRangeException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public override Object this[Int32 ordinal]
        {
            get
            {
                // Ordinals are checked against the current row's width, so with no current row
                // FieldCount is 0 and every ordinal throws here before the state check below.
                if (ordinal < 0 || ordinal >= FieldCount)
                {
                    throw new IndexOutOfRangeException();
                }

                // A null current row means Read has not been called yet or has already returned
                // false.
                if (_queryEngine.CurrentResult == null)
                {
                    throw new InvalidOperationException(Resources.DataReaderInvalidStateText);
                }

                return _queryEngine.CurrentResult[ordinal];
            }
        }

        /// <summary>
        /// Gets the value of the specified column.
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public override Object this[String name]
        {
            get
            {
                // Unlike the ordinal indexer there is no range check; an unknown name surfaces
                // whatever the row's own string indexer throws.
                if (_queryEngine.CurrentResult == null)
                {
                    throw new InvalidOperationException(Resources.DataReaderInvalidStateText);
                }

                return _queryEngine.CurrentResult[name];
            }
        }

        #region DbDataReader overrides

        /// <summary>
        /// Gets a value indicating the depth of nesting for the current row.
        /// </summary>
        /// <returns></returns>
        /// <remarks>This is not supported by the Data Builder Provider so always returns 0.</remarks>
        public override Int32 Depth
        {
            get { return 0; }
        }

        /// <summary>
        /// Gets the number of columns in the current row.
        /// </summary>
        /// <returns></returns>
        public override Int32 FieldCount
        {
            get
            {
                if (_queryEngine.CurrentResult == null)
                {
                    return 0;
                }

                // An absent item array counts as zero columns rather than throwing, so callers
                // looping to FieldCount simply do nothing.
                return (_queryEngine.CurrentResult.ItemArray ?? new object[] { }).Length;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the data reader contains one or more rows.
        /// </summary>
        /// <returns></returns>
        public override Boolean HasRows
        {
            // This reports whether the query produced any results at all, not whether rows remain
            // ahead of the cursor.
            get { return _queryEngine.HasResults; }
        }

        /// <summary>
        /// Gets a value indicating whether the data reader is closed.
        /// </summary>
        /// <returns></returns>
        public override Boolean IsClosed
        {
            get
            {
                var connection = _queryEngine.Connection;
                // With no connection the reader reports itself open, so IsClosed is false until a
                // connection exists and is closed.
                if (connection == null)
                {
                    return false;
                }

                // State is tested as a flag so that any state carrying Open counts as not closed.
                return !connection.State.HasFlag(ConnectionState.Open);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the data reader is schema only.
        /// </summary>
        /// <returns></returns>
        public Boolean IsSchemaOnly
        {
            // Null-conditional access lets this answer false even when the engine reference is
            // null, unlike the other members.
            get { return _queryEngine?.SchemaOnly ?? false; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDbDataReader"/> class.
        /// </summary>
        /// <param name="queryEngine">The query engine.</param>
        internal DataBuilderDbDataReader(DataBuilderQueryEngine queryEngine)
        {
            if (queryEngine == null)
            {
                // The assert only logs; construction continues and the null engine is stored, so
                // later members will fail on first use.
                _logger.Assert(false, "Null Query Engine");
            }

            _queryEngine = queryEngine;
        }

        /// <summary>
        /// Gets the value of the specified column as a Boolean.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Boolean GetBoolean(Int32 ordinal)
        {
            return GetTypedValue<Boolean>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a byte.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Byte GetByte(Int32 ordinal)
        {
            return GetTypedValue<Byte>(ordinal);
        }

        /// <summary>
        /// Reads a stream of bytes from the specified column offset into the buffer as an array, starting at the given buffer offset.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <param name="dataOffset"></param>
        /// <param name="buffer"></param>
        /// <param name="bufferOffset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public override Int64 GetBytes(Int32 ordinal, Int64 dataOffset, Byte[] buffer, Int32 bufferOffset, Int32 length)
        {
            return CopyTypedArray(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        /// <summary>
        /// Gets the value of the specified column as a character.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Char GetChar(Int32 ordinal)
        {
            return GetTypedValue<Char>(ordinal);
        }

        /// <summary>
        /// Reads a stream of characters from the specified column offset into the buffer as an array, starting at the given buffer offset.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <param name="dataOffset"></param>
        /// <param name="buffer"></param>
        /// <param name="bufferOffset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return CopyTypedArray(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        /// <summary>
        /// Gets the value of the specified column as a DateTime object.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override DateTime GetDateTime(Int32 ordinal)
        {
            return GetTypedValue<DateTime>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a Decimal object.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override decimal GetDecimal(Int32 ordinal)
        {
            return GetTypedValue<Decimal>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a Float object.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Single GetFloat(Int32 ordinal)
        {
            return GetTypedValue<Single>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a Double object.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override double GetDouble(Int32 ordinal)
        {
            return GetTypedValue<Double>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a globally-unique identifier (GUID).
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Guid GetGuid(int ordinal)
        {
            return GetTypedValue<Guid>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a 16-bit signed integer.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Int16 GetInt16(Int32 ordinal)
        {
            return GetTypedValue<Int16>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a 32-bit signed integer.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Int32 GetInt32(Int32 ordinal)
        {
            return GetTypedValue<Int32>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as a 64-bit signed integer.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Int64 GetInt64(Int32 ordinal)
        {
            return GetTypedValue<Int64>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column as an instance of String.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override string GetString(int ordinal)
        {
            // DateTime columns are formatted with the general "G" pattern of the current culture
            // instead of being cast, since a DateTime cannot be read directly as a string.
            if (GetDataTypeName(ordinal) == typeof(DateTime).Name)
            {
                // The throw expression keeps the same invalid-state exception as the typed getters
                // when no row is current.
                return _queryEngine.CurrentResult == null ? 
                        throw new InvalidOperationException(Resources.DataReaderInvalidStateText) 
                        : _queryEngine.CurrentResult.Field<DateTime>(ordinal).ToString("G");
            }

            return GetTypedValue<String>(ordinal);
        }

        /// <summary>
        /// Gets the value of the specified column in its native format.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Object GetValue(Int32 ordinal)
        {
            if (_queryEngine.CurrentResult == null)
            {
                throw new InvalidOperationException(Resources.DataReaderInvalidStateText);
            }

            return _queryEngine.CurrentResult[ordinal];
        }

        /// <summary>
        /// Populates an array of objects with the column values of the current row.
        /// </summary>
        /// <param name="values"></param>
        /// <returns>The number of instances of System.Object in the array.</returns>
        public override Int32 GetValues(object[] values)
        {
            if (values == null)
            {
                throw new ArgumentNullException();
            }

            if (_queryEngine.CurrentResult == null)
            {
                throw new InvalidOperationException(Resources.DataReaderInvalidStateText);
            }

            // Copies only as many values as both the array and the row can hold; for a 3-element
            // array and a 5-column row this copies and returns 3.
            int dataValuesLength = Math.Min(values.Length, _queryEngine.CurrentResult.ItemArray.Length);

            for (int index = 0; index < dataValuesLength; index++)
            {
                values[index] = _queryEngine.CurrentResult.ItemArray[index];
            }

            return dataValuesLength;
        }

        /// <summary>
        /// Closes the data reader object.
        /// </summary>
        public override void Close()
        {
            // Closing the reader closes the whole connection, which is what flips IsClosed to
            // true.
            _queryEngine.Connection?.Close();
        }

        /// <summary>
        /// Gets a value that indicates whether the column specified by ordinal contains nonexistent or missing values.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">If the current state of the data reader is closed, or Read has not been called.</exception>
        public override Boolean IsDBNull(Int32 ordinal)
        {
            if (_queryEngine.CurrentResult == null)
            {
                throw new InvalidOperationException(Resources.DataReaderInvalidStateText);
            }

            return _queryEngine.CurrentResult.IsNull(ordinal);
        }

        /// <summary>
        /// Gets a string that represents the data type of the specified column.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override string GetDataTypeName(int ordinal)
        {
            // A null column type gives a null name, which GetString then compares safely against
            // "DateTime".
            return _queryEngine.GetColumnType(ordinal)?.Name;
        }

        /// <summary>
        /// Gets the data type information for the specified field.
        /// </summary>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        public override Type GetFieldType(int ordinal)
        {
            return _queryEngine.GetColumnType(ordinal);
        }

        /// <summary>
        /// Gets the name for the field to find.
        /// </summary>
        /// <param name="ordinal">The index of the field to find.</param>
        /// <returns></returns>
        public override String GetName(Int32 ordinal)
        {
            return _queryEngine.GetColumnName(ordinal);
        }

        /// <summary>
        /// Gets the column ordinal, given the name of the column.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public override int GetOrdinal(string name)
        {
            return _queryEngine.GetOrdinal(name);
        }

        /// <summary>
        /// Returns a System.Data.DataTable that describes the column metadata of the DbDataReader.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public override DataTable GetSchemaTable()
        {
            // Schema is requested from the engine's results schema, so it is unavailable until a
            // query has produced one.
            if (_queryEngine == null || _queryEngine.ResultsSchema == null)
            {
                throw new InvalidOperationException();
            }

            return _queryEngine.ResultsSchema;
        }

        /// <summary>
        /// Advances the data reader to the next row.
        /// </summary>
        /// <returns></returns>
        public override Boolean Read()
        {
            return _queryEngine.Next();
        }

        /// <summary>
        /// Advances the data reader to the next result, when reading the results of batch Transact-SQL statements.
        /// </summary>
        /// <returns></returns>
        /// <remarks>Not implemented in BarTender Data Builder.</remarks>
        public override Boolean NextResult()
        {
            // Only a single result set is ever exposed, so there is never a next one.
            return false;
        }

        /// <summary>
        /// Gets the number of rows changed, inserted, or deleted by execution of the Transact-SQL statement. 
        /// </summary>
        /// <returns></returns>
        public override Int32 RecordsAffected
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Copies all of the results from the query engine.
        /// </summary>
        /// <returns></returns>
        public DataTable CopyResults()
        {
            if (_queryEngine == null || _queryEngine.Results == null)
            {
                return null;
            }

            // Returns an independent copy so callers can change it without touching the engine's
            // results.
            return _queryEngine.Results.Copy();
        }

        /// <summary>
        /// Copies all the query engine results to the specified data table.
        /// </summary>
        /// <param name="outputTable"></param>
        public int CopyResults(DataTable outputTable)
        {
            if (outputTable == null)
            {
                throw new ArgumentNullException();
            }

            // A null result set reaches CopyTableAndSchema and is rejected there with
            // ArgumentNullException.
            CopyTableAndSchema(_queryEngine.Results, outputTable);

            return outputTable.Rows.Count;
        }

        public void CopyResultsSchema(DataTable resultsOutput)
        {
            if (_queryEngine == null)
            {
                throw new ArgumentNullException();
            }

            if (_queryEngine.Results == null)
            {
                throw new ArgumentNullException(Resources.DataReaderNoResults);
            }

            CopyTableSchema(_queryEngine.Results, resultsOutput);
        }

        /// <summary>
        /// Copies the schema of the results to the specified schema output table.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dest"></param>
        public static void CopyTableSchema(DataTable source, DataTable dest)
        {
            if (source == null || dest == null)
            {
                throw new ArgumentNullException();
            }

            // Rows are cleared before columns because DataTable does not allow removing columns
            // while rows still use them.
            dest.Clear();
            dest.Columns.Clear();
            // Accepting changes leaves the emptied table with no pending deletions before the new
            // schema is loaded.
            dest.AcceptChanges();

            dest.TableName = source.TableName;

            using (var stream = new MemoryStream())
            {
                source.WriteXmlSchema(stream);
                // The stream must be rewound after writing or ReadXmlSchema would start at the end
                // and read nothing.
                stream.Position = 0;
                dest.ReadXmlSchema(stream);
            }

            dest.AcceptChanges();
        }

        /// <summary>
        /// Copies the table and table schema from one DataTable to another.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dest"></param>
        public static void CopyTableAndSchema(DataTable source, DataTable dest)
        {
            if (source == null || dest == null)
            {
                throw new ArgumentNullException();
            }

            dest.Clear();
            dest.Columns.Clear();
            // ReadXml loads only a table of the same name.
            dest.TableName = source.TableName;

            using (var ms = new MemoryStream())
            {
                // Character checking is disabled so values holding characters that are invalid in
                // XML can still be written instead of failing the copy.
                var xmlSettings = new XmlWriterSettings {
                    CheckCharacters = false,
                    Encoding = System.Text.Encoding.UTF8
                };

                using (XmlWriter writer = XmlWriter.Create(ms, xmlSettings))
                {
                    // The schema is written inline with the data so ReadXml can rebuild the
                    // columns in the emptied destination table.
                    source.WriteXml(writer, XmlWriteMode.WriteSchema);
                }

                // Rewinds past the writer's output; the writer is disposed first so all buffered
                // output is flushed into the stream.
                ms.Position = 0;
                dest.ReadXml(ms);
            }

            // Rows loaded by ReadXml are marked unchanged so the copy looks freshly loaded rather
            // than newly added.
            dest.AcceptChanges();
        }

        #endregion

        #region IEnumerator implementation

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns></returns>
        public override System.Collections.IEnumerator GetEnumerator()
        {
            // The reader is its own enumerator, so enumerating it moves the same cursor that Read
            // uses and does not start a separate pass.
            return this;
        }

        /// <summary>
        /// Gets the current element in the collection.
        /// </summary>
        public object Current
        {
            get
            {
                if (HasRows)
                {
                    // Each element is the raw value array of the current row; it is null when no
                    // row is current even though results exist.
                    return _queryEngine.CurrentResult?.ItemArray;
                }

                // Guarding against 'index out of bounds', this is not part of the DataReader class
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        /// <returns></returns>
        public bool MoveNext()
        {
            return Read();
        }

        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            // Before the first row, so the next MoveNext reads the first row again.
            _queryEngine.Rewind();
        }

        #endregion

        /// <summary>
        /// Gets the value of the specified column and converts it to the type specified by the type parameter.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ordinal"></param>
        /// <returns></returns>
        private T GetTypedValue<T>(int ordinal)
        {
            if (_queryEngine.CurrentResult == null)
            {
                throw new InvalidOperationException(Resources.DataReaderInvalidStateText);
            }

            // Field<T> performs a direct cast, so a column whose stored type differs from T throws
            // InvalidCastException instead of being converted.
            return _queryEngine.CurrentResult.Field<T>(ordinal);
        }

        /// <summary>
        /// Copies bytes / string `length` from `ordinal` column (starting at `dataOffset`) into `buffer` array
        /// (starting at `bufferOffset`).
        /// </summary>
        /// <typeparam name="T">Array type (`byte` for bytes copying, `char` for symbols copying).</typeparam>
        /// <param name="ordinal">Column ordinal.</param>
        /// <param name="dataOffset">Start copying from.</param>
        /// <param name="buffer">Destination array.</param>
        /// <param name="bufferOffset">Start copying from.</param>
        /// <param name="length">Length of array of array to copy.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private long CopyTypedArray<T>(int ordinal, long dataOffset, T[] buffer, int bufferOffset, int length)
        {
            // Byte and char copies both expect the column to hold a whole array of that element
            // type, except that a text column gives its characters.
            var source = GetValue(ordinal) is string text && text.ToCharArray() is T[] chars ? chars : GetTypedValue<T[]>(ordinal);
            if (source == null)
            {
                // A null column value copies nothing and reports 0 instead of failing.
                return 0;
            }

            // With no buffer, the length of the whole value is given.
            if (buffer == null)
            {
                return source.Length;
            }

            // Only offsets past the end are rejected, so a read at the end gives 0; negative offsets
            // are not checked here and would fail on the array access.
            if (dataOffset > source.Length)
            {
                throw new ArgumentException();
            }

            if (bufferOffset >= buffer.Length)
            {
                throw new ArgumentException();
            }

            long result = 0;
            // Copying stops at whichever runs out first: destination space, source data or the
            // requested length. For a 10-element source read from offset 8 into a large buffer
            // with length 5, 2 elements are copied.
            while (bufferOffset + result < buffer.Length && dataOffset + result < source.Length && result < length)
            {
                buffer[bufferOffset + result] = source[dataOffset + result];
                result++;
            }

            return result;
        }

        #region Data members

        private static Framework.Logging.Log _logger = new Framework.Logging.Log();

        #endregion
    }
}
