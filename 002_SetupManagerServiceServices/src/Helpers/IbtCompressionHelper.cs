using System;
using System.IO;
using ZstdSharp;

namespace SetupManagerService.Helpers
{
    public static class IbtCompressionHelper
    {
        /// <summary>
        /// Compresses the file with Zstandard at the given level into a temporary .zst file and
        /// returns its path; the caller deletes it.
        /// </summary>
        public static string CompressToZstd(string path, int compressionLevel)
        {
            var compressedPath = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(path)}_{Guid.NewGuid():N}.zst");

            using var input = File.OpenRead(path);
            using var output = File.Create(compressedPath);
            using var compressor = new CompressionStream(output, compressionLevel);
            input.CopyTo(compressor);

            return compressedPath;
        }
    }
}
