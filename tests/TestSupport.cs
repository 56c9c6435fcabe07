using System;
using System.IO;

namespace Seagull.Data.DataBuilder.Tests
{
    /// <summary>
    /// Places for the files the tests make.
    /// </summary>
    internal static class TestFolder
    {
        // A new empty folder under the temporary folder.
        internal static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Tests that act as documents of the label program: each opens its own owner, so the
    /// process-wide caches of other tests stay apart, and the owner is put back afterwards.
    /// </summary>
    public abstract class DocumentOwnerTests : IDisposable
    {
        protected readonly DataBuilderDatabaseService _service = DataBuilderDatabaseService.Instance;
        private readonly IntPtr _savedOwner = DataBuilderDatabaseService.Instance.DocumentOwnerId;

        public void Dispose()
        {
            _service.DocumentOwnerId = _savedOwner;
        }

        protected static IntPtr NewOwner()
        {
            return new IntPtr((Guid.NewGuid().GetHashCode() & 0x3FFFFFFF) | 0x1000);
        }

        protected void OpenDocument()
        {
            _service.DocumentOwnerId = NewOwner();
        }
    }
}
