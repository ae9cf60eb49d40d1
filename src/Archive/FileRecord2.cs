using App.Resources;
using Core;
using System;
using System.Collections.Generic;
using System.Text;

namespace Archive
{
    class FileRecord2
    {
        public AttributeType recordKind;
        public bool isValid = true;
        public int linkCount;
        public uint recordNumber;
        public string name = StringTable.h();
        public byte[] residentData;
        public int dataOffset;
        public List<ClusterRun> dataRuns;
        public long dataLength;
        public int clusterSize;
        public FileRecord2(byte[] array, int offset)
        {
            var position = offset;
            recordKind = (AttributeType)Utilities.ToLittleEndian32(BitConverter.ToUInt32(array, position));
            position += 4;
            if (recordKind == (AttributeType)(-1))
            {
                isValid = false;
                return;
            }

            recordNumber = Utilities.ToLittleEndian32(BitConverter.ToUInt32(array, position));
            position += 4;
            byte nonResidentFlag = array[position];
            position++;
            var nameLength = array[position];
            position++;
            var nameOffset = Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
            position += 2;
            Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
            position += 2;
            linkCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
            position += 2;

            if (nameLength > 0)
            {
                var str = Encoding.Unicode.GetString(array, offset + nameOffset, 2 * nameLength);
                var nullIndex = str.IndexOf('\0');
                if (nullIndex >= 0)
                {
                    str = str.Substring(0, nullIndex);
                }

                name = str;
            }

            if (nonResidentFlag == 0)
            {
                var compressedSize = Utilities.ToLittleEndian32(BitConverter.ToUInt32(array, position));
                position += 4;

                var valueOffset = Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
                position += 2;

                position++;
                residentData = new byte[(int)compressedSize];

                dataOffset = offset + valueOffset;

                Array.Copy(array, dataOffset, residentData, 0L, compressedSize);
            }
            else
            {
                Utilities.ToLittleEndian64(BitConverter.ToUInt64(array, position));
                position += 8;

                Utilities.ToLittleEndian64(BitConverter.ToUInt64(array, position));
                position += 8;

                var runsOffset = Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
                position += 2;

                var clusterShift = Utilities.ToLittleEndian16(BitConverter.ToUInt16(array, position));
                position += 2;

                clusterSize = 1 << clusterShift;

                position += 4;
                Utilities.ToLittleEndian64(BitConverter.ToUInt64(array, position));
                position += 8;

                dataLength = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(array, position));
                position += 8;
                Utilities.ToLittleEndian64(BitConverter.ToUInt64(array, position));
                position += 8;

                position = offset + runsOffset;
                dataRuns = new List<ClusterRun>();

                var header = array[position];
                position++;

                long previousCluster = 0L;
                while (header != 0)
                {
                    var run = default(ClusterRun);
                    run.IsResident = false;
                    var lengthBytes = header & 15;
                    var offsetBytes = (header & 240) >> 4;

                    var index = 0;


                    for (; index < lengthBytes; index++)
                    {
                        var value = array[position];
                        position++;
                        run.Length |= (long)((ulong)value << 8 * index);
                    }

                    long delta = 0L;
                    if (offsetBytes > 0)
                    {
                        index = 0;
                        for (; index < offsetBytes; index++)
                        {
                            var value = array[position];
                            position++;
                            delta |= (long)((ulong)value << 8 * index);
                        }

                        if ((delta & (1 << offsetBytes * 8 - 1)) != 0L)
                        {
                            delta |= ~((1L << offsetBytes * 8) - 1L);
                        }

                        run.Start = previousCluster + delta;
                        previousCluster = run.Start;
                    }
                    else
                    {
                        run.Start = -1L;
                    }
                    dataRuns.Add(run);
                    header = array[position];
                    position++;
                }
            }
        }
    }
}
