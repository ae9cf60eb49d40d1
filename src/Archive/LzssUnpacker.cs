using System;
using Core;

namespace Archive
{
    public class LzssUnpacker
    {
        public static void Unpack(byte[] compressedData, int compressedSize, byte[] outputBuffer, ref int outputSize)
        {
            var position = 0;
            outputSize = 0;
            var inputLimit = Math.Min(compressedSize, compressedData.Length);

            while (position < compressedSize)
            {
                if (position + 2 > inputLimit)
                {
                    return;
                }
                int chunkLength = Utilities.ToLittleEndian16(BitConverter.ToUInt16(compressedData, position));
                position += 2;
                bool isCompressed = true;
                if ((chunkLength & 32768) == 0)
                {
                    isCompressed = false;
                }
                chunkLength &= 4095;
                chunkLength += 1;
                if (chunkLength <= 1)
                {
                    break;
                }

                if (!isCompressed)
                {
                    if (position + chunkLength > inputLimit || outputSize + chunkLength > outputBuffer.Length)
                    {
                        return;
                    }
                    Array.Copy(compressedData, position, outputBuffer, outputSize, chunkLength);
                    outputSize += chunkLength;
                    position += chunkLength;
                }
                else
                {
                    int consumed = 0;
                    int chunkOutput = 0;

                    while (consumed < chunkLength)
                    {
                        if (position >= inputLimit)
                        {
                            return;
                        }
                        var flags = (int)compressedData[position];
                        position++;
                        consumed++;

                        for (int i = 0; i < 8; i++)
                        {
                            if ((flags & (1 << i)) != 0)
                            {
                                if (position + 1 >= inputLimit)
                                {
                                    return;
                                }
                                var token = (int)compressedData[position + 1] << 8;
                                token += (int)compressedData[position];
                                position += 2;
                                consumed += 2;

                                var lengthMask = 4095;

                                var offsetShift = 12;

                                for (var limit = chunkOutput - 1; limit >= 16; limit >>= 1)
                                {
                                    lengthMask >>= 1;
                                    offsetShift--;
                                }

                                var copyLength = (token & lengthMask) + 3;
                                var distance = (token >> offsetShift) + 1;

                                if (outputSize - distance < 0 || outputSize + copyLength > outputBuffer.Length)
                                {
                                    return;
                                }

                                var source = outputSize - distance;

                                for (var k = 0; k < copyLength; k++)
                                {

                                    outputBuffer[outputSize] = outputBuffer[source];
                                    outputSize += 1;
                                    chunkOutput += 1;
                                    source += 1;
                                }
                            }
                            else
                            {
                                if (position >= inputLimit || outputSize >= outputBuffer.Length)
                                {
                                    return;
                                }
                                outputBuffer[outputSize] = compressedData[position];
                                chunkOutput += 1;
                                outputSize += 1;
                                position += 1;
                                consumed += 1;
                            }
                            if (consumed >= chunkLength)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
