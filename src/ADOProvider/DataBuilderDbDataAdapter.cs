/*
 * Fills DataSets and DataTables from DataBuilder queries. Fill(DataSet) and FillSchema run
 * SelectCommand themselves. The protected Fill overloads receive a command from DbDataAdapter,
 * require it to be a DataBuilderDbCommand, execute it with the caller's behavior and pass the
 * resulting DataBuilderDbDataReader to FillInternal. FillInternal copies the result columns onto
 * the target table, then reads rows in order, skipping up to startRecord and stopping after
 * maxRecords. Every Fill overload and FillSchema throws InvalidOperationException when
 * SelectCommand is null, even where the command argument is what gets executed.
 */
using Seagull.Data.DataBuilder.Properties;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    public class DataBuilderDbDataAdapter : DbDataAdapter
    {
        /// <summary>
        /// See <see cref="DbDataAdapter.Fill"/>.
        /// </summary>
        public override int Fill(DataSet theDataSet)
        {
            if (theDataSet == null)
            {
                throw new ArgumentNullException();
            }

            if (SelectCommand == null)
            {
                throw new InvalidOperationException(Resources.DataAdapterNullSelect);
            }

            // The table starts empty and is filled through the Fill(DataTable, IDbCommand,
            // CommandBehavior) override below.
            DataTable dataTable = new DataTable();
            // This will always fill the entire table
            Fill(dataTable, SelectCommand, CommandBehavior.Default);

            // DataTableCollection.Add rejects a duplicate name, so an existing table of the same
            // name is dropped and replaced by the new result.
            if (theDataSet.Tables.Contains(dataTable.TableName))
            {
                theDataSet.Tables.Remove(dataTable.TableName);
            }

            theDataSet.Tables.Add(dataTable);
            theDataSet.AcceptChanges();

            return dataTable.Rows.Count;
        }

        /// <summary>
        /// See <see cref="DbDataAdapter.FillSchema"/>.
        /// </summary>
        public override DataTable?[] FillSchema(DataSet theDataSet, SchemaType schemaType)
        {
            if (SelectCommand == null)
            {
                throw new InvalidOperationException(Resources.DataAdapterNullSelect);
            }

            // Holds one slot, left null when the reader is not a DataBuilderDbDataReader or has no
            // schema table.
            DataTable?[] tables = new DataTable[1];

            // SchemaOnly makes the command skip loading table rows, so only the schema is fetched.
            using (IDataReader dataReader = SelectCommand.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                if (dataReader is DataBuilderDbDataReader dataBuilderReader)
                {
                    DataTable? tableSchema = dataBuilderReader.GetSchemaTable();

                    if (tableSchema != null)
                    {
                        // A copy is added so the DataSet owns a separate table rather than the
                        // object the reader returned.
                        tables[0] = tableSchema.Copy();
                        theDataSet.Tables.Add(tables[0]);
                        theDataSet.AcceptChanges();
                    }
                }

                dataReader.Close();
            }

            return tables;
        }

        /// <summary>
        /// See <see cref="DbDataAdapter.Fill(DataTable[], int, int, IDbCommand, CommandBehavior)"/>.
        /// </summary>
        protected override int Fill(DataTable?[] dataTables, int startRecord, int maxRecords, IDbCommand command, CommandBehavior behavior)
        {
            if ((dataTables == null) || (dataTables.Length == 0))
            {
                throw new ArgumentException();
            }

            if ((startRecord < 0) || (maxRecords < 0))
            {
                throw new ArgumentException();
            }

            if (SelectCommand == null)
            {
                throw new InvalidOperationException(Resources.DataAdapterNullSelect);
            }

            if (command is not DataBuilderDbCommand dataBuilderCommand)
            {
                throw new ArgumentException();
            }

            // Only the first non-null table in the array is filled; the rest are left untouched.
            DataTable? dataTable = dataTables.FirstOrDefault(t => t != null);

            if (dataTable == null)
            {
                throw new ArgumentNullException();
            }

            // The command argument is what executes here, not SelectCommand; a reader of another
            // type yields 0 rows filled.
            using (IDataReader dataReader = dataBuilderCommand.ExecuteReader(behavior))
            {
                if (dataReader is DataBuilderDbDataReader dataBuilderReader)
                {
                    int retVal = FillInternal(dataTable, dataBuilderReader, startRecord, maxRecords);

                    dataReader.Close();

                    return retVal;
                }
            }
            return 0;
        }

        /// <summary>
        /// See <see cref="DbDataAdapter.Fill(DataTable, IDataReader)"/>.
        /// </summary>
        protected override int Fill(DataTable outputTable, IDataReader dataReader)
        {
            if (SelectCommand == null)
            {
                throw new InvalidOperationException(Resources.DataAdapterNullSelect);
            }

            // FillInternal throws ArgumentException for any reader that is not a
            // DataBuilderDbDataReader.
            return FillInternal(outputTable, dataReader);
        }

        /// <summary>
        /// See <see cref="DbDataAdapter.Fill(DataTable, IDbCommand, CommandBehavior)"/>.
        /// </summary>
        protected override int Fill(DataTable outputTable, IDbCommand command, CommandBehavior behavior)
        {
            if (SelectCommand == null)
            {
                throw new InvalidOperationException(Resources.DataAdapterNullSelect);
            }

            if ((outputTable == null) || (command == null))
            {
                throw new ArgumentNullException();
            }

            if (command is not DataBuilderDbCommand dataBuilderCommand)
            {
                throw new ArgumentException();
            }

            int retVal = 0;

            // A reader of another type leaves retVal at 0 and fills nothing.
            using (IDataReader dataReader = dataBuilderCommand.ExecuteReader(behavior))
            {
                if (dataReader is DataBuilderDbDataReader dataBuilderReader)
                {
                    retVal = FillInternal(outputTable, dataBuilderReader);
                    dataReader.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Fills the internal.
        /// </summary>
        /// <param name="outputTable">The output table.</param>
        /// <param name="dataReader">The data reader.</param>
        /// <param name="startRecord">The start record.</param>
        /// <param name="maxRecords">The maximum records.</param>
        /// <returns>The number of rows filled.</returns>
        /// <exception cref="ArgumentException">Thrown when the data reader is not a valid instance.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the output table is null.</exception>
        protected int FillInternal(DataTable outputTable, IDataReader dataReader, int startRecord = 0, int maxRecords = int.MaxValue)
        {
            if (dataReader is not DataBuilderDbDataReader dataBuilderReader)
            {
                throw new ArgumentException();
            }

            if (outputTable == null)
            {
                throw new ArgumentNullException();
            }

            // A zero maxRecords is read as no limit.
            if (maxRecords == 0)
            {
                maxRecords = int.MaxValue;
            }

            // Columns are set up before any row, so NewRow below yields an ItemArray with one slot
            // per result column, and GetValues fills those slots by position.
            dataBuilderReader.CopyResultsSchema(outputTable);
            int recordCount = 0;
            int resultCount = 0;

            // Example: startRecord 2 and maxRecords 3 over 10 rows reads rows 0 and 1 without
            // adding them, adds rows 2, 3 and 4, and stops with resultCount 3 before reading row
            // 5.
            while (resultCount < maxRecords)
            {
                if (!dataReader.Read())
                {
                    break;
                }

                if (recordCount >= startRecord)
                {
                    DataRow dataRow = outputTable.NewRow();
                    // ItemArray returns a copy, so the filled array must be assigned back for the
                    // row to hold the values.
                    object[] values = dataRow.ItemArray;
                    dataReader.GetValues(values);
                    dataRow.ItemArray = values;

                    outputTable.Rows.Add(dataRow);

                    resultCount++;
                }

                recordCount++;
            }

            // Marks the added rows, and any earlier pending change in the table, as unchanged, so
            // an Update would not send them as inserts.
            outputTable.AcceptChanges();

            // Returns the number of rows added by this call.
            return resultCount;
        }
    }
}
