using System;
using System.IO;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// A test with a fresh temporary folder, deleted after it
    /// </summary>
    public abstract class TemporaryFolderTest : IDisposable
    {
        /// <summary>
        /// Fresh temporary folder of this test
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Delete the temporary folder
        /// </summary>
        public void Dispose() {
            // A test that never writes leaves no folder, and Directory.Delete throws on a missing
            // one. xUnit calls Dispose after each test.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, recursive: true);
        }
    }
}
