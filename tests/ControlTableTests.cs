/*
 * Checks how form controls keep their data as tables in the current document's format cache.
 * ControlXml builds the XML a control supplies, and InitializeFormControlDatabaseCache adds or
 * replaces a table named after the control, which rename, remove and read-back then work on. A
 * cache must first come from InitializeFormatDatabaseCache after OpenDocument. Without a cache, or
 * for a missing table, these calls change nothing and return false or null.
 */
using System;
using System.Data;
using System.Xml;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class ControlTableTests : DocumentOwnerTests
    {
        /// <summary>
        /// Builds a DataSet named NewDataSet with one table called Anything, holding Name as string
        /// and Qty as int, with one row per name and Qty 1. The service stores the table under the
        /// control's name, not as Anything.
        /// </summary>
        internal static string ControlXml(params string[] names)
        {
            var dataSet = new DataSet("NewDataSet");
            DataTable table = dataSet.Tables.Add("Anything");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Qty", typeof(int));
            foreach (string name in names)
            {
                table.Rows.Add(name, 1);
            }
            return DataBuilderDatabaseService.DataSetToXml(dataSet);
        }

        [Fact]
        public void AFormControlKeepsItsTableInTheFormatCache()
        {
            OpenDocument();
            Assert.True(_service.InitializeFormatDatabaseCache(null, BtDataSetStorageVersions.Final));
            _service.InitializeFormControlDatabaseCache("Control1", ControlXml("Bolt", "Nut"));
            // Adding a control table marks the cache as updated.
            Assert.True(_service.GetCacheUpdatedForFormat());

            Assert.True(_service.RenameControl("Control1", "Control2"));
            // Read-back returns XML, which is turned into a DataSet here to check that the renamed
            // table keeps both rows and the int type of Qty.
            DataSet back = DataBuilderDatabaseService.XmlToDataSet(_service.GetControlDataAsXml("Control2"));
            Assert.Equal("Control2", back.Tables[0].TableName);
            Assert.Equal(2, back.Tables[0].Rows.Count);
            Assert.Equal(typeof(int), back.Tables[0].Columns["Qty"].DataType);

            Assert.True(_service.RemoveControl("Control2"));
            // Once the control is removed, its data getter returns null.
            Assert.Null(_service.GetControlDataAsXml("Control2"));
        }

        [Fact]
        public void ControlXmlLeavesOutTheFormatNamespaceAndTheTableIsMarkedAsAControl()
        {
            OpenDocument();
            // The format gets its own namespace and is serialized to bytes that seed the cache, so
            // the namespace carries into the cache.
            var format = new BtDataSet { Namespace = "urn:format" };
            new BtDataSetAdapter(format).CreateTable("Parts").Columns.Add("Name", typeof(string));
            byte[] bytes = BtDataSetFormatSerializer.SerializeToBytes(format, BtDataSetStorageVersions.Final);
            Assert.True(_service.InitializeFormatDatabaseCache(bytes, BtDataSetStorageVersions.Final));

            _service.InitializeFormControlDatabaseCache("Control1", ControlXml("Bolt"));
            BtDataSet cache = _service.GetCacheForFormat();
            // The table's properties flag it as a control.
            Assert.Equal(true, cache.GetTableProperties("Control1")[BtDataSet.TableIsControlColumn]);
            // The control's XML leaves out the format namespace even though the cached table
            // carries it.
            Assert.DoesNotContain("urn:format", _service.GetControlDataAsXml("Control1"));
            Assert.Equal("urn:format", cache.Tables["Control1"].Namespace);

            Assert.True(_service.RenameControl("Control1", "Control3"));
            // The rename moves the table properties to the new name and leaves none under the old
            // one.
            Assert.NotNull(cache.GetTableProperties("Control3"));
            Assert.Null(cache.GetTableProperties("Control1"));
        }

        [Fact]
        public void InitializingAControlAgainReplacesItsTableAndBlankXmlLeavesNone()
        {
            OpenDocument();
            _service.InitializeFormatDatabaseCache(null, BtDataSetStorageVersions.Final);
            _service.InitializeFormControlDatabaseCache("Control1", ControlXml("Bolt", "Nut"));
            // A second call for the same control replaces its table, so only the Washer row
            // remains.
            _service.InitializeFormControlDatabaseCache("Control1", ControlXml("Washer"));
            Assert.Equal("Washer", _service.GetCacheForFormat().Tables["Control1"].Rows[0]["Name"]);
            Assert.Single(_service.GetCacheForFormat().Tables["Control1"].Rows);

            // Blank XML removes the control's table and adds no new one.
            _service.InitializeFormControlDatabaseCache("Control1", " ");
            Assert.False(_service.GetCacheForFormat().Tables.Contains("Control1"));
        }

        [Fact]
        public void ControlCallsWithoutACacheOrTableChangeNothing()
        {
            // No cache initialized for the document.
            OpenDocument();
            _service.InitializeFormControlDatabaseCache("Control1", ControlXml("Bolt"));
            // With no cache the status is Error, and none of the control calls below find a table.
            Assert.Equal(EmbeddedDbStatus.Error, _service.GetCacheStatusForFormat());
            Assert.False(_service.RemoveControl("Control1"));
            Assert.False(_service.RenameControl("Control1", "Control2"));
            Assert.Null(_service.GetControlDataAsXml("Control1"));

            // A new cache that was never prepared.
            _service.InitializeFormatDatabaseCache(new byte[0], BtDataSetStorageVersions.Final);
            // An empty byte array gives a cache with status New, and control calls on it still
            // fail.
            Assert.False(_service.RemoveControl("Control1"));
            Assert.False(_service.RenameControl("Control1", "Control2"));
            Assert.Null(_service.GetControlDataAsXml("Control1"));
            Assert.Equal(EmbeddedDbStatus.New, _service.GetCacheStatusForFormat());

            // Missing tables and names already taken.
            _service.InitializeFormControlDatabaseCache("Control1", ControlXml("Bolt"));
            _service.InitializeFormControlDatabaseCache("Control2", ControlXml("Nut"));
            // A rename fails both when the source is missing and when the target name belongs to
            // another control.
            Assert.False(_service.RenameControl("Missing", "Control3"));
            Assert.False(_service.RenameControl("Control1", "Control2"));
            Assert.False(_service.RemoveControl("Missing"));
            Assert.Null(_service.GetControlDataAsXml("Missing"));
        }

        [Fact]
        public void XmlAndDataSetConvertBothWays()
        {
            // Blank XML and a null DataSet give null instead of throwing. Malformed XML and XML
            // with a DTD both throw XmlException.
            Assert.Null(DataBuilderDatabaseService.XmlToDataSet(" "));
            Assert.Null(DataBuilderDatabaseService.DataSetToXml(null));
            Assert.Throws<XmlException>(() => DataBuilderDatabaseService.XmlToDataSet("<NewDataSet"));
            Assert.Throws<XmlException>(() => DataBuilderDatabaseService.XmlToDataSet("<!DOCTYPE a [<!ENTITY e 'x'>]><a>&e;</a>"));

            // The round trip keeps the int type of Qty and the order of the rows.
            DataTable table = DataBuilderDatabaseService.XmlToDataSet(ControlXml("Bolt", "Nut")).Tables["Anything"];
            Assert.Equal(typeof(int), table.Columns["Qty"].DataType);
            Assert.Equal("Nut", table.Rows[1]["Name"]);
        }
    }
}
