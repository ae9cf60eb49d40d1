using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using App;
using Core;

namespace Example
{
    /// <summary>
    /// The carving part of the example: names the format of a listed file from its first bytes,
    /// and scans a raw image sector by sector for files that the enabled carvers recognise,
    /// carving each one out with its thumbnail, as a recovery window would.
    /// </summary>
    static class Carving
    {
        /// <summary>
        /// The format named by the first registered carver that recognises the bytes, or null; a
        /// format that is not enabled is passed over.
        /// </summary>
        public static FormatDefinition Detect(byte[] bytes, DiskStream disk, long offset)
        {
            foreach (Carver carver in CarverRegistry.Carvers())
            {
                FormatDefinition format = carver.Detect(bytes, disk, offset);
                if (format != null && format.isEnabled)
                {
                    return format;
                }
            }
            return null;
        }

        /// <summary>
        /// The name of a listed file's format, found from its first sector as the file list's
        /// thumbnails are.
        /// </summary>
        public static string Identify(FileSystemBase volume, Record record, int sectorSize)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                volume.Extract(record, stream, (ulong)sectorSize);
                byte[] header = new byte[sectorSize];
                stream.Seek(0, SeekOrigin.Begin);
                stream.Read(header, 0, sectorSize);
                FormatDefinition format = Detect(header, null, 0);
                return format == null ? "unknown" : format.Name();
            }
        }

        /// <summary>
        /// Walks the disk's sectors. Where a carver recognises a sector, the file is carved from
        /// there, written into the output folder under its offset and the carver's file name,
        /// its thumbnail beside it, and the walk goes on after the carved length.
        /// </summary>
        public static int Scan(DiskStream disk, string output)
        {
            int sectorSize = disk.SectorSize();
            byte[] sector = new byte[sectorSize];
            int carved = 0;
            long offset = 0;
            while (offset + sectorSize <= disk.Length())
            {
                long next = offset + sectorSize;
                try
                {
                    disk.Seek(offset);
                    disk.Read(sector, 0, sectorSize);
                    FormatDefinition format = Detect(sector, disk, offset);
                    if (format != null)
                    {
                        // A format whose signature lies inside the file (an ISO image's volume
                        // descriptor) gives the signature's offset as its priority; the file starts
                        // that far before the sector.
                        RecordSnapshot record = new RecordSnapshot(format, offset - format.Priority());
                        format.carver.Carve(disk, record);
                        if (record.FileSize <= 0)
                        {
                            Console.WriteLine("recognised: " + format.Name() + " at " + record.Id + ", but Carve measured no length");
                        }
                        else
                        {
                            string path = Path.Combine(output, record.Id + "-" + Utilities.SanitizeFileName(format.carver.GetFileName(disk, record)));
                            using (FileStream file = File.Create(path))
                            {
                                Carver.WriteRange(disk, record, file, record.FileSize);
                            }
                            carved++;
                            Console.WriteLine("carved: " + format.Name() + " at " + record.Id + ", " + record.FileSize + " bytes -> " + path);
                            Thumbnail(disk, record, path + ".png");
                            next = Math.Max(next, record.Id + (record.FileSize + sectorSize - 1) / sectorSize * sectorSize);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("failed at " + offset + ": " + e.GetType().Name + ": " + e.Message);
                }
                offset = next;
            }
            disk.Close();
            Console.WriteLine(carved + " files carved");
            return 0;
        }

        /// <summary>
        /// Asks the carver for the carved file's thumbnail, text and metadata, prints them and
        /// saves the thumbnail.
        /// </summary>
        static void Thumbnail(DiskStream disk, RecordSnapshot record, string path)
        {
            Image thumbnail = null;
            string text = null;
            ExtractStatus status = ExtractStatus.None;
            MetadataSink metadata = new MetadataSink();
            // A bitmap may read its source stream for as long as it lives, so the stream stays
            // open until the thumbnail is saved.
            using (SliceStream stream = new SliceStream(disk, record.Id, record.FileSize))
            {
                record.Owner.carver.Extract(stream, ref thumbnail, ref text, ref status, metadata, true);
                Console.WriteLine("  status " + status + (thumbnail == null ? ", no thumbnail" : ", thumbnail " + thumbnail.Width + "x" + thumbnail.Height + " -> " + path)
                    + (text == null ? "" : ", text: " + text.Length + " chars"));
                foreach (MetadataSink.ReportEntry entry in metadata.Entries())
                {
                    Console.WriteLine("  " + entry.Key() + ": " + entry.Value());
                }
                if (thumbnail != null)
                {
                    thumbnail.Save(path, ImageFormat.Png);
                }
            }
        }
    }
}
