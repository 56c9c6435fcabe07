/*
 * Checks how the data builder service ties library connections and format caches to document
 * owners. Each test sets DocumentOwnerId before it loads or cleans up, and the owner in effect at
 * that call decides which libraries a cleanup drops and which cache is seen. The read-only test
 * shows that a connection keeps what it learned about its file until the connection is dropped.
 * The other tests cover the default owner, the server name derived from the LocalDB name, and the
 * refusal to detach while a process with a matching name runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Seagull.Data.DataBuilder.SqlServer;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class ConnectionTests : DocumentOwnerTests
    {
        /// <summary>
        /// Set per test class instance, and xUnit builds a new instance for each fact, so
        /// TestFolder.Create runs once per test.
        /// </summary>
        private readonly string _folder = TestFolder.Create();

        // A database file with translation libraries; their names are unique, as the service finds
        // libraries by name alone.
        private string[] CreateLibraries(string file, int count)
        {
            // The database file must exist before the libraries can be created inside it.
            Assert.True(_service.CreateDatabase(file));
            // Each name is L followed by the first 8 hex digits of a new GUID, such as L3f9a0c12,
            // so names stay distinct across tests that share the service.
            string[] names = Enumerable.Range(0, count).Select(n => "L" + Guid.NewGuid().ToString("N").Substring(0, 8)).ToArray();
            foreach (string name in names)
            {
                // Each library gets the TextTranslations usage type so it can hold phrases.
                Assert.True(_service.CreateLibrary(file, name, TableUsageTypes.TextTranslations));
            }
            return names;
        }

        /// <summary>
        /// Adds the text Hello under the given id for en-US and passes null or empty values for the
        /// rest. The bool result reports whether the write was accepted, and the read-only test
        /// depends on it.
        /// </summary>
        private bool AddPhrase(string library, string id)
        {
            return _service.AddPhrase(library, "Hello", id, "en-US", null, new List<string>(), null);
        }

        [Fact]
        public void ClosingADocumentDropsOnlyItsOwnLibraries()
        {
            string file = Path.Combine(_folder, "Phrases.btdb");
            string[] libraries = CreateLibraries(file, 2);
            IntPtr first = NewOwner(), second = NewOwner();

            _service.DocumentOwnerId = first;
            Assert.True(_service.LoadTranslationLibrary(libraries[0], file));
            _service.DocumentOwnerId = second;
            Assert.True(_service.LoadTranslationLibrary(libraries[1], file));

            // The cleanup acts on the current owner, which is the second here, so only
            // libraries[1] goes.
            _service.CleanupDocumentConnections(false);
            Assert.Null(_service.GetTranslationLibrary(libraries[1]));
            Assert.NotNull(_service.GetTranslationLibrary(libraries[0]));

            // The first owner's library stays loaded until that owner is current for its own
            // cleanup.
            _service.DocumentOwnerId = first;
            _service.CleanupDocumentConnections(false);
            Assert.Null(_service.GetTranslationLibrary(libraries[0]));
        }

        [Fact]
        public void DroppedConnectionsSeeTheFileAgainWhileKeptOnesDoNot()
        {
            string file = Path.Combine(_folder, "Phrases.btdb");
            string[] libraries = CreateLibraries(file, 4);
            IntPtr first = NewOwner(), second = NewOwner();
            _service.DocumentOwnerId = first;
            Assert.True(_service.LoadTranslationLibrary(libraries[0], file));
            _service.DocumentOwnerId = second;
            Assert.True(_service.LoadTranslationLibrary(libraries[1], file));
            // The file turns read-only after both loads, so both connections were opened while it
            // was still writable.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            try
            {
                // The second document reconnects and finds the file read-only.
                _service.CleanupDocumentConnections(false);
                // The reload opens a new connection that sees the read-only attribute, so the add
                // that follows fails.
                Assert.True(_service.LoadTranslationLibrary(libraries[1], file));
                Assert.False(AddPhrase(libraries[1], "P1"));

                // The first document keeps its connection, checked before the file turned read-only.
                _service.DocumentOwnerId = first;
                Assert.True(_service.LoadTranslationLibrary(libraries[2], file));
                // The add result is not asserted here; PhraseExists shows that the write went
                // through the first owner's existing, writable connection.
                AddPhrase(libraries[2], "P2");
                Assert.True(_service.PhraseExists(libraries[2], "P2"));

                // Cleaning up all connections keeps the libraries, but new ones connect afresh.
                _service.CleanupAllConnections(false);
                Assert.NotNull(_service.GetTranslationLibrary(libraries[0]));
                Assert.True(_service.LoadTranslationLibrary(libraries[3], file));
                Assert.False(AddPhrase(libraries[3], "P3"));
                Assert.False(_service.PhraseExists(libraries[3], "P3"));
            }
            finally
            {
                // The attribute is restored first, then each owner is made current in turn,
                // because a cleanup acts only on the current owner.
                File.SetAttributes(file, FileAttributes.Normal);
                _service.DocumentOwnerId = first;
                _service.CleanupDocumentConnections(false);
                _service.DocumentOwnerId = second;
                _service.CleanupDocumentConnections(false);
            }
        }

        [Fact]
        public void WithoutADocumentTheDefaultOwnerIsCurrentAndCachesArePerOwner()
        {
            // Zero means no document, and CurrentOwnerId then falls back to a default of 777
            // rather than zero.
            _service.DocumentOwnerId = IntPtr.Zero;
            Assert.Equal(new IntPtr(777), _service.CurrentOwnerId);

            IntPtr first = NewOwner();
            _service.DocumentOwnerId = first;
            Assert.Equal(first, _service.CurrentOwnerId);
            // A null byte array still gives the current owner a cache, and that cache's embedded
            // database name is kept for comparison.
            Assert.True(_service.InitializeFormatDatabaseCache(null, BtDataSetStorageVersions.Final));
            string name = _service.GetEmbeddedDatabaseName();

            _service.DocumentOwnerId = NewOwner();
            // A new owner has no embedded name until it builds its own cache, and that cache gets
            // a different name.
            Assert.Null(_service.GetEmbeddedDatabaseName());
            Assert.True(_service.InitializeFormatDatabaseCache(null, BtDataSetStorageVersions.Final));
            Assert.NotEqual(name, _service.GetEmbeddedDatabaseName());

            _service.DocumentOwnerId = first;
            // Switching back finds the first owner's cache unchanged.
            Assert.Equal(name, _service.GetEmbeddedDatabaseName());
        }

        [Fact]
        public void TheServerNameFollowsTheLocalDbNameUnlessSet()
        {
            // The raw name is saved and restored in finally because all tests share the service.
            string savedRaw = _service.RawServerName;
            try
            {
                _service.SetLocalDBServerName("Labels_Test");
                // The blank name leaves the earlier Labels_Test in place, and Server is built as
                // (LocalDB)\ followed by that name.
                _service.SetLocalDBServerName(" ");
                Assert.Equal(@"(LocalDB)\Labels_Test", _service.Server);

                // An explicit Server overrides the derived name, and setting it to null brings the
                // derived name back.
                _service.Server = @"host\SQLEXPRESS";
                Assert.Equal(@"host\SQLEXPRESS", _service.Server);
                _service.Server = null;
                Assert.Equal(@"(LocalDB)\Labels_Test", _service.Server);

                // SqlLocalDB.exe is not installed here.
                Assert.Equal(LocalDbConnectError.NoInterface, _service.EnsureInstanceExistence(null));
                // Both the default instance (null) and a named one report NoInterface instead of
                // throwing.
                Assert.Equal(LocalDbConnectError.NoInterface, _service.EnsureInstanceExistence("Labels_Test"));
            }
            finally
            {
                _service.SetLocalDBServerName(savedRaw);
                _service.Server = null;
            }
        }

        [Fact]
        public void DetachingIsRefusedWhileAnotherHostOrDataBuilderRuns()
        {
            // Runs twice: first with the test host's own process name, then with databuilder.
            foreach (string name in new[] { Process.GetCurrentProcess().ProcessName, "databuilder" })
            {
                // A copy of sleep under the name stands in for the other process.
                string program = Path.Combine(_folder, name);
                // The sleep copy runs for 30 seconds under the file name, so a process with that
                // name exists during the check.
                File.Copy("/bin/sleep", program);
                using (Process other = Process.Start(new ProcessStartInfo(program, "30") { UseShellExecute = false }))
                {
                    try
                    {
                        // Waits up to 5000 ms until the process list shows the child under that
                        // name, so the check below does not race the start.
                        Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName(name).Any(p => p.Id == other.Id), 5000));
                        Assert.False(DataBuilderDatabaseService.CanDetachDatabase());
                    }
                    finally
                    {
                        // The child is killed and awaited in finally, so it ends even when an
                        // assertion fails.
                        other.Kill();
                        other.WaitForExit();
                    }
                }
            }
        }
    }
}
