/*
 * Builds an in-memory ZIP archive holding a single entry, from a string or a byte array, and
 * returns the archive's bytes.
 */
using System.IO;
using System.IO.Compression;

namespace mScope.Process
{
    public static class Compressor
    {
        public static byte[] ZIP(string source, string entryName)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen true keeps ms usable after the archive is disposed; the archive writes
                // its central directory on disposal, which is why ToArray runs only after this
                // block closes.
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    using (var fs = archive.CreateEntry(entryName).Open())
                    {
                        // A StreamWriter given no encoding writes UTF-8 without a byte order mark.
                        using (var writer = new StreamWriter(fs))
                        {
                            writer.Write(source);
                        }

                    }

                }
                return ms.ToArray();
            }
        }
        public static byte[] ZIP(byte[] source, string entryName)
        {
            using (var ms = new MemoryStream())
            {
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    using (var fs = archive.CreateEntry(entryName).Open())
                    {
                        using (MemoryStream stream = new MemoryStream(source))
                            stream.WriteTo(fs);
                    }

                }
                return ms.ToArray();
            }
        }
    }
}
