using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    /// <summary>
    /// OpenDocument starts a new document each time, so every case below works on its own cache.
    /// </summary>
    public class FormatCacheTests : DocumentOwnerTests
    {
        // String columns without MaxLength, so Mono can also write it as version Two.
        private static BtDataSet FormatDataSet()
        {
            var dataSet = new BtDataSet();
            DataTable parts = new BtDataSetAdapter(dataSet).CreateTable("Parts");
            parts.Columns.Add("Name", typeof(string));
            parts.Columns.Add("Qty", typeof(int));
            parts.Rows.Add("Bolt", 3);
            return dataSet;
        }

        [Fact]
        public void AModelOverTheFormatCacheStoresItsEditsIntoTheFormatBytes()
        {
            OpenDocument();
            byte[] bytes = BtDataSetFormatSerializer.SerializeToBytes(FormatDataSet(), BtDataSetStorageVersions.Final);
            Assert.True(_service.InitializeFormatDatabaseCache(bytes, BtDataSetStorageVersions.Final));
            Assert.True(_service.PrepareFormatDatabaseCache());
            Assert.True(_service.HasFormatDatabaseData());

            // Rows added through the model stay out of the cache and leave the updated flag false
            // until Store runs.
            using (var model = new DataBuilderDatabaseModel(_service.GetEmbeddedDatabaseName(), _service.GetCacheForFormat()))
            {
                model.Adapter.GetTable("Parts").Rows.Add("Nut", 5);
                Assert.Single(_service.GetCacheForFormat().Tables["Parts"].Rows);
                Assert.False(_service.GetCacheUpdatedForFormat());
                Assert.True(model.Store(false));
            }
            // Store(false) marks the format cache as updated.
            Assert.True(_service.GetCacheUpdatedForFormat());

            // The stored bytes hold both rows, and fetching them clears the updated flag again.
            BtDataSet stored = BtDataSetFormatSerializer.DeserializeBytes(
                _service.GetDatabaseBytesForFormat(BtDataSetStorageVersions.Final), BtDataSetStorageVersions.Final);
            Assert.Equal(new[] { "Bolt", "Nut" }, stored.Tables["Parts"].AsEnumerable().Select(r => r.Field<string>("Name")));
            Assert.False(_service.GetCacheUpdatedForFormat());
        }

        [Fact]
        public void TheCacheReadsBothStorageVersionsAndWritesEither()
        {
            // Each input version is loaded into a fresh document and then written back in both
            // versions.
            foreach (var input in new[] { BtDataSetStorageVersions.Two, BtDataSetStorageVersions.Final })
            {
                OpenDocument();
                byte[] bytes = BtDataSetFormatSerializer.SerializeToBytes(FormatDataSet(), input);
                Assert.True(_service.InitializeFormatDatabaseCache(bytes, input));
                // A second call for the same document is ignored.
                Assert.True(_service.InitializeFormatDatabaseCache(new byte[] { 1, 2, 3 }, input));
                Assert.Equal(EmbeddedDbStatus.Cached, _service.GetCacheStatusForFormat());
                Assert.Equal("Bolt", _service.GetCacheForFormat().Tables["Parts"].Rows[0]["Name"]);

                foreach (var output in new[] { BtDataSetStorageVersions.Two, BtDataSetStorageVersions.Final })
                {
                    // Qty must still be an int after either format, or the boxed comparison with 3
                    // fails.
                    BtDataSet back = BtDataSetFormatSerializer.DeserializeBytes(_service.GetDatabaseBytesForFormat(output), output);
                    Assert.Equal(3, back.Tables["Parts"].Rows[0]["Qty"]);
                }
            }
        }

        [Fact]
        public void EmptyBytesGiveANewCacheThatPrepareAndUpdateFill()
        {
            OpenDocument();
            // Empty bytes give status New with no bytes to write yet; the embedded name is
            // "DBldr#BtDb" followed by 32 hex digits.
            Assert.True(_service.InitializeFormatDatabaseCache(new byte[0], BtDataSetStorageVersions.Final));
            Assert.Equal(EmbeddedDbStatus.New, _service.GetCacheStatusForFormat());
            Assert.Null(_service.GetDatabaseBytesForFormat(BtDataSetStorageVersions.Final));
            Assert.Matches("^DBldr#BtDb[0-9a-f]{32}$", _service.GetEmbeddedDatabaseName());

            // Prepare turns New into Cached but adds no data; a second prepare keeps the same data
            // set instance.
            Assert.True(_service.PrepareFormatDatabaseCache());
            BtDataSet prepared = _service.GetCacheForFormat();
            Assert.Equal(EmbeddedDbStatus.Cached, _service.GetCacheStatusForFormat());
            Assert.False(_service.HasFormatDatabaseData());
            Assert.True(_service.PrepareFormatDatabaseCache());
            Assert.Same(prepared, _service.GetCacheForFormat());

            var adapter = new BtDataSetAdapter(FormatDataSet());
            // Update refuses null; otherwise the adapter's own data set becomes the cache, not a
            // copy of it.
            Assert.False(_service.UpdateFormatDatabaseCache(null));
            Assert.True(_service.UpdateFormatDatabaseCache(adapter));
            Assert.Same(adapter.DataSource, _service.GetCacheForFormat());
            Assert.True(_service.HasFormatDatabaseData());
            Assert.True(_service.GetCacheUpdatedForFormat());
        }

        [Fact]
        public void UnreadableBytesGiveAnEmptyCacheThatStillTakesAControlTable()
        {
            byte[] good = BtDataSetFormatSerializer.SerializeToBytes(FormatDataSet(), BtDataSetStorageVersions.Final);
            // Binary bytes that name a type a data set does not hold are not read.
            BtDataSet foreign = FormatDataSet();
            foreign.ExtendedProperties["Parts"] = new List<string> { "Bolt" };
            // Garbage binary, binary naming a foreign type, truncated XML, and valid Final bytes
            // declared as version One.
            var cases = new[]
            {
                Tuple.Create(new byte[] { 1, 2, 3 }, BtDataSetStorageVersions.Two),
                Tuple.Create(BtDataSetFormatSerializer.SerializeToBytes(foreign, BtDataSetStorageVersions.Two), BtDataSetStorageVersions.Two),
                Tuple.Create(Encoding.UTF8.GetBytes("<BtDataSet"), BtDataSetStorageVersions.Final),
                Tuple.Create(good, BtDataSetStorageVersions.One),
            };
            foreach (var bad in cases)
            {
                OpenDocument();
                // Initialization still succeeds for each of them, leaving an empty Cached data set
                // rather than an error.
                Assert.True(_service.InitializeFormatDatabaseCache(bad.Item1, bad.Item2));
                Assert.Equal(EmbeddedDbStatus.Cached, _service.GetCacheStatusForFormat());
                Assert.False(_service.HasFormatDatabaseData());
            }

            // Such a cache still takes a control table, named by the control id, and gives it back
            // as XML.
            _service.InitializeFormControlDatabaseCache("C1", ControlTableTests.ControlXml("Bolt"));
            DataSet back = DataBuilderDatabaseService.XmlToDataSet(_service.GetControlDataAsXml("C1"));
            Assert.Equal("Bolt", back.Tables["C1"].Rows[0]["Name"]);

            // A document whose cache was never initialized has none to prepare or update.
            OpenDocument();
            // Without initialization the status is Error, prepare and update fail, and name and
            // bytes are null.
            Assert.Equal(EmbeddedDbStatus.Error, _service.GetCacheStatusForFormat());
            Assert.False(_service.PrepareFormatDatabaseCache());
            Assert.False(_service.UpdateFormatDatabaseCache(new BtDataSetAdapter(FormatDataSet())));
            Assert.Null(_service.GetEmbeddedDatabaseName());
            Assert.Null(_service.GetDatabaseBytesForFormat(BtDataSetStorageVersions.Final));
        }
    }
}
