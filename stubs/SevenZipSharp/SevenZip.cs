// Stand-in for the SevenZipSharp library (7-Zip wrapper, needs Windows' 7z.dll), which no package
// registry serves. It holds only the members that OpenXMLFile calls and does the zip work with the
// framework's System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SevenZip
{
    public enum OutArchiveFormat { Zip }

    public enum CompressionMethod { Default }

    public enum CompressionMode { Create }

    public enum CompressionLevel { None, Fast, Low, Normal, High, Ultra }

    public struct ArchiveFileInfo
    {
        public string FileName { get; set; }
        public ulong Size { get; set; }
        public ulong PackedSize { get; set; }
    }

    public class FileInfoEventArgs : EventArgs
    {
        public FileInfoEventArgs(ArchiveFileInfo fileInfo, byte percentDone)
        {
            FileInfo = fileInfo;
            PercentDone = percentDone;
        }

        public ArchiveFileInfo FileInfo { get; private set; }
        public byte PercentDone { get; private set; }
    }

    public class FileNameEventArgs : EventArgs
    {
        public FileNameEventArgs(byte percentDone)
        {
            PercentDone = percentDone;
        }

        public byte PercentDone { get; private set; }
    }

    /// <summary>
    /// Reads a zip archive. An exception thrown by a FileExtractionStarted handler stops the
    /// extraction before that entry is written.
    /// </summary>
    public class SevenZipExtractor : IDisposable
    {
        private ZipArchive archive;

        /// <summary>
        /// Only zip archives are read in this stub, through ZipFile.OpenRead, while the library's
        /// extractor opens any archive format that 7z.dll can read.
        /// </summary>
        public SevenZipExtractor(string archiveFullName)
        {
            archive = ZipFile.OpenRead(archiveFullName);
        }

        public event EventHandler<FileInfoEventArgs> FileExtractionStarted;

        public void ExtractArchive(string directory)
        {
            // Folder entries carry no data; the folders are made for the files below them.
            var entries = archive.Entries.Where(entry => entry.Name.Length > 0).ToList();
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var info = new ArchiveFileInfo
                {
                    FileName = entry.FullName,
                    Size = (ulong)entry.Length,
                    PackedSize = (ulong)entry.CompressedLength
                };
                FileExtractionStarted?.Invoke(this, new FileInfoEventArgs(info, (byte)(i * 100 / entries.Count)));
                string target = Path.Combine(directory, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }

    /// <summary>
    /// Writes a zip archive of a folder, with relative '/'-separated entry names and no folder
    /// entries.
    /// </summary>
    public class SevenZipCompressor
    {
        public OutArchiveFormat ArchiveFormat { get; set; }
        public CompressionMethod CompressionMethod { get; set; }
        public CompressionMode CompressionMode { get; set; }
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;

        public event EventHandler<FileNameEventArgs> FileCompressionStarted;
        public event EventHandler<EventArgs> CompressionFinished;

        /// <summary>
        /// The password argument is ignored here, and the output is always a plain zip whatever
        /// ArchiveFormat, CompressionMethod and CompressionMode hold, whereas the library encrypts
        /// with a given password and writes the format set in ArchiveFormat.
        /// </summary>
        public void CompressDirectory(string directory, string archiveName, string password, string searchPattern, bool recursion)
        {
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string[] files = Directory.GetFiles(root, searchPattern, recursion ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            string[] entryNames = files.Select(file => file.Substring(root.Length + 1).Replace('\\', '/')).ToArray();
            if (CompressionLevel == CompressionLevel.None)
            {
                WriteStored(archiveName, files, entryNames);
            }
            else
            {
                // The six levels fold into two in this stub: Fast and Low give Fastest, while
                // Normal, High and Ultra give Optimal. The library passes each level on to 7-Zip.
                var level = CompressionLevel <= CompressionLevel.Low ? System.IO.Compression.CompressionLevel.Fastest : System.IO.Compression.CompressionLevel.Optimal;
                using (var archive = ZipFile.Open(archiveName, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        FileCompressionStarted?.Invoke(this, new FileNameEventArgs((byte)(i * 100 / files.Length)));
                        archive.CreateEntryFromFile(files[i], entryNames[i], level);
                    }
                }
            }
            CompressionFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Level None stores the entries (method 0), which ZipArchive cannot do on every runtime.
        /// </summary>
        private void WriteStored(string archiveName, string[] files, string[] entryNames)
        {
            var central = new MemoryStream();
            var centralWriter = new BinaryWriter(central);
            using (var output = new BinaryWriter(File.Create(archiveName)))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    FileCompressionStarted?.Invoke(this, new FileNameEventArgs((byte)(i * 100 / files.Length)));
                    byte[] data = File.ReadAllBytes(files[i]);
                    byte[] name = Encoding.UTF8.GetBytes(entryNames[i]);
                    uint crc = Crc32(data);
                    uint offset = (uint)output.BaseStream.Position;

                    output.Write(0x04034b50u);
                    WriteEntryFields(output, crc, data.Length, name.Length);
                    output.Write((ushort)0);
                    output.Write(name);
                    output.Write(data);

                    centralWriter.Write(0x02014b50u);
                    centralWriter.Write((ushort)20);
                    WriteEntryFields(centralWriter, crc, data.Length, name.Length);
                    centralWriter.Write(new byte[12]);
                    centralWriter.Write(offset);
                    centralWriter.Write(name);
                }
                uint centralOffset = (uint)output.BaseStream.Position;
                output.Write(central.ToArray());
                output.Write(0x06054b50u);
                output.Write(0u);
                output.Write((ushort)files.Length);
                output.Write((ushort)files.Length);
                output.Write((uint)central.Length);
                output.Write(centralOffset);
                output.Write((ushort)0);
            }
        }

        /// <summary>
        /// The fields that the local header and the central directory share: version 2.0, UTF-8
        /// names, method 0 (stored), 1980-01-01 00:00, CRC, sizes and the name's length.
        /// </summary>
        private static void WriteEntryFields(BinaryWriter writer, uint crc, int size, int nameLength)
        {
            writer.Write((ushort)20);
            writer.Write((ushort)0x0800);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((ushort)0x21);
            writer.Write(crc);
            writer.Write((uint)size);
            writer.Write((uint)size);
            writer.Write((ushort)nameLength);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
