/*
 * Static helpers: byte-order conversion and reading of 16-, 24- and 32-bit values in little-, big-
 * or mixed-endian layout, readable formatting of counts, byte sizes and durations, size-text
 * parsing, epoch date conversion, byte-pattern search, printable-text extraction, file-name
 * cleanup and stack capture of another thread. WriteLog is the shared logging path, keeping a
 * bounded history in RecentLog and, when FileLoggingEnabled is set, also writing to a lazily
 * opened file. The endian readers build on the private SwapBytes overloads, and ReadStreamPreview
 * feeds each block through ExtractPrintableStrings.
 */
using System;

using System.IO;
using System.Collections.Generic;

using System.Runtime.CompilerServices;

using System.Diagnostics;
using System.Threading;

using System.Globalization;

using System.Text;

using System.Linq;

using System.Drawing;
using System.Windows.Forms;


namespace Core {
    public static class Utilities {
        /// <summary>
        /// Mutable box that pairs a value with a cancellation flag, which starts false.
        /// </summary>
        public class ValueHolder {
            public object Value;
            public bool Cancelled = false;
        }
        
        /// <summary>
        /// Hands the target to Process.Start and ignores any exception deriving from
        /// System.Exception, so a failed launch gives no feedback.
        /// </summary>
        public static void OpenTarget(string target) {
            try {
                System.Diagnostics.Process.Start(target);
            } catch(System.Exception) {
                
            }
        }
        
        /// <summary>
        /// Same as OpenTarget, but the bare catch also swallows exceptions that do not derive from
        /// System.Exception.
        /// </summary>
        public static void OpenTargetQuietly(string target) {
            try {
                System.Diagnostics.Process.Start(target);
            } catch {
                
            }
        }
        
        /// <summary>
        /// Computed once at type initialization by a substring test on the OS version string;
        /// WriteLog writes to the console only when this is false.
        /// </summary>
        public static bool IsWindows=Environment.OSVersion.VersionString.Contains(App.Resources.StringTable.CachedText190());
        public static char PathSeparator=Path.DirectorySeparatorChar;
        
        /// <summary>
        /// The three-argument FromArgb yields a fully opaque colour.
        /// </summary>
        public static System.Drawing.Color AccentColor=System.Drawing.Color.FromArgb(115,135,168);
        
        public static bool TryParseInvariantFloat(string text, out float result) {
            // Invariant culture makes "1.5" parse the same under locales that use a comma as the
            // decimal separator.
            return float.TryParse(text, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
        }
        
        /// <summary>
        /// Exchanges the two bytes, e.g. 0x1234 becomes 0x3412; the casts keep the shifted value
        /// within 16 bits.
        /// </summary>
        private static ushort SwapBytes(ushort value) {
            return (ushort)((ushort)((ushort)(value << 8) & 0xFF00) |
                   (ushort)((ushort)(value >> 8) & 0x00FF));
        }
        
        /// <summary>
        /// Mirrors each byte into the opposite position, e.g. 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint SwapBytes(uint value) {
            return ((value & 0x000000FF) << 24) |
                   ((value & 0x0000FF00) << 8) |
                   ((value & 0x00FF0000) >> 8) |
                   ((value & 0xFF000000) >> 24);
            
        }
        
        private static ulong SwapBytes(ulong value) {
            return ((value & 0x00000000000000FF) << 56) |
                   ((value & 0x000000000000FF00) << 40) |
                   ((value & 0x0000000000FF0000) << 24) |
                   ((value & 0x00000000FF000000) << 8) |
                   ((value & 0x000000FF00000000) >> 8) |
                   ((value & 0x0000FF0000000000) >> 24) |
                   ((value & 0x00FF000000000000) >> 40) |
                   ((value & 0xFF00000000000000) >> 56);
        }
        
        /// <summary>
        /// Swapping is its own inverse, so each ToLittleEndian and ToBigEndian method converts both
        /// ways: these swap only on a big-endian host and return the value unchanged on a
        /// little-endian one.
        /// </summary>
        public static ushort ToLittleEndian16(ushort value) {
            if(BitConverter.IsLittleEndian)
                return value;
            else
                return SwapBytes(value);
        }
        
        public static uint ToLittleEndian32(uint value) {
            if(BitConverter.IsLittleEndian)
                return value;
            else
                return SwapBytes(value);
        }
        
        public static ulong ToLittleEndian64(ulong value) {
            if(BitConverter.IsLittleEndian)
                return value;
            else
                return SwapBytes(value);
        }
        
        /// <summary>
        /// The big-endian variants swap on a little-endian host, so a value read with BitConverter
        /// in host order becomes the value the bytes denote in big-endian order.
        /// </summary>
        public static ushort ToBigEndian16(ushort value) {
            if(BitConverter.IsLittleEndian)
                return SwapBytes(value);
            else
                return value;
        }
        
        public static uint ToBigEndian32(uint value) {
            if(BitConverter.IsLittleEndian)
                return SwapBytes(value);
            else
                return value;
        }
        
        public static ulong ToBigEndian64(ulong value) {
            if(BitConverter.IsLittleEndian)
                return SwapBytes(value);
            else
                return value;
        }
        
        public static long Low60Bits(ulong value) {
            // Clearing the top four bits keeps the long result non-negative, e.g.
            // 0xF000000000000001 gives 1.
            return (long)(value & 0x0FFFFFFFFFFFFFFF);
        }
        
        public enum ByteOrder {
            LittleEndian,
            BigEndian,
            MixedEndian
        }
        private const int MaxLogEntries=256;
        
        /// <summary>
        /// Byte 1 is the most significant, then byte 0, byte 3 and byte 2: bytes 01 02 03 04 give
        /// 0x02010403.
        /// </summary>
        public static uint ReadMixedUInt32(byte[] buffer, int offset) {
            return (uint)buffer[offset] << 16 | (uint)buffer[offset + 1] << 24 | buffer[offset + 2] | (uint)buffer[offset + 3] << 8;
        }
        
        /// <summary>
        /// MixedEndian has no 16-bit form here and is read as little-endian. Example on a
        /// little-endian host: bytes 12 34 read big-endian give BitConverter's 0x3412, swapped to
        /// 0x1234.
        /// </summary>
        public static ushort ReadUInt16Ordered(byte[] buffer, int offset, ByteOrder order) {
            if(order==ByteOrder.BigEndian)
                return ToBigEndian16(BitConverter.ToUInt16(buffer, offset));
            else
                return ToLittleEndian16(BitConverter.ToUInt16(buffer, offset));
        }
        
        public static uint ReadUInt32Ordered(byte[] buffer, int offset, ByteOrder order) {
			if(order==ByteOrder.BigEndian)
                return ToBigEndian32(BitConverter.ToUInt32(buffer, offset));
            else if(order==ByteOrder.MixedEndian)
                return ReadMixedUInt32(buffer, offset);
            else
                return ToLittleEndian32(BitConverter.ToUInt32(buffer, offset));
        }
        /// <summary>
        /// The offset parameter is advanced as a local copy only, and the caller's value is
        /// untouched. Bytes 01 02 03 give 0x010203 big-endian, 0x010302 mixed (first byte high,
        /// second low, third middle) and 0x030201 little-endian; the result always fits in the
        /// positive int range.
        /// </summary>
        public static int ReadUInt24Ordered(byte[] buffer, int offset, ByteOrder order) {
            int result;
            if(order==ByteOrder.BigEndian) {
                result=buffer[offset++] << 16;
                result|=buffer[offset++] << 8;
                result|=buffer[offset++];
            }
            else if(order==ByteOrder.MixedEndian) {
                result=buffer[offset++] << 16;
                result|=buffer[offset++];
                result|=buffer[offset++] << 8;
            }
            else {
                result=buffer[offset++];
                result|=buffer[offset++] << 8;
                result|=buffer[offset++] << 16;
            }
            return result;
        }
        
        public static string FormatCount(long value) {
            string result;
            // Values below one billion are shown in millions, e.g. 5,000,000 becomes 5 before
            // formatting; below one trillion in billions; above that in trillions. Negative values
            // take the first branch.
            if(value<1000000000)
                result=(value / 1000000.0).ToString(App.Resources.StringTable.CachedText138())+App.Resources.StringTable.CachedText152();
            else if(value<1000000000000)
                result=(value / 1000000000.0).ToString(App.Resources.StringTable.CachedText138())+App.Resources.StringTable.CachedText153();
            else
                result=(value / 1000000000000.0).ToString(App.Resources.StringTable.CachedText154())+App.Resources.StringTable.CachedText155();
            return result;
        }
        
        public static string FormatBytes(long value) {
            string result;
            // Binary units: below 1 GiB the value is shown in MiB, below 1 TiB in GiB, otherwise
            // in TiB, so 1,610,612,736 bytes becomes 1.5 in the GiB branch. The L suffix keeps
            // 1024 to the fourth power in long arithmetic.
            if(value<1024 * 1024 * 1024)
                result=(value / 1024.0 / 1024.0).ToString(App.Resources.StringTable.CachedText156())+App.Resources.StringTable.CachedText157();
            else if(value<1024L * 1024 * 1024 * 1024)
                result=(value / 1024.0 / 1024.0 / 1024.0).ToString(App.Resources.StringTable.CachedText156())+App.Resources.StringTable.CachedText158();
            else
                result=(value / 1024.0 / 1024.0 / 1024.0 / 1024.0).ToString(App.Resources.StringTable.CachedText156())+App.Resources.StringTable.CachedText159();
            return result;
        }
        
        public static long ParseByteSize(string text) {
            string normalized=text.ToLower().Trim();
            // Text matching the CachedText160 or CachedText161 prefix or the CachedText162 suffix
            // is read as hexadecimal once those markers and CachedText163 are replaced. Hex
            // detection comes before the size suffixes, so a hex-marked value never takes the
            // scaling branches.
            if(normalized.StartsWith(App.Resources.StringTable.CachedText160())||normalized.StartsWith(App.Resources.StringTable.CachedText161())||normalized.EndsWith(App.Resources.StringTable.CachedText162())) {
                normalized=normalized.Replace(App.Resources.StringTable.CachedText160(),App.Resources.StringTable.CachedText15()).Replace(App.Resources.StringTable.CachedText162(),App.Resources.StringTable.CachedText15()).Replace(App.Resources.StringTable.CachedText163(),App.Resources.StringTable.CachedText15());
                return Convert.ToInt64(normalized, 16);
            }
            else if(normalized.EndsWith(App.Resources.StringTable.CachedText164())) {
                // Each size suffix is stripped and the rest parsed recursively, then scaled by
                // 1024 or 1024*1024; Replace strips every occurrence of the suffix text.
                // Unparsable text makes Convert.ToInt64 throw, and nothing here catches it.
                return ParseByteSize(normalized.Replace(App.Resources.StringTable.CachedText164(),App.Resources.StringTable.CachedText15()))*1024;
            }
            else if(normalized.EndsWith(App.Resources.StringTable.CachedText165())) {
                return ParseByteSize(normalized.Replace(App.Resources.StringTable.CachedText165(),App.Resources.StringTable.CachedText15()))*1024*1024;
            }
            else
                return Convert.ToInt64(normalized);
        }
        
        public static string FormatDuration(ulong seconds) {
            // For 3725 seconds, minutes is 62 and hours 1, giving hours, 62 % 60 = 2 and 3725 % 60
            // = 5, each padded by the CachedText166 format. Under an hour, minutes are shown
            // unwrapped.
            ulong minutes=seconds / 60;
            ulong hours=minutes / 60;
            if(hours>0) {
                return hours.ToString()+App.Resources.StringTable.CachedText16()+(minutes % 60).ToString(App.Resources.StringTable.CachedText166())+App.Resources.StringTable.CachedText16()+(seconds % 60).ToString(App.Resources.StringTable.CachedText166());
            }
            else {
                return minutes.ToString()+App.Resources.StringTable.CachedText16()+(seconds % 60).ToString(App.Resources.StringTable.CachedText166());
            }
        }
        
        public static DateTime FromMacEpochSeconds(ulong seconds) {
            // Counts seconds from 1904-01-01 UTC. If AddSeconds throws because the result passes
            // DateTime.MaxValue, the epoch itself is returned.
            var result=new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try {
                result=result.AddSeconds(seconds);
            } catch {
                
            }
            return result;
        }
        
        public static DateTime FromFileTimeToLocal(long fileTime) {
            DateTime result;
            try {
                // Adds a fixed tick offset, treats the sum as UTC DateTime ticks, then converts to
                // local time. An out-of-range result yields default(DateTime) rather than an
                // exception.
                result=new DateTime(fileTime+504911232000000000L, DateTimeKind.Utc);
                result=result.ToLocalTime();
            } catch {
                return default(DateTime);
            }
            return result;
        }
        
        public static string Rot13(string text) {
            char[] chars=text.ToCharArray();
            // Rotates only ASCII letters by 13 within their case, so applying it twice restores
            // the input: 'a' (97) becomes 110 'n', and 'n' (110) is above 109 and goes back to 97.
            // Other characters pass through unchanged.
            for(int i=0;i<chars.Length;i++) {
                int code=(int)chars[i];
                if(code>=97&&code<=122) {
                    if(code>109)
                        code-=13;
                    else
                        code+=13;
                }
                else if(code>=65&&code<=90) {
                    if(code>77)
                        code-=13;
                    else
                        code+=13;
                }
                chars[i]=(char)code;
            }
            return new string(chars);
        }
        
        public static void WriteLog(string message) {
            if(!IsWindows)Console.WriteLine(message);
            // RecentLog is also the lock object, so readers of the queue should lock it too. It
            // keeps the newest 256 messages by dropping the oldest after each enqueue beyond that.
            lock(RecentLog) {
                RecentLog.Enqueue(message);
                if(RecentLog.Count > 256) RecentLog.Dequeue();
                if(FileLoggingEnabled) {
                    // The log file is opened on first use with append false, overwriting earlier
                    // content. If opening fails, logWriter stays null and the open is retried on
                    // the next message.
                    if(logWriter == null) try { logWriter = new StreamWriter(App.Resources.StringTable.CachedText167(), false); } catch {}
                    if(logWriter != null) {
                        lock(logWriter) {
                            logWriter.WriteLine(message);
                            // Flushing every line keeps the file current even if the process ends
                            // abruptly.
                            logWriter.Flush();
                        }
                    }
                }
            }
            
        }
        
        /// <summary>
        /// Read on every WriteLog call, so it can be switched at any time; turning it on opens the
        /// file at the next message.
        /// </summary>
        public static bool FileLoggingEnabled=false;
        
        public static Queue<string> RecentLog=new Queue<string>();
        private static StreamWriter logWriter=null;
        public static void LogException(Exception exception) {

            // Only the stack trace is logged, not the exception's type or message.
            WriteLog(exception.StackTrace);
        }
        
        public static void DisposeQuietly(IDisposable disposable) {
            try {
                // A null argument is a no-op and exceptions from Dispose are swallowed.
                if(disposable != null) disposable.Dispose();
            } catch {}
        }
        
        /// <summary>
        /// Naive search for the first full occurrence of pattern in [start, end), with end
        /// exclusive; the whole pattern must fit before end. For end 10 and a 3-byte pattern, limit
        /// is 8, so the last candidate is index 7, covering 7..9. Returns -1 if nothing is found;
        /// an empty pattern matches at start.
        /// </summary>
        public static int IndexOfBytes(byte[] data, byte[] pattern, int start, int end) {
            int found=-1;
            int limit=end-pattern.Length+1;
            for(int i=start;i<limit;i++) {
                var match=true;
                for(int j=0;j<pattern.Length;j++) {
                    if(data[i+j]!=pattern[j]) {
                        match=false;
                        break;
                    }
                }
                if(match) {
                    found=i;
                    break;
                }
            }
            return found;
        }
        
        public static int IndexOfAscii(byte[] data, string pattern, int start, int end) {
            // ASCII encoding replaces non-ASCII characters with '?', so only ASCII patterns match
            // as written.
            var patternBytes=System.Text.Encoding.ASCII.GetBytes(pattern);
            return IndexOfBytes(data, patternBytes, start, end);
        }
        
        /// <summary>
        /// Compares count bytes starting at both offsets; a count of 0 returns true.
        /// </summary>
        public static bool BytesMatchAt(byte[] data, int dataOffset, byte[] other, int otherOffset, int count) {
            var match=true;
            for(int i=0;i<count;i++) {
                if(data[dataOffset]!=other[otherOffset]) {
                    match=false;
                    break;
                }
                dataOffset++;
                otherOffset++;
            }
            return match;
        }
        
        /// <summary>
        /// Copies up to count bytes in 32 KiB chunks, looping over short reads; if the source ends
        /// first it stops early without error.
        /// </summary>
        public static void CopyBytes(Stream source, Stream destination, int count) {
            byte[] buffer=new byte[32*1024];
            while(count>0) {
                int chunk=count;
                if(chunk>buffer.Length)
                    chunk=buffer.Length;
                int read=source.Read(buffer, 0, chunk);
                if(read==0) {
                    break;
                }
                destination.Write(buffer, 0, read);
                count-=read;
            }
        }
        
        public static string ReadStreamPreview(Stream stream, int maxLength) {
            
            // Rewinds first, so the stream must support seeking, and it is left positioned after
            // the last block read.
            stream.Seek(0, SeekOrigin.Begin);
			byte[] buffer=new byte[1024];
            int position=0;
            int chunk;
            StringBuilder text=new StringBuilder(1024);
            // Text is extracted separately for each 1 KiB block, so a printable run crossing a
            // block boundary is judged in two parts. Reading stops once the text exceeds
            // maxLength, so the result can overshoot by up to one block's output.
            while(position<stream.Length) {
                chunk=buffer.Length;
                if(chunk+position>stream.Length)
                    chunk=(int)(stream.Length-position);
                stream.Read(buffer, 0, chunk);
                position+=chunk;
                text.Append(ExtractPrintableStrings(buffer, 0, chunk));
                if(text.Length>maxLength) {
                    break;
                }
            }
            return text.ToString();
        }
        
        /// <summary>
        /// Printable ASCII from space to '~' plus tab is collected into pending until pending
        /// exceeds 16 characters. It is then flushed and inRun set, so further printable bytes go
        /// straight to the output. Any other byte, except CR or LF, ends the run and discards
        /// pending, so runs of 16 or fewer characters are dropped. For 20 letters, the first 17 are
        /// flushed together and the last 3 appended directly.
        /// </summary>
        public static string ExtractPrintableStrings(byte[] data, int offset, int count) {
            
            StringBuilder text=new StringBuilder(1024);
            StringBuilder pending=new StringBuilder(32);
            bool inRun=false;
            int index=0;
            char current;
            int lineBreaks=0;
            while(index<count) {
                current=(char)data[offset+index++];
                if((current>=' '&&current<='~')||current=='\t') {
                    if(inRun)
                        text.Append(current);
                    else
                        pending.Append(current);
                    lineBreaks=0;
                }
                else if(current=='\r'||current=='\n') {
                    // Of consecutive CR or LF bytes, only the first four emit CachedText168, so
                    // long blank stretches are capped. That text also counts toward pending's
                    // length.
                    if(lineBreaks<4) {
                        if(inRun)
                            text.Append(App.Resources.StringTable.CachedText168());
                        else
                            pending.Append(App.Resources.StringTable.CachedText168());
                    }
                    lineBreaks++;
                }
                else {
                    lineBreaks=0;
                    inRun=false;
                    if(pending.Length>0)
                        pending.Length=0;
                }
                if(pending.Length>16) {
                    text.Append(pending.ToString());
                    pending.Length=0;
                    inRun=true;
                }
            }
            
            return text.ToString();
        }
        
        public static string TruncateAtNull(string text) {
            // Returns the text up to the first NUL character, or the whole text if there is none.
            var nullIndex=text.IndexOf('\0');
            if(nullIndex<0)
                return text;
            else
                return text.Substring(0, nullIndex);
        }
        
        public static string FormatSecondsRounded(long milliseconds) {
            // Rounds up to whole seconds: 1001 ms gives 2 and 0 ms gives 0.
            var seconds=(long)Math.Ceiling(milliseconds/1000.0);
            return string.Format(App.Resources.StringTable.CachedText169(),seconds)+App.Resources.StringTable.CachedText170();
        }
        
        public static string SanitizeFileName(string name) {
            string result=name;
            // Names over 64 characters are cut to 64. If the part after the last dot is shorter
            // than 16 characters, it is re-appended after CachedText171, e.g. a 70-character name
            // ending ".txt" keeps its first 64 characters plus "txt".
            if(result.Length>64) {
                var parts=name.Split('.');
                if(parts.Length>1&&parts[parts.Length-1].Length<16)
                    result=result.Substring(0, 64)+App.Resources.StringTable.CachedText171()+parts[parts.Length-1];
                else
                    result=result.Substring(0, 64);
            }
            // Splits on every character in Path.GetInvalidFileNameChars and rejoins the pieces
            // with CachedText172, then replaces any remaining colons with underscores.
            return string.Join(App.Resources.StringTable.CachedText172(),result.Split(Path.GetInvalidFileNameChars())).Replace(':', '_');
        }

        /// <summary>
        /// Returns true at the first candidate found; an empty array gives false.
        /// </summary>
        public static bool ContainsAny(string text, string[] candidates) {
            for(int i=0;i<candidates.Length;i++)
                if(text.Contains(candidates[i])) return true;
            return false;
        }
        
        /// <summary>
        /// String.EndsWith(string) compares culture-sensitively, unlike the ordinal Contains in
        /// ContainsAny.
        /// </summary>
        public static bool EndsWithAny(string text, string[] candidates) {
            for(int i=0;i<candidates.Length;i++)
                if(text.EndsWith(candidates[i])) return true;
            return false;
        }
        
        /// <summary>
        /// Converts each pair of hex digits to one byte. Odd-length text, a non-hex digit or a null
        /// string raises an exception that is caught, and null is returned.
        /// </summary>
        public static byte[] HexToBytes(string hex) {
            try {
                int length=hex.Length;
                byte[] bytes=new byte[length / 2];
                for(int i=0;i<length;i+=2)
                    bytes[i / 2]=Convert.ToByte(hex.Substring(i, 2), 16);
                return bytes;
            } catch {
            }
            return null;
        }
        
        public static string GetDotNetVersion() {
            try {
                // Reads from the 32-bit registry view of HKLM; a missing key leaves key null, and
                // the resulting exception returns CachedText187 plus the message.
                using(var key=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(App.Resources.StringTable.CachedText173())) {
                    int release=Convert.ToInt32(key.GetValue(App.Resources.StringTable.CachedText174()));
                    // Thresholds are checked in descending order and the first one reached wins: a
                    // release of 461000 fails 461308 but passes 460798, giving CachedText178.
                    if(release>=528040)
                        return App.Resources.StringTable.CachedText175();
                    else if(release>=461808)
                        return App.Resources.StringTable.CachedText176();
                    else if(release>=461308)
                        return App.Resources.StringTable.CachedText177();
                    else if(release>=460798)
                        return App.Resources.StringTable.CachedText178();
                    else if(release>=394802)
                        return App.Resources.StringTable.CachedText179();
                    else if(release>=394254)
                        return App.Resources.StringTable.CachedText180();
                    else if(release>=393295)
                        return App.Resources.StringTable.CachedText181();
                    else if(release>=393273)
                        return App.Resources.StringTable.CachedText182();
                    else if(release>=379893)
                        return App.Resources.StringTable.CachedText183();
                    else if(release>=378675)
                        return App.Resources.StringTable.CachedText184();
                    else if(release>=378389)
                        return App.Resources.StringTable.CachedText185();
                    else
                        return App.Resources.StringTable.CachedText186();
                }
            } catch(Exception exception) {
                return App.Resources.StringTable.CachedText187()+exception.Message;
            }
        }
        
        /// <summary>
        /// The helper thread is started and waited on before the target is suspended, because
        /// StackTrace(Thread, bool) needs a suspended thread. While the capture runs, the helper
        /// calls Resume on the target every 500 ms until released, so the target does not stay
        /// suspended indefinitely.
        /// </summary>
        public static string CaptureThreadStack(Thread thread) {
			var capture=new StackCapture();
            capture.Target=thread;
            capture.ReadySignal=new ManualResetEvent(false);
            try {
                capture.ReleaseSignal=new ManualResetEvent(false);
                try {
                    var helper=new Thread(new ThreadStart(capture.Run));
                    helper.Name=App.Resources.StringTable.CachedText188();
                    try {
                        helper.Start();
                        capture.ReadySignal.WaitOne();
                        capture.Target.Suspend();

                        System.Diagnostics.StackTrace trace=null;
                        try {
                            trace=new StackTrace(capture.Target, true);
                        } catch(ThreadStateException) {
                            
                        }
                        try {
                            capture.Target.Resume();
                        } catch(ThreadStateException) {
                            
                        }
                            
                        // CachedText189 is returned when the target's state prevented taking a
                        // trace.
                        return trace==null?App.Resources.StringTable.CachedText189():trace.ToString();
                    } finally {
                        // The helper is released and joined before the events are disposed, since
                        // it is still waiting on ReleaseSignal. The nested finally blocks dispose
                        // each event only if it was created.
                        capture.ReleaseSignal.Set();
                        helper.Join();
                    }
                } finally {
                    capture.ReleaseSignal.Dispose();
                }
            } finally {
                capture.ReadySignal.Dispose();
            }
        }
        
        private sealed class StackCapture {
            public Thread Target;
            public ManualResetEvent ReadySignal;
            public ManualResetEvent ReleaseSignal;
            internal void Run() {
                ReadySignal.Set();
                // Resume throws ThreadStateException when the target is not suspended; that and
                // any other exception are ignored so the loop keeps waiting.
                while (!(this.ReleaseSignal.WaitOne(500)))
                {
                    try {
                        Target.Resume();
                    } catch(Exception) {
                    }
                }
            }
        }
    }
}
