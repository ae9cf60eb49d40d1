/*
 * Parses a class-file layout from a stream to find its byte length and its class name, reading
 * big-endian fields. Detect accepts a sector whose first four bytes match a fixed signature and
 * whose version field is below 63. Carve and Extract both hand a stream to ParseClassFile.
 * ParseClassFile walks the constant table, then the interfaces, fields, methods and class
 * attributes, adding each consumed byte to fileLength. Carve keeps the length and short name in
 * the record, while Extract keeps only the full dotted name that goes into the metadata sink. Any
 * read past the end, unknown tag or oversized attribute stops parsing, leaving the length counted
 * so far.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FileFormats
{
	public class JavaClassHandler : Carver
	{
		#region Constructor

		public JavaClassHandler()
		{
		    // Registers the single format this handler reports, so Detect can return Formats()[0].
		    Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1028(), StringTable.CachedText1029()));
		}

		#endregion
		#region Generic Reader Methods

		public override FormatDefinition Detect(byte[] firstSectorBytes, DiskStream drive, long offset)
		{
			FormatDefinition retVal = null;
		    // Bytes 0–3 must equal the fixed signature, and the big-endian 16-bit value at bytes
		    // 6–7 must be below 63; any other sector gives null.
		    if (firstSectorBytes[0] == 202 && firstSectorBytes[1] == 254 && firstSectorBytes[2] == 186 && firstSectorBytes[3] == 190)
		    {
		        ushort bigEndianSignature = BitConverter.ToUInt16(firstSectorBytes, 4);
		        Utilities.ToBigEndian16(bigEndianSignature);
		        ushort bigEndianVersion = BitConverter.ToUInt16(firstSectorBytes, 6);
		        ushort version = Utilities.ToBigEndian16(bigEndianVersion);
		        if (version < 63) retVal = Formats()[0];
		    }
		    return retVal;
		}

		public override void Extract(Stream source, ref Image bmp, ref string extension, ref ExtractStatus fileType, MetadataSink fileInfo, bool carveFiles)
		{
			bmp = null;
			fileType = ExtractStatus.Other;
			
			long fileLength = 0;
			string type = StringTable.CachedText15();
			// The computed length and short name stay in locals and are discarded; only the
			// metadata written to fileInfo reaches the caller.
			ParseClassFile(source, ref fileLength, fileInfo, ref type);
		}
        #endregion

        public override void Carve(DiskStream source, RecordSnapshot file)
        {
            using (var s = new SliceStream(source, file.Id))
            {
                // The slice starts at the record's Id, and the parsed length and short class name
                // are written straight into the record's FileSize and Name fields.
                ParseClassFile(s, ref file.FileSize, new MetadataSink(), ref file.Name);
            }
        }

        /// <summary>
        /// Reads sequentially from the stream's current position, so the stream must start at the
        /// first signature byte. fileLength grows by exactly the bytes consumed, so on an early
        /// return it holds the size of the part parsed so far.
        /// </summary>
        public void ParseClassFile(Stream source, ref long fileLength, MetadataSink fileInfo, ref string fileNameOut)
		{
            fileLength = 0;
            // The first 10 bytes are the fixed header; bytes 8–9 hold the big-endian entry count
            // of the constant table that follows.
            source.Read(SharedBuffer, 0, 10);
            fileLength += 10;

            List<ClassEntry> classes = new List<ClassEntry>();
            List<Utf8Entry> dict = new List<Utf8Entry>();
            byte[] buffer = new byte[65536];

            ushort tableOffset = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 8));
            // Table slots are numbered from 1, and the loop stops below the header count; for
            // example, a count of 5 parses slots 1 through 4.
            for (int tableIndex = 1; tableIndex < tableOffset; tableIndex++)
            {
                if (source.Position >= source.Length)
                    return;
                source.Read(SharedBuffer, 0, 1);
                fileLength++;
                ushort type = SharedBuffer[0];
                switch (type)
                {
                    // Text entry: a 2-byte big-endian length and then that many UTF-8 bytes, so a
                    // length of 16 consumes 1 + 2 + 16 = 19 bytes. The 64 KiB buffer fits any
                    // 16-bit length.
                    case 1:
                        {
                            if (source.Position >= source.Length)
                                return;
                            source.Read(SharedBuffer, 0, 2);
                            ushort length = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
                            if (source.Position >= source.Length)
                                return;
                            source.Read(buffer, 0, length);
                            Utf8Entry entry = new Utf8Entry();
                            entry.Position = tableIndex;
                            entry.Text = Encoding.UTF8.GetString(buffer, 0, length);
                            dict.Add(entry);
                            fileLength += length + 2;
                            break;
                        }
                    // Class entry: two bytes holding the slot number of the text entry that names
                    // the class, kept so the name can be found once the table is done.
                    case 7:
                        {
                            if (source.Position >= source.Length)
                                return;
                            source.Read(buffer, 0, 2);
                            Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
                            ClassEntry classEntry = new ClassEntry();
                            classEntry.Ordinal = tableIndex;
                            classEntry.NameIndex = Utilities.ToBigEndian16(BitConverter.ToUInt16(buffer, 0));
                            classes.Add(classEntry);
                            fileLength += 2;
                            break;
                        }
                    case 15:
                        {
                            source.Seek(3, SeekOrigin.Current);
                            fileLength += 3;
                            break;
                        }
                    case 16:
                    case 8:
                        {
                            source.Seek(2, SeekOrigin.Current);
                            fileLength += 2;
                            break;
                        }
                    case 3:
                    case 4:
                    case 9:
                    case 10:
                    case 11:
                    case 12:
                    case 17:
                    case 18:
                        {
                            source.Seek(4, SeekOrigin.Current);
                            fileLength += 4;
                            break;
                        }
                    // These two tags carry 8 bytes and take two table slots, so tableIndex is
                    // bumped here as well; with a count of 5, such an entry at slot 3 ends the
                    // loop.
                    case 5:
                    case 6:
                        {
                            source.Seek(8, SeekOrigin.Current);
                            fileLength += 8;
                            tableIndex++;
                            break;
                        }
                    // An unrecognised tag means the entry size is unknown, so parsing stops rather
                    // than misreading everything after it.
                    default:
                        return;
                }
            }
            if (source.Position >= source.Length)
                return;
            // This 8-byte block holds, big-endian, the slot of this class's entry at bytes 2–3 and
            // the interface count at bytes 6–7. The interface count is read only after the name
            // lookup, which does not touch SharedBuffer.
            source.Read(SharedBuffer, 0, 8);
            fileLength += 8;
            ushort thisClassIndex = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 2));
            Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 4));
            // The name is found in two steps: the class entry whose slot equals thisClassIndex,
            // then the text entry whose slot equals that entry's NameIndex. If either is missing,
            // no name is reported.
            ClassEntry matchedClass = classes.Find(delegate (ClassEntry e) { return e.Ordinal == thisClassIndex; });
            if (matchedClass != null)
            {
                Utf8Entry nameEntry = dict.Find(delegate (Utf8Entry e) { return e.Position == matchedClass.NameIndex; });
                if (nameEntry != null)
                {
                    // Slashes become dots, and the last dot-separated part becomes the short name;
                    // for example, "a/b/Foo" gives "a.b.Foo" in the metadata and "Foo" as the
                    // name.
                    nameEntry.Text = nameEntry.Text.Replace('/', '.');
                    fileInfo.Add3(StringTable.CachedText1030(), nameEntry.Text);
                    try
                    {
                        string[] split = nameEntry.Text.Split('.');
                        fileNameOut = split[split.Length - 1];
                    }
                    catch { }
                }
            }

            ushort interfaceCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 6));
            // Each interface is a 2-byte index, so the count times 2 bytes is skipped without
            // reading.
            source.Seek(interfaceCount * 2, SeekOrigin.Current);
            fileLength += interfaceCount * 2;
            if (source.Position >= source.Length)
                return;
            source.Read(SharedBuffer, 0, 2);
            fileLength += 2;
            ushort fieldCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
            for (int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                if (source.Position >= source.Length)
                    return;
                // Each field has an 8-byte header whose last two bytes are its attribute count.
                source.Read(SharedBuffer, 0, 8);
                fileLength += 8;
                ushort attributeCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 6));
                for (int attributeIndex = 0; attributeIndex < attributeCount; attributeIndex++)
                {
                    if (source.Position >= source.Length)
                        return;
                    // Each attribute has a 6-byte header with a big-endian 32-bit body length at
                    // bytes 2–5. A body of 20 bytes adds 26, and lengths over 10,000,000 end
                    // parsing.
                    source.Read(SharedBuffer, 0, 6);
                    uint attributeLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 2));
                    if (attributeLength > 10000000)
                        return;
                    source.Seek(attributeLength, SeekOrigin.Current);
                    fileLength += attributeLength + 6;
                }
            }
            if (source.Position >= source.Length)
                return;
            source.Read(SharedBuffer, 0, 2);
            fileLength += 2;
            ushort methodCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));
            for (int methodIndex = 0; methodIndex < methodCount; methodIndex++)
            {
                if (source.Position >= source.Length)
                    return;
                // Methods use the same 8-byte header and attribute layout as fields.
                source.Read(SharedBuffer, 0, 8);
                fileLength += 8;
                ushort methodAttributeCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 6));
                for (int methodAttributeIndex = 0; methodAttributeIndex < methodAttributeCount; methodAttributeIndex++)
                {
                    if (source.Position >= source.Length)
                        return;
                    source.Read(SharedBuffer, 0, 6);
                    uint methodAttributeLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 2));
                    if (methodAttributeLength > 10000000)
                        return;
                    source.Seek(methodAttributeLength, SeekOrigin.Current);
                    fileLength += methodAttributeLength + 6;
                }
            }
            if (source.Position >= source.Length)
                return;
            // The class-level attribute list is the last section; once it is skipped, fileLength
            // covers the whole structure.
            source.Read(SharedBuffer, 0, 2);
            fileLength += 2;
            ushort classAttributeCount = Utilities.ToBigEndian16(BitConverter.ToUInt16(SharedBuffer, 0));

            for (int classAttributeIndex = 0; classAttributeIndex < classAttributeCount; classAttributeIndex++)
            {
                if (source.Position >= source.Length)
                    return;
                source.Read(SharedBuffer, 0, 6);
                uint classAttributeLength = Utilities.ToBigEndian32(BitConverter.ToUInt32(SharedBuffer, 2));
                if (classAttributeLength > 10000000)
                    return;
                source.Seek(classAttributeLength, SeekOrigin.Current);
                fileLength += classAttributeLength + 6;
            }

        }

        /// <summary>
        /// Ordinal is the table slot of a class entry; NameIndex is the slot of the text entry
        /// holding its name.
        /// </summary>
        private class ClassEntry
        {
            public int Ordinal;
            public int NameIndex;
        }

        /// <summary>
        /// Position is the table slot this text occupied, matched against ClassEntry.NameIndex.
        /// </summary>
        private class Utf8Entry
        {
            public int Position;
            public string Text;
        }
    }
}
