using System;
using System.IO;
using App.Resources;
using Core;

namespace Archive
{
    public class LzwDecoder
    {
        private const int MaxBits = 12;
        private int firstCode;
        private DictionaryNode currentNode;
        private readonly DictionaryNode[] nodes = new DictionaryNode[4096];
        private readonly DictionaryNode[] chains = new DictionaryNode[4096];
        private DictionaryNode pendingNode;
        private int codeBits;
        private int nextCode;
        private int codeLimit;
        private bool advancePending;

        public LzwDecoder()
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = new DictionaryNode();
            }
        }

        public void Decompress(byte[] data, int length, Stream output)
        {
            int pos = 0;
            long inputSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, pos));
            pos += 8;
            long outputSize = (long)Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, pos));
            pos += 8;
            var method = data[pos++];
            if (outputSize == 0L || outputSize > 4294967296L)
            {
                return;
            }

            if (method == 1)
            {
                output.Write(data, pos, length - pos);
                return;
            }
            byte[] stack = new byte[4096];
            var stackCount = 0;
            int rootBits;
            if (method == 2)
            {
                rootBits = 7;
            }
            else if (method == 3)
            {
                rootBits = 8;
            }
            else
            {
                throw new Exception(StringTable.fC() + method.ToString());
            }

            firstCode = 1 << rootBits;
            nextCode = firstCode;
            codeBits = rootBits + 1;
            codeLimit = 1 << codeBits;
            advancePending = true;
            AdvanceNode();
            advancePending = true;
            int bitLimit = (int)(inputSize * 8L);
            var bitPos = pos * 8;
            int written = 0;
            uint previousCode = ReadBits(data, bitPos, codeBits);
            bitPos += codeBits;
            output.WriteByte((byte)previousCode);
            written++;
            AdvanceNode();
            uint firstByte = previousCode;
            while (written < outputSize && bitPos + codeBits <= bitLimit)
            {
                uint currentCode = ReadBits(data, bitPos, codeBits);
                bitPos += codeBits;
                uint code;
                if (currentNode == nodes[(int)currentCode])
                {
                    stack[stackCount++] = (byte)firstByte;
                    code = previousCode;
                }
                else
                {
                    code = currentCode;
                }

                while (code >= firstCode)
                {
                    stack[stackCount++] = nodes[(int)code].suffixByte;
                    code = nodes[(int)code].prefixCode;
                }

                stack[stackCount++] = (byte)code;
                firstByte = code;
                advancePending = true;
                currentNode.prefixCode = (ushort)previousCode;
                currentNode.suffixByte = (byte)firstByte;
                if (chains[(int)previousCode] == null)
                {
                    currentNode.sibling = null;
                }
                else
                {
                    currentNode.sibling = chains[(int)previousCode];
                }

                chains[(int)previousCode] = currentNode;
                AdvanceNode();

                while (written < outputSize && stackCount > 0)
                {
                    output.WriteByte(stack[--stackCount]);
                    written++;
                }
                previousCode = currentCode;
            }

        }

        private static int GetBit(int bit, byte[] buffer, int offset)
        {
            offset += bit >> 3;
            bit &= 7;
            return (buffer[offset] & 1 << bit) != 0 ? 1 : 0;
        }

        private static int SetBit(int bit, byte[] buffer, int offset)
        {
            offset += bit >> 3;
            bit &= 7;
            var previous = buffer[offset] & 1 << bit;
            buffer[offset] |= (byte)(1 << bit);
            return previous != 0 ? 1 : 0;
        }

        private static uint ReadBits(byte[] data, int bitPos, int count)
        {
            var value = new byte[4];
            for (var i = 0; i < count; i++)
            {
                if (GetBit(bitPos + i, data, 0) != 0)
                {
                    SetBit(i, value, 0);
                }
            }

            return Utilities.ToLittleEndian32(BitConverter.ToUInt32(value, 0));
        }

        private void AdvanceNode()
        {
            if (!advancePending)
            {
                return;
            }
            advancePending = false;
            var code = nextCode;
            currentNode = pendingNode;
            if (codeBits < 12)
            {
                pendingNode = nodes[code++];
                if (code == codeLimit)
                {
                    codeBits++;
                    codeLimit = 1 << codeBits;
                }

                nextCode = code;
                return;
            }

            do
            {
                if (++code == codeLimit)
                {
                    code = firstCode;
                }
            } while (chains[code] != null);

            pendingNode = nodes[code];
            var node = chains[(int)pendingNode.prefixCode];
            if (node == null)
            {
                chains[(int)pendingNode.prefixCode] = pendingNode.sibling;
            }
            else
            {
                if (node == pendingNode)
                {
                    chains[(int)pendingNode.prefixCode] = pendingNode.sibling;
                }
                else
                {
                    for (; node != null; node = node.sibling)
                    {
                        if (node.sibling == pendingNode)
                        {
                            break;
                        }
                    }

                    if (node != null)
                    {
                        node.sibling = pendingNode.sibling;
                    }
                }
            }

            nextCode = code;
        }

        private class DictionaryNode
        {
            public DictionaryNode sibling;
            public ushort prefixCode;
            public byte suffixByte;
        }
    }
}
