/*
 * Builds user-defined file signatures from an XML document and uses them to detect and size carved
 * files. Each rule parsed is added to the extensions list, and a matching FormatDefinition is
 * added to Formats() in the same order. Detect relies on that order, pairing extensions[i] with
 * Formats()[i]. Detect returns the first enabled rule whose signature bytes match at a fixed
 * offset, or anywhere in the buffer when the offset is negative. ComputeSize re-detects the rule
 * from the first sector. It then reads a length field from the header or searches forward for
 * trailer bytes within a byte limit.
 */
using System;
using System.Xml;
using System.Drawing;
using System.IO;
using System.Text;
using System.Collections.Generic;
using App;
using App.Resources;
using Core;
using ObriRa.Formats;

namespace FileFormats
{
	public class XmlSignatureHandler : Carver
	{
		List<SignatureRule> extensions;
		/// <summary>
		/// Size of the sliding window that ComputeSize uses within SharedBuffer; half of it is read
		/// per step.
		/// </summary>
		int bufferSize = 2048;
	
		#region Constructor

		public XmlSignatureHandler(string filePath)
		{
			// A missing file or a parse error leaves the list empty, or holding only the rules
			// parsed before the error, so the handler detects nothing for the rest.
			extensions = new List<SignatureRule>();
			try
			{
				if (!File.Exists(filePath))
					return;

				using (MemoryStream memStream = new MemoryStream())
				{
					using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
					{
						// The file's text is written back into the MemoryStream through a
						// StreamWriter, which encodes it as UTF-8, before the XML reader parses
						// it.
						string asStr = new StreamReader(stream).ReadToEnd();
						StreamWriter writer = new StreamWriter(memStream);
						writer.Write(asStr);
						writer.Flush();
					}
					memStream.Seek(0, SeekOrigin.Begin);
					Parse(memStream);
				}

			}
			catch (Exception ex)
			{
				Utilities.WriteLog($"{StringTable.CachedText1031()}{ex.Message}");
			}
		}

		public XmlSignatureHandler(byte[] fileSig)
		{
			extensions = new List<SignatureRule>();
			try
			{
				using (MemoryStream memStream = new MemoryStream(fileSig))
				{
					Parse(memStream);
				}
			}
			catch (Exception ex)
			{
				Utilities.WriteLog($"{StringTable.CachedText1031()}{ex.Message}");
			}
		}
		
		private void Parse(System.IO.Stream xmlStream)
		{
			// Each element with the rule tag starts a new rule. Its child elements are read until
			// the rule's end tag, and every child may carry the attributes read below, with
			// defaults for those that are missing.
			XmlReader r = XmlReader.Create(xmlStream);
			while (r.Read())
			{
				if (r.NodeType == XmlNodeType.Element && r.Name == StringTable.CachedText1032())
				{
					SignatureRule ext = new SignatureRule();
					while (r.Read())
					{
						if (r.NodeType == XmlNodeType.EndElement)
							break;
						if (r.NodeType != XmlNodeType.Element)
							continue;

						string parseTag = r.Name;
						string encodingAttr = r.GetAttribute(StringTable.CachedText1033());
						if (encodingAttr == null)
							encodingAttr = StringTable.CachedText1034();
						string offsetAttr = r.GetAttribute(StringTable.CachedText1035());
						if (offsetAttr == null)
							offsetAttr = StringTable.CachedText138();
						string eofOffsetAttr = r.GetAttribute(StringTable.CachedText1036());
						if (eofOffsetAttr == null)
							eofOffsetAttr = StringTable.CachedText1037();
						string footerOffsetAttr = r.GetAttribute(StringTable.CachedText1038());
						if (footerOffsetAttr == null)
							footerOffsetAttr = StringTable.CachedText138();

						string lengthAttr = r.GetAttribute(StringTable.CachedText1039());
						if (lengthAttr == null)
							lengthAttr = StringTable.CachedText1040();

						string limitAttr = r.GetAttribute(StringTable.CachedText1041());
						if (limitAttr == null)
							limitAttr = StringTable.CachedText1042();

						// A format attribute on any child sets the rule's FormatType; a later
						// child overrides an earlier one.
						string fileTypeAttr = r.GetAttribute(StringTable.CachedText1043());
						if (fileTypeAttr != null)
							ext.Format = (FormatType)System.Convert.ToInt32(fileTypeAttr);

						if (!r.IsEmptyElement)
						{
						    // The child's single text node supplies its value. The loop below then
						    // skips to the child's end tag, so the outer loop's end-tag check only
						    // sees the rule's own end.
						    r.Read();
						    string val = r.Value;

						    if (parseTag == StringTable.CachedText1044())
						        ext.Name = val;
						    else if (parseTag == StringTable.CachedText1045())
						        ext.Label = val;
						    else if (parseTag == StringTable.CachedText1046())
						    {
						        ext.SignatureOffset = System.Convert.ToInt32(offsetAttr);
						        if (encodingAttr == StringTable.CachedText1047())
						            ext.SignatureBytes = Encoding.ASCII.GetBytes(val);
						        else if (encodingAttr == StringTable.CachedText1034())
						            ext.SignatureBytes = ConvertStringToArray(val);
						        else
						            ext.SignatureBytes = Encoding.ASCII.GetBytes(val);
						    }
						    else if (parseTag == StringTable.CachedText1048())
						    {
						        // The offset attribute read on the trailer element becomes
						        // TrailerAdjust, which ComputeSize adds to the end position of the
						        // found trailer.
						        ext.TrailerAdjust = System.Convert.ToInt32(offsetAttr);

						        if (encodingAttr == StringTable.CachedText1047())
						            ext.TrailerBytes = Encoding.ASCII.GetBytes(val);
						        else if (encodingAttr == StringTable.CachedText1034())
						            ext.TrailerBytes = ConvertStringToArray(val);
						        else
						            ext.TrailerBytes = Encoding.ASCII.GetBytes(val);

						        ext.Limit = System.Convert.ToInt32(limitAttr);
						    }
						    else if (parseTag == StringTable.CachedText1049())
						    {
						        // A length-field element sets where the size is stored, how many
						        // bytes it spans and its byte order, plus a constant added to the
						        // value read. Its empty form below is handled the same way.
						        ext.Offset = System.Convert.ToInt32(offsetAttr);
						        ext.Length = System.Convert.ToInt32(lengthAttr);
						        ext.ForwardScan = eofOffsetAttr.ToLower() == StringTable.CachedText1050();
						        ext.Adjustment = System.Convert.ToInt32(footerOffsetAttr);
						    }

						    while (r.Read())
						    {
						        if (r.NodeType == XmlNodeType.EndElement)
						            break;
						    }
						}
						else
						{
						    if (parseTag == StringTable.CachedText1049())
						    {
						        ext.Offset = System.Convert.ToInt32(offsetAttr);
						        ext.Length = System.Convert.ToInt32(lengthAttr);
						        ext.ForwardScan = (eofOffsetAttr.ToLower() == StringTable.CachedText1050());
						        ext.Adjustment = System.Convert.ToInt32(footerOffsetAttr);
						    }
						}
					}

					//Add new custom file type.
					if (ext.SignatureBytes == null)
					    Utilities.WriteLog(StringTable.CachedText1051());
					else if (ext.SignatureBytes.Length == 0)
					    Utilities.WriteLog(StringTable.CachedText1052());
					else
					{
					    // Signatures or trailers shorter than 3 bytes are only logged; the rule is
					    // still added.
					    if (ext.SignatureBytes.Length < 3)
					        Utilities.WriteLog(StringTable.CachedText1053());
					    if (ext.TrailerBytes != null && ext.TrailerBytes.Length < 3)
					        Utilities.WriteLog(StringTable.CachedText1054());

					    //Filling missing properties.
					    if (ext.Name == null)
					        ext.Name = StringTable.CachedText15();
					    // An empty name is replaced by a numbered one based on the current count,
					    // so the third rule added gets suffix 3.
					    if (ext.Name.Length == 0)
					        ext.Name = StringTable.CachedText1055() + (extensions.Count + 1);
					    
					    extensions.Add(ext);

					    // The flag is true exactly when the rule has trailer bytes or a
					    // length-field offset, the two cases in which ComputeSize sets a size.
					    var imageType = new FormatDefinition(this, ext.Format, ext.TrailerBytes != null || ext.Offset >= 0, StringTable.CachedText365(), ext.Name);
					    imageType.Label(ext.Label);
					    Formats().Add(imageType);
					
					    Utilities.WriteLog(StringTable.CachedText1056() + ext.Name);
					}

				}
			}
		}

		/// <summary>
		/// Convert a string containing hex values to byte array.
		/// </summary>
		/// <param name="stringValues">String containing hex values, e.g. "FFFFABBA"</param>
		/// <returns>Byte[]</returns>
		private byte[] ConvertStringToArray(string stringValues)
		{
			// Odd-length input throws; the constructors catch this and log it, ending the parse.
			// Each pair of hex digits becomes one byte, so "FFAB" gives {0xFF, 0xAB}.
			if (stringValues.Length % 2 != 0)
				throw new ApplicationException(StringTable.CachedText1057());

			byte[] val = new byte[stringValues.Length / 2];
			for (int i = 0; i < stringValues.Length; i += 2)
				val[i / 2] = System.Convert.ToByte(stringValues.Substring(i, 2), 16);

			return val;
		}

		#endregion
		#region Generic Reader Methods

		public override FormatDefinition Detect(byte[] fileSig, DiskStream drive, long offset)
		{
			FormatDefinition retVal = null;
		    int pos, typeIndex;

		    for (typeIndex = 0; typeIndex < extensions.Count; typeIndex++)
		    {
		        if (Formats()[typeIndex].isEnabled)
		        {
		            SignatureRule ext = extensions[typeIndex];

		            bool matched = true;
		            //Check file offset
		            if (ext.SignatureOffset >= 0)
		            {
		                pos = ext.SignatureOffset;
		                // The signature must fit inside the buffer from its offset. For example,
		                // with a 512-byte buffer, a 4-byte signature at offset 510 fails because
		                // 510 > 508.
		                if (pos > fileSig.Length - ext.SignatureBytes.Length)
		                    matched = false;
		                else
		                for (int v = 0; v < ext.SignatureBytes.Length; v++)
		                {
		                    if (fileSig[pos++] != ext.SignatureBytes[v])
		                    {
		                        matched = false;
		                        break;
		                    }
		                }
		            }
		            else  //	Scan the whole buffer for the signature, if there's no offset.
		            {
		                if (Utilities.IndexOfBytes(fileSig, ext.SignatureBytes, 0, fileSig.Length) == -1)
		                {
		                    matched = false;
		                }
		            }

		            if (matched)
		            {
		                retVal = Formats()[typeIndex];
		                break;
		            }
		        }
		    }


    		return retVal;
		}

		public override void Extract(Stream source, ref Image bmp, ref string extension, ref ExtractStatus fileType, MetadataSink file, bool carveFiles)
		{
			bmp = null;
			fileType = ExtractStatus.Other;
		}
        #endregion

        public override void Carve(DiskStream source, RecordSnapshot file)
        {
            using (new SliceStream(source, file.Id))
            {
                // The size is computed by reading the disk stream directly at the record's offset,
                // and the result goes into the record's FileSize.
                ComputeSize(source, file.Id, ref file.FileSize, null);
            }
        }


        public void ComputeSize(DiskStream source, long offset, ref long loc, MetadataSink fi)
		{
			source.Seek(offset);
			source.Read(SharedBuffer, 0, source.SectorSize());
			// The rule is found by running Detect again on the first sector, and its index in
			// Formats() selects the matching entry in extensions.
			SignatureRule ext = extensions[Formats().IndexOf(Detect(SharedBuffer, source, offset))];

			if (ext.Offset >= 0)
			{
				loc = 0;
				// Forward order reads the field most significant byte first; otherwise the walk
				// starts at the last byte, making the first byte least significant. For example,
				// bytes 00 00 01 00 give 256 forward and 65536 backward, and Adjustment is then
				// added.
				int pos = ext.ForwardScan ? ext.Offset : ext.Offset + ext.Length - 1;
				for (int i = 0; i < ext.Length; i++)
				{
					loc = loc << 8;
					loc += SharedBuffer[pos];
					if (ext.ForwardScan)
						pos++;
					else
						pos--;
				}
				loc += ext.Adjustment;
				return;
			}

			// A rule with no length field and no trailer returns without setting loc.
			if (ext.TrailerBytes == null)
				return;

			loc = 0;
			try
			{
				source.Seek(offset);
				Array.Clear(SharedBuffer, 0, bufferSize);
				int halfBuffer = bufferSize / 2;
				// The number of 1024-byte steps is the limit divided by half the window, so the
				// default limit of 10,000,000 allows 9765 steps. If no trailer is found, loc ends
				// at 1024 times that count.
				int blockCount = ext.Limit / halfBuffer;
				byte[] footer = ext.TrailerBytes;
				for (int block = 0; block < blockCount; block++)
				{
					// The upper half moves down and new data fills the upper half. The search
					// starts just before the midpoint, so a trailer that spans two reads is still
					// found.
					Array.Copy(SharedBuffer, halfBuffer, SharedBuffer, 0, halfBuffer);
					source.Read(SharedBuffer, halfBuffer, halfBuffer);
					int found = Utilities.IndexOfBytes(SharedBuffer, footer, halfBuffer - (footer.Length + 1), bufferSize);
					if (found >= 0)
					{
						// loc counts the bytes before the current upper half, and found is an
						// index within the window. In the first step, a 2-byte trailer at index
						// 1100 gives 1100 - 1024 + 2 = 78.
						loc += found - halfBuffer + footer.Length + ext.TrailerAdjust;
						break;
					}
					loc += halfBuffer;
				}
			}
			catch
			{
			}
		}

		private class SignatureRule
		{
			public FormatType Format;
			public byte[] SignatureBytes;
			/// <summary>
			/// A negative value makes Detect search the whole buffer instead of comparing at a
			/// fixed position.
			/// </summary>
			public int SignatureOffset;
			public byte[] TrailerBytes;
			public int TrailerAdjust;
			public bool ForwardScan;
			public int Adjustment;

			public string Name = StringTable.CachedText15();
			public string Label = StringTable.CachedText15();
			
			/// <summary>
			/// -1 means no length field; ComputeSize then falls back to the trailer search.
			/// </summary>
			public int Offset = -1;
			public int Length = 4;
			/// <summary>
			/// The maximum number of bytes searched for the trailer.
			/// </summary>
			public int Limit = 10000000;
		}
	}
}
