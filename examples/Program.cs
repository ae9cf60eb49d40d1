using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App;
using Core;

namespace Example
{
    /// <summary>
    /// Plays the part of the recovery window that would host the library: opens a disk image,
    /// finds its volumes, lists their files and writes one file's content out.
    /// Usage: Example IMAGE [OUTPUT-FOLDER]; Example carve IMAGE [OUTPUT-FOLDER] scans the image's raw
    /// sectors for files instead (see Carving); Example window IMAGE opens the recovery window.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Folders are opened this many levels deep. A folder's "." and ".." entries are told
        /// apart by hidden strings, so on some volumes they are listed as folders of their own.
        /// </summary>
        const int MaxDepth = 3;

        /// <summary>
        /// A window would stop a volume's scan from its Cancel button; this host stops it after
        /// this many seconds.
        /// </summary>
        const int ScanSeconds = 5;

        static int Main(string[] args)
        {
            bool carve = args.Length > 0 && args[0] == "carve";
            bool window = args.Length > 0 && args[0] == "window";
            args = carve || window ? args.Skip(1).ToArray() : args;
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example [carve|window] IMAGE [OUTPUT-FOLDER]");
                return 2;
            }
            // As the program's own start does, the translations come from the embedded resource.
            Localizer.Loader = () => Resources2.BinaryResource;
            string output = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
            DiskStream disk = DiskStream.Create(args[0], DiskStream.DefaultSectorSize, false) ?? new FileFormats.VolumeDevice(args[0], DiskStream.DefaultSectorSize);
            disk.Open();
            if (carve)
            {
                return Carving.Scan(disk, output);
            }
            FileSystemBase.Scan(disk);
            if (window)
            {
                System.Windows.Forms.Application.Run(new Window(disk));
            }
            else
            {
                ListVolumes(disk, output);
            }
            disk.Close();
            return 0;
        }

        /// <summary>
        /// For each volume the scan found, prints its properties, the number of files its own scan
        /// finds and its folder tree, then writes the first file of the tree out.
        /// </summary>
        static void ListVolumes(DiskStream disk, string output)
        {
            int number = 0;
            foreach (FileSystemBase volume in disk.Observers)
            {
                number++;
                Console.WriteLine("volume " + number + ": " + volume.GetType().Name + " " + volume + " at " + volume.Offset() + ", "
                    + volume.GetSize() + " bytes" + (volume.FoundByScan ? " (found by the sector scan)" : ""));
                PrintProperties("volume property", volume.WriteProperties);
                // A host follows the scan through these events; the scan asks the progress
                // handler whether to go on.
                Stopwatch clock = Stopwatch.StartNew();
                volume.Progress += (message, progress, stage) => clock.Elapsed.TotalSeconds < ScanSeconds;
                volume.FileFound += records => Console.WriteLine("  scan found " + records.Count + " files");
                volume.Reset();
                Record first = null;
                foreach (Record record in volume.ListFiles())
                {
                    Print(volume, record, 1, ref first);
                }
                if (first != null)
                {
                    string path = Path.Combine(output, number + "-" + Utilities.SanitizeFileName(first.Name));
                    using (FileStream file = File.Create(path))
                    {
                        volume.Extract(first, file, (ulong)first.FileSize);
                    }
                    Console.WriteLine("extracted: " + first.Name + " -> " + path);
                    PrintProperties("file property", sink => volume.WriteFileProperties(first, sink));
                }
            }
        }

        /// <summary>
        /// Prints a record and, for a folder, its children; the first file met that is not
        /// deleted is kept for extraction.
        /// </summary>
        static void Print(FileSystemBase volume, Record record, int depth, ref Record first)
        {
            bool folder = volume.Accepts(record);
            Console.WriteLine(new string(' ', depth * 2) + (folder ? "[" + record.Name + "]" : record.Name)
                + (folder ? "" : " " + record.FileSize + " bytes") + " " + record.Modified.ToString("yyyy-MM-dd HH:mm")
                + (record.Visible ? " (deleted)" : "") + (folder || record.FileSize == 0 ? "" : " " + Carving.Identify(volume, record, DiskStream.DefaultSectorSize)));
            if (folder && depth < MaxDepth)
            {
                volume.OnFileFound(record);
                if (record.Children != null)
                {
                    foreach (Record child in record.Children)
                    {
                        Print(volume, child, depth + 1, ref first);
                    }
                }
            }
            else if (first == null && !folder && !record.Visible && record.FileSize > 0)
            {
                first = record;
            }
        }

        /// <summary>
        /// Prints what a volume writes into a MetadataSink, one name and value a line.
        /// </summary>
        static void PrintProperties(string title, Action<MetadataSink> write)
        {
            MetadataSink sink = new MetadataSink();
            write(sink);
            foreach (MetadataSink.ReportEntry entry in sink.Entries())
            {
                Console.WriteLine("  " + title + ": " + entry.Key() + " = " + entry.Value());
            }
        }
    }
}
