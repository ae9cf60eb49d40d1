/*
 * Builds one list of carver instances and several format lists picked out of them by name, then
 * hands these lists out to callers. The static initializers run in declaration order. The carver
 * list is created first, and each category list is then filled by FindFormats, which walks every
 * carver's formats through Carvers(). The getters return the live list objects, not copies, so a
 * caller that adds or removes entries changes what every other caller sees. RegisterCarver can
 * append carvers later, but the category lists are never rebuilt.
 */
using System.Collections.Generic;
using App.Resources;

namespace Core
{
    /// <summary>
    /// Holds the registered carvers and the lists of file formats built from them.
    /// </summary>
    public static class CarverRegistry
    {
        /// <summary>
        /// Returns the same list object on every call. CreateCarvers fills it during type
        /// initialization, and RegisterCarver appends to it.
        /// </summary>
        public static List<Carver> Carvers()
        {
            return custFormatCheckers;
        }

        public static List<FormatDefinition> DocumentFormats()
        {
            return generalFileFormats;
        }

        public static List<FormatDefinition> ArchiveFormats()
        {
            return archivalFileFormats;
        }

        public static List<FormatDefinition> AudioFormats()
        {
            return musicFileFormats;
        }

        public static List<FormatDefinition> VideoFormats()
        {
            return pictureFileFormats;
        }

        /// <summary>
        /// Built from three of the names used for the list that VideoFormats returns, so its
        /// entries are the same FormatDefinition objects found there.
        /// </summary>
        public static List<FormatDefinition> CompactVideoFormats()
        {
            return videoFileFormats;
        }

        /// <summary>
        /// Also a subset of the VideoFormats names, using a different three, so its entries are
        /// shared with that list as well.
        /// </summary>
        public static List<FormatDefinition> MinimalVideoFormats()
        {
            return ogFileFormats;
        }

        /// <summary>
        /// Returns the formats whose names match the given names, ordered by the given names rather
        /// than by carver. A name that matches no format adds nothing. A name matched by formats
        /// from two carvers adds both, and a name given twice adds its formats twice. It reads the
        /// carvers through Carvers(), so it can run only after custFormatCheckers has been
        /// assigned.
        /// </summary>
        private static List<FormatDefinition> FindFormats(string[] names)
        {
            var result = new List<FormatDefinition>();
            foreach (var name in names)
            {
                foreach (var carver in Carvers())
                {
                    foreach (var format in carver.Formats())
                    {
                        // Lowering both sides under the current culture makes the comparison
                        // case-insensitive.
                        if (format.Name().ToLower() == name.ToLower())
                        {
                            result.Add(format);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates one instance of each built-in carver. Each carver's constructor fills its own
        /// format list, which FindFormats later searches.
        /// </summary>
        private static List<Carver> CreateCarvers()
        {
            var carvers = new List<Carver>() {new FormatHandlers.JpegHandler(), new FormatHandlers.PngCarver(),
                new FormatHandlers.GifCarver(), new FileFormats.BmpCarver(), new FileFormats.OleDocumentFormat(), new App.Forms.ZipArchiveFormat(), new FormatHandlers.RiffMediaHandler(),
                new FormatHandlers.MidiFileHandler(), new App.Forms.TiffImageFormat(), new FormatHandlers.FujiRawHandler(), new FormatHandlers.PsdCarver(),
                new FormatHandlers.BackupFormatHandler(), new FormatHandlers.PdfCarver(), new App.Forms.XmlParser(), new FormatHandlers.RtfHandler(), new App.Forms.WordPerfectParser(), new FormatHandlers.AccessDatabaseHandler(),
                new FileFormats.FlvCarver(), new FormatHandlers.IconFormatHandler(), new FileFormats.AsfCarver(), new FormatHandlers.MediaFileCarver(), new FormatHandlers.IsoImageHandler(), new FormatHandlers.RarArchiveHandler(), new FormatHandlers.OutlookStoreHandler(),
                new FileFormats.ArchiveHeaderFormat(), new FileFormats.IconResourceExtractor(), new FormatHandlers.StuffItHandler(), new FormatHandlers.SunRasterHandler(), new FormatHandlers.ContactSheetHandler(), new FormatHandlers.HtmlFormatHandler(), new FormatHandlers.GzipFormatHandler(),
                new FileFormats.DwgDrawing(), new FileFormats.SectionedText(), new FormatHandlers.RealMediaHandler(), new FileFormats.MatroskaFile(), new FileFormats.CabCarver(), new FileFormats.ChmCarver(),
                new FormatHandlers.SzddHandler(), new FormatHandlers.DocumentHeaderHandler(), new FormatHandlers.PalmDocumentHandler(), new FileFormats.FlacCarver(), new FileFormats.AuCarver(), new FormatHandlers.IffFormatHandler(),
                new App.Forms.DocumentSignatureParser(), new FileFormats.ScanningFormat(), new App.Forms.MetafileParser(), new FormatHandlers.MovieAtomHandler(), new FileFormats.FixedHeaderFormat(),
                new FileFormats.BlockChainFormat(), new FileFormats.JavaClassHandler(), new App.Forms.TrueTypeFontParser(), new FileFormats.PictureHandler(), new FormatHandlers.PnmCarver(), new FormatHandlers.PictureCatalogHandler(),
                new FileFormats.ElfBinary(), new FileFormats.ScannedStreamFormat(), new FileFormats.RiffCarver(), new App.Forms.VCardParser(), new FormatHandlers.LightFieldPictureHandler(), new FormatHandlers.SqliteHandler(), new FileFormats.ListHostControl(), new FileFormats.BpgCarver(),
                new FileFormats.FlifCarver(), new FileFormats.EnCaseEvidence(), new FormatHandlers.TextHeaderHandler(), new FormatHandlers.LucamHandler(), new FileFormats.FitsExtractor(), new FileFormats.BlendCarver(), new FileFormats.VideoTsIfo(),
            };

            // This carver takes its format definitions from the data passed to it. It is kept only
            // when that data yields at least one format.
            var signatureCarver = new FileFormats.XmlSignatureHandler(StringTable.CachedText441());

            if (signatureCarver.Formats().Count > 0)
            {
                carvers.Add(signatureCarver);
            }
            return carvers;
        }

        /// <summary>
        /// Adds a carver defined by the given data to the shared list, again only when it yields a
        /// format. Its formats can be reached through Carvers(), but they never appear in the
        /// category lists, which were built at type initialization.
        /// </summary>
        public static void RegisterCarver(byte[] data)
        {
            var carver = new FileFormats.XmlSignatureHandler(data);

            if (carver.Formats().Count > 0)
            {
                Carvers().Add(carver);
            }
        }

        /// <summary>
        /// Must stay declared before the format lists below. Static fields initialize in text
        /// order, and FindFormats reads this field through Carvers(). Moved any later, it would
        /// still be null there, and type initialization would throw.
        /// </summary>
        static readonly System.Collections.Generic.List<Carver> custFormatCheckers = CreateCarvers();
        /// <summary>
        /// Each array names the formats of one category. A category's entries follow the order of
        /// its names, not the order of the carvers.
        /// </summary>
        static readonly System.Collections.Generic.List<FormatDefinition> generalFileFormats = FindFormats(new string[] { StringTable.CachedText442(), StringTable.CachedText443(), StringTable.CachedText444(), StringTable.CachedText445(), StringTable.CachedText446(), StringTable.CachedText447(), StringTable.CachedText448(), StringTable.CachedText449(), StringTable.CachedText450(), StringTable.CachedText451(), StringTable.CachedText452(), StringTable.CachedText453(), StringTable.CachedText454(), StringTable.CachedText455(), StringTable.CachedText456(), StringTable.CachedText457(), StringTable.CachedText458(), StringTable.CachedText459(), StringTable.CachedText460(), StringTable.CachedText461(), StringTable.CachedText462(), StringTable.CachedText463() });
        static readonly System.Collections.Generic.List<FormatDefinition> archivalFileFormats = FindFormats(new string[] { StringTable.CachedText464(), StringTable.CachedText465(), StringTable.CachedText466(), StringTable.CachedText467(), StringTable.CachedText468(), StringTable.CachedText469(), StringTable.CachedText470(), StringTable.CachedText471(), StringTable.CachedText472(), StringTable.CachedText473(), StringTable.CachedText474(), StringTable.CachedText475(), StringTable.CachedText476(), StringTable.CachedText477(), StringTable.CachedText478(), StringTable.CachedText479(), StringTable.CachedText480() });
        static readonly System.Collections.Generic.List<FormatDefinition> musicFileFormats = FindFormats(new string[] { StringTable.CachedText481(), StringTable.CachedText482(), StringTable.CachedText483(), StringTable.CachedText484(), StringTable.CachedText485(), StringTable.CachedText84(), StringTable.CachedText486(), StringTable.CachedText487(), StringTable.CachedText488(), StringTable.CachedText489(), StringTable.CachedText490() });
        static readonly System.Collections.Generic.List<FormatDefinition> pictureFileFormats = FindFormats(new string[] { StringTable.CachedText491(), StringTable.CachedText492(), StringTable.CachedText493(), StringTable.CachedText494(), StringTable.CachedText495(), StringTable.CachedText496(), StringTable.CachedText497(), StringTable.CachedText498(), StringTable.CachedText499(), StringTable.CachedText500(), StringTable.CachedText501() });
        static readonly System.Collections.Generic.List<FormatDefinition> videoFileFormats = FindFormats(new string[] { StringTable.CachedText495(), StringTable.CachedText496(), StringTable.CachedText501() });
        static readonly System.Collections.Generic.List<FormatDefinition> ogFileFormats = FindFormats(new string[] { StringTable.CachedText493(), StringTable.CachedText494(), StringTable.CachedText499() });
        public static System.Collections.Generic.List<FormatDefinition> ExtraFormats = new System.Collections.Generic.List<FormatDefinition>();
    }
}
