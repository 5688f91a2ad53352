#if (WINDOWS_UWP || ANDROID || IOS)
#else
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Helper class for generating device information
    /// </summary>
    public static class Device
    {
        /// <summary>
        /// DLL to retrieve hardware specific information
        /// </summary>
        /// <param name="RootPathName">Root path</param>
        /// <param name="VolumeNameBuffer">Volumne Name</param>
        /// <param name="VolumeNameSize">Volumn name size</param>
        /// <param name="VolumeSerialNumber">Volume serial number</param>
        /// <param name="MaximumComponentLength">Maximum component length</param>
        /// <param name="FileSystemFlags">File system flags</param>
        /// <param name="FileSystemNameBuffer">File system name buffer</param>
        /// <param name="FileSystemNameSize">File system name size</param>
        /// <returns>Status</returns>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string RootPathName,
            StringBuilder VolumeNameBuffer,
            int VolumeNameSize,
            out uint VolumeSerialNumber,
            out uint MaximumComponentLength,
            out FileSystemFeature FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            int FileSystemNameSize);

        public static string GetUniqueIdentifier() {
            try {
                if (GetVolumeInformation(System.IO.Path.GetPathRoot(Environment.SystemDirectory), null, 0, out uint serNum, out uint maxLength, out FileSystemFeature flags, null, 0))
                    return serNum.ToString();
                else
                    return null;
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Flags
        /// </summary>
        [Flags]
        private enum FileSystemFeature : uint {
            /// <summary>
            /// The file system supports case-sensitive file names.
            /// </summary>
            CaseSensitiveSearch = 1,

            /// <summary>
            /// The file system preserves the case of file names when it places a name on disk.
            /// </summary>
            CasePreservedNames = 2,

            /// <summary>
            /// The file system supports Unicode in file names as they appear on disk.
            /// </summary>
            UnicodeOnDisk = 4,

            /// <summary>
            /// The file system preserves and enforces access control lists (ACL).
            /// </summary>
            PersistentACLS = 8,

            /// <summary>
            /// The file system supports file-based compression.
            /// </summary>
            FileCompression = 0x10,

            /// <summary>
            /// The file system supports disk quotas.
            /// </summary>
            VolumeQuotas = 0x20,

            /// <summary>
            /// The file system supports sparse files.
            /// </summary>
            SupportsSparseFiles = 0x40,

            /// <summary>
            /// The file system supports re-parse points.
            /// </summary>
            SupportsReparsePoints = 0x80,

            /// <summary>
            /// The specified volume is a compressed volume, for example, a DoubleSpace volume.
            /// </summary>
            VolumeIsCompressed = 0x8000,

            /// <summary>
            /// The file system supports object identifiers.
            /// </summary>
            SupportsObjectIDs = 0x00010000,

            /// <summary>
            /// The file system supports the Encrypted File System (EFS).
            /// </summary>
            SupportsEncryption = 0x00020000,

            /// <summary>
            /// The file system supports named streams.
            /// </summary>
            NamedStreams = 0x00040000,

            /// <summary>
            /// The specified volume is read-only.
            /// </summary>
            ReadOnlyVolume = 0x00080000,

            /// <summary>
            /// The specified volume supports a single sequential write.
            /// </summary>
            SequentialWriteOnce = 0x00100000,

            /// <summary>
            /// The specified volume supports transactions.
            /// </summary>
            SupportsTransactions = 0x00200000,
        }
    }
}
#endif
