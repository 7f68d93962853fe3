/*
 * Reads the fixed header and the file-name table of a BA2 archive. ReadHeader takes the first 24
 * bytes, little-endian: 4 magic characters, a 32-bit version, 4 type characters, a 32-bit file
 * count and a 64-bit name-table offset. ValidateAndReadHeader adds the SecurityGuard path call, an
 * existence check and the magic check, and reports every failure as Ba2CorruptedException.
 * ReadFileNames validates first, then seeks to the table and reads length-prefixed UTF-8 names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelreRio.Core.Services
{
    /// <summary>
    /// IsValid checks only the magic, exactly and with case, against "BTDX"; Version, Type and
    /// FileCount are not checked.
    /// </summary>
    public class Ba2Header
    {
        public string Magic { get; set; } = string.Empty;
        public uint Version { get; set; }
        public string Type { get; set; } = string.Empty;
        public uint FileCount { get; set; }
        public ulong NameTableOffset { get; set; }
        public bool IsValid => Magic == "BTDX";
    }

    public class Ba2ArchiveService
    {
        public static Ba2Header ValidateAndReadHeader(string ba2FilePath)
        {
            SecurityGuard.SanitizePath(ba2FilePath);
            if (!File.Exists(ba2FilePath))
            {
                throw new FileNotFoundException("BA2 archive file not found.", ba2FilePath);
            }

            try
            {
                var header = ReadHeader(ba2FilePath);
                if (!header.IsValid)
                {
                    throw new Exceptions.Ba2CorruptedException(ba2FilePath, $"Invalid BA2 magic header '{header.Magic}'. Expected 'BTDX'.");
                }
                return header;
            }
            catch (Exceptions.Ba2CorruptedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exceptions.Ba2CorruptedException(ba2FilePath, $"Failed to read BA2 header: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A missing file, or one shorter than 24 bytes (4+4+4+4+8), returns an empty header whose
        /// blank Magic makes IsValid false; it does not throw.
        /// </summary>
        public static Ba2Header ReadHeader(string ba2FilePath)
        {
            var header = new Ba2Header();
            if (!File.Exists(ba2FilePath))
            {
                return header;
            }

            try
            {
                using var fs = new FileStream(ba2FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // ASCII makes ReadChars take one byte per character for the magic and type fields;
                // BinaryReader reads the integers little-endian.
                using var br = new BinaryReader(fs, Encoding.ASCII);

                if (fs.Length < 24)
                {
                    return header;
                }

                var magicBytes = br.ReadChars(4);
                header.Magic = new string(magicBytes);

                header.Version = br.ReadUInt32();

                var typeBytes = br.ReadChars(4);
                header.Type = new string(typeBytes);

                header.FileCount = br.ReadUInt32();

                header.NameTableOffset = br.ReadUInt64();
            }
            catch (Exception ex)
            {
                throw new Exceptions.Ba2CorruptedException(ba2FilePath, $"Error reading BA2 header from '{ba2FilePath}'", ex);
            }

            return header;
        }

        /// <summary>
        /// Returns an empty list when the name-table offset is 0, or when it lies at or past the
        /// end of the file.
        /// </summary>
        public static List<string> ReadFileNames(string ba2FilePath)
        {
            var fileNames = new List<string>();
            var header = ValidateAndReadHeader(ba2FilePath);
            if (!header.IsValid || header.NameTableOffset == 0)
            {
                return fileNames;
            }

            try
            {
                using var fs = new FileStream(ba2FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var br = new BinaryReader(fs, Encoding.ASCII);

                if (fs.Length <= (long)header.NameTableOffset)
                {
                    return fileNames;
                }

                fs.Seek((long)header.NameTableOffset, SeekOrigin.Begin);

                // Each entry is a 16-bit length followed by that many bytes; a length of 5
                // followed by "a.nif" yields one name. A truncated table stops the loop and keeps
                // the names read so far.
                for (int i = 0; i < header.FileCount; i++)
                {
                    if (fs.Position + 2 > fs.Length) break;

                    ushort nameLength = br.ReadUInt16();
                    if (fs.Position + nameLength > fs.Length) break;

                    var nameBytes = br.ReadBytes(nameLength);
                    string fileName = Encoding.UTF8.GetString(nameBytes);
                    fileNames.Add(fileName);
                }
            }
            catch (Exception ex) when (!(ex is Exceptions.Ba2CorruptedException))
            {
                // Errors inside the table read are wrapped with the archive path; a
                // Ba2CorruptedException passes through unchanged.
                throw new Exceptions.Ba2CorruptedException(ba2FilePath, $"Failed to read file name table from BA2 archive '{ba2FilePath}'.", ex);
            }

            return fileNames;
        }

        public static string ValidateExtractionPath(string outputDirectory, string entryFileName)
        {
            return SecurityGuard.EnsureSafePath(outputDirectory, entryFileName);
        }
    }
}
