/*
 * Recognises text that begins with an XML declaration and picks one of five formats from the name
 * of the first qualifying tag. Carving searches forward for that tag's closing form. ExtractTags
 * is the tag scanner shared by Detect and Carve. Both skip the first tag, any tag containing
 * either of two cached substrings, and any tag starting with '?', then take the first
 * whitespace-separated word of the next tag. Carve uses SharedBuffer as a 32 KB window, so that
 * buffer must hold at least xmlInitialReadSize bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using Core;
using App.Resources;
using ObriRa.Formats;

namespace App.Forms
{
    public class XmlParser : Carver
    {
        private int xmlInitialReadSize = 32768;

        /// <summary>
        /// Cutting the tag text at the first space, tab, CR or LF drops any attributes, so "root
        /// a=1" becomes "root".
        /// </summary>
        char[] separators = new char[] { ' ', '\t', '\r', '\n' };

        public XmlParser()
        {
            Formats().Add(new FormatDefinition(this, FormatType.Documents, true, StringTable.CachedText1212(), StringTable.CachedText2073()));
            Formats().Add(new FormatDefinition(this, FormatType.Pictures, true, StringTable.CachedText1109(), StringTable.CachedText2074()));
            Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText365(), StringTable.CachedText2075()));
            Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1109(), StringTable.CachedText2076()));
            Formats().Add(new FormatDefinition(this, FormatType.Other, true, StringTable.CachedText1212(), StringTable.CachedText2077()));
        }

        public override FormatDefinition Detect(byte[] buffer, DiskStream sender, long location)
        {
            FormatDefinition ret = null;

            if (buffer[0] == '<' && buffer[1] == '?' && buffer[2] == 'x' && buffer[3] == 'm' && buffer[4] == 'l')
            {
                // if the file looks like XML, check the root tag name to see which kind of document it is
                try
                {
                    List<string> tags = ExtractTags(buffer, buffer.Length);
                    if (tags.Count > 0)
                    {
                        string rootTagName = StringTable.CachedText15();
                        // Starting at index 1 skips tags[0], which is the declaration, since the
                        // buffer begins with it.
                        for (int t = 1; t < tags.Count; t++)
                        {
                            if (!tags[t].Contains(StringTable.CachedText2078()) && !tags[t].Contains(StringTable.CachedText2079()) && tags[t][0] != '?')
                            {
                                rootTagName = tags[t].Trim();
                                break;
                            }
                        }

                        string[] tempStrings = rootTagName.Split(separators);
                        if (tempStrings.Length > 0)
                        {
                            rootTagName = tempStrings[0];
                        }

                        // The lowercased name is compared with four cached names in turn, and the
                        // first match sets the format.
                        if (ret == null && rootTagName.ToLower() == StringTable.CachedText2184())
                        {
                            ret = Formats()[1];
                        }
                        if (ret == null && rootTagName.ToLower() == StringTable.CachedText2185())
                        {
                            ret = Formats()[2];
                        }
                        if (ret == null && rootTagName.ToLower() == StringTable.CachedText2186())
                        {
                            ret = Formats()[3];
                        }
                        if (ret == null && rootTagName.ToLower() == StringTable.CachedText2187())
                        {
                            ret = Formats()[4];
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception, such as an empty tag reaching the character test, is logged,
                    // and the format falls back to format 0 below.
                    Utilities.WriteLog(String.Format(StringTable.CachedText1059(),
                        Formats()[0].Name(), location.ToString(), e.Message));
                }

                // otherwise it should be a normal text file
                if (ret == null)
                {
                    ret = Formats()[0];
                }
            }

            return ret;
        }

        public override void Extract(Stream stream, ref Image img, ref string foldername, ref ExtractStatus status, MetadataSink metadata, bool scanOnly)
        {
            status = ExtractStatus.Text;
            StreamReader reader = new StreamReader(stream);
            foldername = reader.ReadToEnd();
        }

        /// <summary>
        /// Finds the length by reading in 16 KB halves with a sliding window, looking for the
        /// closing tag of the root element. The search gives up after 1000 steps, about 16 MB, and
        /// record.FileSize then holds the full scanned amount.
        /// </summary>
        public override void Carve(DiskStream dataStream, RecordSnapshot record)
        {
            record.FileSize = 0;
            Array.Clear(SharedBuffer, 0, xmlInitialReadSize);

            int len;
            int toRead = xmlInitialReadSize / 2;
            string endOfXmlTag = StringTable.CachedText2188();

            dataStream.Seek(record.Id);
            // This first read only serves to find the root tag name. The window is cleared and the
            // data is read again from record.Id below.
            dataStream.Read(SharedBuffer, 0, xmlInitialReadSize);

            try
            {
                List<string> tags = ExtractTags(SharedBuffer, xmlInitialReadSize);
                string rootTagName = StringTable.CachedText15();
                for (int t = 1; t < tags.Count; t++)
                {
                    if (!tags[t].Contains(StringTable.CachedText2078()) && !tags[t].Contains(StringTable.CachedText2079()) && tags[t][0] != '?')
                    {
                        rootTagName = tags[t].Trim();
                        break;
                    }
                }

                // Split always returns at least one element, so this branch always runs. The
                // initial endOfXmlTag survives only when an exception was caught.
                string[] tempStrings = rootTagName.Split(separators);
                if (tempStrings.Length > 0)
                {
                    rootTagName = tempStrings[0];
                    endOfXmlTag = StringTable.CachedText2189() + rootTagName + StringTable.CachedText2190();
                }
            }
            catch { }

            Array.Clear(SharedBuffer, 0, xmlInitialReadSize);

            dataStream.Seek(record.Id);
            for (int i = 0; i < 1000; i++)
            {
                Array.Copy(SharedBuffer, toRead, SharedBuffer, 0, toRead);
                dataStream.Read(SharedBuffer, toRead, toRead);
                // The search starts endOfXmlTag.Length + 1 bytes before the new half, so a closing
                // tag split across two reads is still found.
                len = Utilities.IndexOfAscii(SharedBuffer, endOfXmlTag, (toRead - endOfXmlTag.Length - 1), xmlInitialReadSize);
                if (len >= 0)
                {
                    // len is an index into the 32 KB window, whose second half begins at the
                    // current FileSize. So the end equals FileSize plus len minus toRead plus the
                    // tag length.
                    record.FileSize += len - toRead + endOfXmlTag.Length;
                    return;
                }
                record.FileSize += toRead;
            }
        }

        /// <summary>
        /// Collects the text between each '&lt;' and its matching '&gt;', counting nesting, so
        /// "&lt;a&lt;b&gt;&gt;" gives one entry, "a&lt;b&gt;". A '&gt;' that takes the count to
        /// zero or below resets it and ends an entry that began at the last recorded start.
        /// </summary>
        public List<string> ExtractTags(byte[] source, int length)
        {
            List<string> matchList = new List<string>();
            try
            {
                int idx = 0;
                int thisStart = 0;
                int counter = 0;
                for (; idx < length; idx++)
                {
                    if (source[idx] == '<')
                    {
                        if (counter == 0)
                        {
                            thisStart = idx;
                        }
                        counter++;
                    }
                    else if (source[idx] == '>')
                    {
                        counter--;
                        if (counter <= 0)
                        {
                            counter = 0;
                            matchList.Add(Encoding.ASCII.GetString(source, thisStart + 1, idx - thisStart - 1));
                        }
                    }
                }

                // Adds the text from the last recorded start to the end of the scanned length,
                // whether or not that tag closed. For "<a>" the list becomes "a" followed by "a>".
                if (idx > thisStart + 1)
                {
                    matchList.Add(Encoding.ASCII.GetString(source, thisStart + 1, idx - thisStart - 1));
                }
            }
            catch (Exception e)
            {
                // On an exception, for example when length exceeds the source, the tags gathered
                // so far are returned after logging.
                Utilities.WriteLog(String.Format(StringTable.CachedText1280(),
                    Formats()[0].Name(), e.Message));
            }
            return matchList;
        }
    }
}
