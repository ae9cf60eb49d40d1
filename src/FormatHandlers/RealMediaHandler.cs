/*
 * Recognises blocks beginning with .RMF and two zero bytes, and measures them by walking their
 * chunk chain. Detect picks the second format when a tagged header inside the first block holds
 * two differing 32-bit sizes, and the first format otherwise. ScanChunks reads an 8-byte
 * name-and-size header per chunk, stops at the first name outside its keep list and sums the sizes
 * of the kept chunks. For one chunk type it also parses name/value pairs into metadata. Extract
 * keeps only the metadata, while Carve stores the total in info.FileSize.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace FormatHandlers
{
    /// <summary>
    /// Surfs the FileStream or byte array and captures unallocated RealMedia files.
    /// </summary>
	public class RealMediaHandler : Core.Carver
	{
		public RealMediaHandler()
		{
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, App.Resources.StringTable.CachedText1057(), App.Resources.StringTable.CachedText1540()));
			this.Formats().Add(new Core.FormatDefinition(this, ObriRa.Formats.FormatType.AudioVideo, true, App.Resources.StringTable.CachedText1057(), App.Resources.StringTable.CachedText1541()));
		}

		public override Core.FormatDefinition Detect(byte[] b , Core.DiskStream context, long blockOffset)
		{
			Core.FormatDefinition returnKnownFile = null;

			//look for header bytes
			if(
				b[0] == 0x2E && //.
				b[1] == 0x52 && //R
				b[2] == 0x4D && //M
				b[3] == 0x46 && //F
				b[4] == 0 && b[5] == 0)
			{
				returnKnownFile = this.Formats()[0];

				// The tag must be found past offset 0 with more than 32 bytes left in the block,
				// so the reads below stay inside it.
				int pos = Core.Utilities.IndexOfAscii(b, App.Resources.StringTable.CachedText1542(), 0, b.Length);
				if(pos>0 && pos<b.Length-32)
				{
					// Skips 8 bytes from the tag start. The 16-bit value there must be zero before
					// the two sizes are compared.
					pos += 4;
					pos += 4;
					ushort junk = Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(b, pos));
					pos+=2;
					if(junk == 0)
					{
						uint uncompressed = Core.Utilities.ToBigEndian32(BitConverter.ToUInt32(b, pos));
						pos+=4;
						uint compressed = Core.Utilities.ToBigEndian32(BitConverter.ToUInt32(b, pos));
						pos+=4;

						if(compressed != uncompressed)
							returnKnownFile = this.Formats()[1];
					}
				}
			}

			return returnKnownFile;
		}

		public override void Extract(Stream s, ref Image content, ref string fileExtension, ref Core.ExtractStatus linkedFile, Core.MetadataSink metaData, bool firstSectorOnly)
		{
			content = null;
			linkedFile = Core.ExtractStatus.None;

			long size = 0;
			ScanChunks(s, ref size, metaData);
		}

		public override void Carve(Core.DiskStream s, global::App.RecordSnapshot info)
		{
			using (Core.SliceStream stream = new Core.SliceStream(s, info.Id))
			{
				ScanChunks(stream, ref info.FileSize, new Core.MetadataSink());
			}
		}

	
		public void ScanChunks(Stream s, ref long size, Core.MetadataSink metaData)
		{
			size = 0;

			// Only chunks named in this list are counted; the first other name ends the scan and
			// is taken as the end of the data.
			string[] keepTags = new string[]{App.Resources.StringTable.CachedText1543(), App.Resources.StringTable.CachedText1542(), App.Resources.StringTable.CachedText1544(), App.Resources.StringTable.CachedText1545(), App.Resources.StringTable.CachedText1546(), App.Resources.StringTable.CachedText1547(), App.Resources.StringTable.CachedText1548(), App.Resources.StringTable.CachedText1549(), App.Resources.StringTable.CachedText1550()};

			while(s.Position < s.Length)
			{
				// Each chunk begins with a 4-byte name and a 32-bit size that includes these 8
				// header bytes, so skipping chunkSize-8 lands on the next chunk. Example: a
				// 50-byte chunk has 42 body bytes.
				s.Read(Core.Carver.SharedBuffer, 0, 8);
				int pos = 0;
				string chunkName = Encoding.ASCII.GetString(Core.Carver.SharedBuffer, pos, 4);
				pos+=4;
				
				//abort if not a keeper
				bool keepThisChunk = false;
				for(int i = 0; i < keepTags.Length; i++)
				{
					if(chunkName == keepTags[i])
					{
						keepThisChunk = true;
						break;
					}
				}
				if (keepThisChunk == false)
					break;

				uint chunkSize = Core.Utilities.ToBigEndian32(BitConverter.ToUInt32(Core.Carver.SharedBuffer, pos));
				pos+=4;
				// The total includes every kept chunk, including the one whose body is parsed or
				// skipped next.
				size+=chunkSize;
				
				if(chunkName == App.Resources.StringTable.CachedText1544())
				{
					// Only bodies under 64 KB are read into memory and parsed; larger ones are
					// passed over with a seek.
					if(chunkSize < 65536)
					{
						byte[] codeBytes = new byte[chunkSize-8];
						s.Read(codeBytes, 0, (int)chunkSize-8);
				
						// Parsing starts only when the resource marker is found past the first
						// byte of the body.
						pos = Core.Utilities.IndexOfAscii(codeBytes, App.Resources.StringTable.CachedText1551(), 0, codeBytes.Length);
					
						if(pos > 0)
						{
							// Reads that run past the body throw from BitConverter or GetString
							// and land in the empty catch, ending metadata parsing for this chunk.
							try
							{
								// Skips 24 bytes from the marker start to reach the tag count.
								pos+=16;
								pos+=4;
								pos+=4;

								ushort tagCount = Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(codeBytes, pos));
								pos+=2;
								// A nonzero tag count abandons parsing and moves on to the next
								// chunk. The body was already consumed by the read above, so the
								// stream stays aligned.
								if(tagCount != 0)
									continue;

								ushort symbolCount = Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(codeBytes, pos));
								pos+=2;
								// Symbol entries (6 bytes each) and export entries (2 bytes each)
								// are stepped over.
								for(int i = 0; i < symbolCount; i++)
								{
									pos+=6;
								}
								ushort exportCount = Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(codeBytes, pos));
								pos+=2;
								
								for(int i = 0; i < exportCount; i++)
								{
									pos+= 2;
								}


								ushort userCount = Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(codeBytes, pos));
								pos+=2;

								string userValue = App.Resources.StringTable.CachedText15();
								// Each user entry holds 4 skipped bytes, a 16-bit flag that must
								// be zero, a 1-byte name length with a name in code page 1252, a
								// 32-bit type and a 16-bit value length. Type 0 turns a 32-bit
								// number into decimal text, and type 2 reads the value as
								// code-page-1252 text.
								for(int i = 0; i < userCount; i++)
								{
									pos+= 4;

									if(Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(codeBytes, pos)) == 0)
									{
										pos+=2;
										
										int userLen = codeBytes[pos++];
										String userName = System.Text.Encoding.GetEncoding(1252).GetString(codeBytes, pos, userLen);
										pos+=userLen;

										uint dataType = Core.Utilities.ToBigEndian32(BitConverter.ToUInt32(codeBytes, pos));
										pos+=4;

										userLen = Core.Utilities.ToBigEndian16(BitConverter.ToUInt16(codeBytes, pos));
										pos+=2;

										if(dataType == 0)
											userValue = Core.Utilities.ToBigEndian32(BitConverter.ToUInt32(codeBytes, pos)).ToString();
										else if (dataType == 2)
											userValue = System.Text.Encoding.GetEncoding(1252).GetString(codeBytes, pos, userLen);
										// The position advances by the value length whatever the
										// type, so the next entry starts right after the value.
										pos+=userLen;

										metaData.Add3(userName, userValue);
									}

								}


							}
							catch
							{}
						}
					}else
						s.Seek(chunkSize - 8, SeekOrigin.Current); // skip past chunk too big to process
				}
				else if (chunkSize > 8)
					s.Seek(chunkSize - 8, SeekOrigin.Current); // skip past chunk
			}
		}

     
	}
}
