/*
 * Recognises evidence container files by a six-byte signature and measures them by walking a chain
 * of sections. Preview checks the 13-byte file header, then reads one 76-byte section header after
 * another. It adds each header and its body to a running length and sends one name/value pair per
 * section to the metadata sink. Carve runs it over a slice stream that starts at the record and
 * stores the length as the file size. Extract runs it for the metadata alone. Any exception ends
 * the walk, is logged, and leaves the length counted so far.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App;
using App.Resources;
using Core;

namespace FileFormats
{
    public class EnCaseEvidence : Carver
    {
        public EnCaseEvidence()
        {
            Formats().Add(new FormatDefinition(this, ObriRa.Formats.FormatType.Other, true,
                StringTable.CachedText930(), StringTable.CachedText1164()));
        }

        public override FormatDefinition Detect(byte[] headerBuffer, DiskStream disk, long offset)
        {
            FormatDefinition fi = null;

            // The signature is three letters followed by the bytes 9, 13 and 10; only the first
            // six header bytes are examined.
            if ((headerBuffer[0] == (byte)'E') && (headerBuffer[1] == (byte)'V') && (headerBuffer[2] == (byte)'F') && (headerBuffer[3] == 9) && (headerBuffer[4] == 13) && (headerBuffer[5] == 10))
            {
                fi = Formats()[0];
            }

            return fi;
        }

        public override void Extract(System.IO.Stream streamIn, ref System.Drawing.Image previewImage,
            ref string hashInfo, ref ExtractStatus resultPreview, MetadataSink sink, bool suppressConfirmation)
        {
            previewImage = null;
            resultPreview = ExtractStatus.None;

            Int64 length = 0;
            // The measured length is dropped here; only the metadata reaches the caller's sink.
            Preview(streamIn, ref length, sink);
        }

        public override void Carve(DiskStream disk, RecordSnapshot record)
        {
            Int64 length = 0;

            using (SliceStream streamIn = new SliceStream(disk, record.Id))
            {
                Preview(streamIn, ref length, new MetadataSink());
            }

            // This is set after the slice stream is disposed. After a failure part-way it holds
            // the length counted up to that point, and it is zero if the file header was rejected.
            record.FileSize = length;
        }

        void Preview(System.IO.Stream streamIn, ref Int64 imageLength, MetadataSink sink)
        {
            imageLength = 0;

            try
            {
                streamIn.Read(SharedBuffer, 0, 13);

                // The header passes only if byte 8 is 1, the 16-bit value at 9 is non-zero and the
                // 16-bit value at 11 is zero. Otherwise the throw lands in the outer catch with
                // the length still zero.
                if ((SharedBuffer[8] != 1) || (Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 9)) == 0) || (Utilities.ToLittleEndian16(BitConverter.ToUInt16(SharedBuffer, 11)) != 0))
                    throw new System.ApplicationException(StringTable.CachedText526());

                imageLength += 13;

                UInt32 szRecordHeader = 76;

                // Each pass consumes one section; the loop also ends through the breaks below.
                while (streamIn.Position < streamIn.Length)
                {
                    // The 76 bytes hold the 16-byte identifier at 0, an 8-byte value at 16, the
                    // 8-byte next value at 24, 40 bytes passed over, and a 4-byte value at 72.
                    streamIn.Read(SharedBuffer, 0, (Int32)szRecordHeader);
                    imageLength += (Int32)szRecordHeader;

                    Int32 index = 0;

                    String recordIdentification = System.Text.Encoding.ASCII.GetString(SharedBuffer, index, 16).Replace(StringTable.CachedText22(), StringTable.CachedText15());
                    index += 16;

                    Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, index));
                    index += 8;

                    UInt64 nextRecord = Utilities.ToLittleEndian64(BitConverter.ToUInt64(SharedBuffer, index));
                    index += 8;

                    index += 40;
                    Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, index));
                    index += 4;

                    // One identifier text or a zero next value ends the walk, and the 76 header
                    // bytes of that last section are already counted.
                    if (recordIdentification.Equals(StringTable.CachedText1165()) || (nextRecord == 0))
                        break;

                    // The next value is taken as the section's whole span, header included, so a
                    // value of 1100 gives a 1024-byte body.
                    Int64 fileSize = (Int64)nextRecord - szRecordHeader;

                    if (fileSize < 0)
                        break;

                    // Counted before the body is read, so a failure inside the body still includes
                    // the body in the length.
                    imageLength += fileSize;

                    String metadata = StringTable.CachedText15();

                    // For these two identifiers only the first 24 body bytes are read; their first
                    // 32-bit value becomes the metadata and the rest of the body is skipped.
                    if (recordIdentification.Equals(StringTable.CachedText1166()) || recordIdentification.Equals(StringTable.CachedText1167()))
                    {
                        streamIn.Read(SharedBuffer, 0, 24);
                        UInt32 oid = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, 0));
                        metadata = StringTable.CachedText1168() + oid.ToString();
                        streamIn.Seek(fileSize - 24, System.IO.SeekOrigin.Current);
                    }
                    else if (fileSize < SharedBuffer.Length)
                    {
                        // Bodies smaller than the shared buffer are read whole. Larger ones fall
                        // to the final branch, which skips them and leaves the metadata at its
                        // initial value.
                        streamIn.Read(SharedBuffer, 0, (Int32)fileSize);

                        if (recordIdentification.Equals(StringTable.CachedText1169()) || recordIdentification.Equals(StringTable.CachedText1170()))
                        {
                            try
                            {
                                // The first two body bytes are left out because DeflateStream
                                // reads raw deflate data; the input stream reads straight from the
                                // shared buffer.
                                System.IO.MemoryStream deCompressedStream = new System.IO.MemoryStream(SharedBuffer, 2, (Int32)fileSize - 2);
                                System.IO.MemoryStream unzippedStream = new System.IO.MemoryStream();

                                using (System.IO.Compression.DeflateStream decompressionStream = new System.IO.Compression.DeflateStream(deCompressedStream, System.IO.Compression.CompressionMode.Decompress, true))
                                {
                                    decompressionStream.CopyTo(unzippedStream);
                                }

                                //we need to reset the decompressed stream position before we copy into a brand new array
                                unzippedStream.Seek(0, System.IO.SeekOrigin.Begin);

                                //Create the byte array in which to store the decompressed data
                                byte[] tmpBuffer = new byte[unzippedStream.Length];
                                unzippedStream.Read(tmpBuffer, 0, tmpBuffer.Length);


                                //final metadata string has to be either ASCII or Unicode based on which section we're in
                                if (recordIdentification.Equals(StringTable.CachedText1169()))
                                {
                                    // One identifier is decoded as ASCII and the other as UTF-16
                                    // little-endian, which is what Encoding.Unicode reads.
                                    metadata = System.Text.Encoding.ASCII.GetString(tmpBuffer);
                                }
                                else
                                {
                                    metadata = System.Text.Encoding.Unicode.GetString(tmpBuffer);
                                }

                            }
                            catch
                            {
                                //do nothing - if the metadata didn't parse, continue on
                            }
                        }
                        else if (recordIdentification.Equals(StringTable.CachedText1171()))
                        {
                            // This section's three 32-bit values start at body offset 4, after
                            // four leading bytes that are passed over.
                            index = 4;
                            UInt32 quad1 = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, index));
                            index += 4;

                            UInt32 quad2 = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, index));
                            index += 4;

                            UInt32 oid = Utilities.ToLittleEndian32(BitConverter.ToUInt32(SharedBuffer, index));
                            index += 4;

                            metadata = StringTable.CachedText1172() + quad1.ToString() + StringTable.CachedText1173() + quad2.ToString() + StringTable.CachedText1174() + oid.ToString();
                        }
                    }
                    else
                    {
                        // Skips the whole body, which leaves the stream at the next section
                        // header.
                        if (recordIdentification.Equals(StringTable.CachedText1175()))
                        {
                            streamIn.Seek(fileSize, System.IO.SeekOrigin.Current);
                        }
                        else
                            streamIn.Seek(fileSize, System.IO.SeekOrigin.Current);
                    }

                    // Every section that reaches this point adds one pair, so repeated identifiers
                    // give repeated entries.
                    sink.Add3(recordIdentification, metadata);
                }
            }
            catch (System.Exception exp)
            {
                // Any failure is logged with the format name and message and then swallowed; the
                // caller still gets the length accumulated so far.
                Utilities.WriteLog(String.Format(StringTable.CachedText1176(), Formats()[0].Name(), exp.Message));
            }
        }
    }
}
