/*
 * Loads translation tables from an XML blob supplied by Loader and looks strings up by key.
 * Initialize reads the current thread's culture name, parses the XML into one dictionary per
 * culture, picks a default table and, by language prefix, an active table. Each lookup method
 * calls Initialize lazily while no default table exists. Lookups fall back from the chosen table
 * to the default table and finally to the key itself.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace Core {
    public static class Localizer {
        
        /// <summary>
        /// Returns the raw XML bytes that Initialize parses; without a loader Initialize stops
        /// after detecting the culture and builds no tables.
        /// </summary>
        public delegate byte[] ResourceLoader();
        
        /// <summary>
        /// Starts as the same string that later names the default table and is replaced by the
        /// current thread's culture name when that can be read.
        /// </summary>
        public static string CultureName;
        
        private static Dictionary<string, string> activeTable;
        private static Dictionary<string, string> defaultTable;
        /// <summary>
        /// Maps each culture name to its key-to-text table; CultureNames lists the same names,
        /// sorted after loading.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> tables;
        
        public static List<string> CultureNames;
        
        public static ResourceLoader Loader;
        
        public static void Initialize() {
            Utilities.WriteLog(App.Resources.StringTable.CachedText191());
            
            CultureName = App.Resources.StringTable.CachedText192();
            try {
                CultureName=System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            } catch {
                
            }
            Utilities.WriteLog(App.Resources.StringTable.CachedText193()+CultureName);
            
            if(Loader == null) return;
            
            tables=new Dictionary<string, Dictionary<string, string>>();
            CultureNames=new List<string>();
            
            Utilities.WriteLog(App.Resources.StringTable.CachedText194());
            
            using (MemoryStream stream=new MemoryStream(Loader())) {
                var document = new XmlDocument();
                document.Load(stream);
                foreach (XmlNode root in document.ChildNodes) {
                    if (root.Name == App.Resources.StringTable.CachedText195()) {
                        foreach (XmlNode entry in root.ChildNodes) {
                            for (int i = 0 ; i < entry.ChildNodes.Count ; i++) {
                                // A culture table is created only for child elements of an entry
                                // whose first attribute has the CachedText196 value, so that entry
                                // declares the set of cultures by its child element names. Every
                                // entry needs at least one attribute.
                                if (tables.ContainsKey(entry.ChildNodes[i].Name) == false && entry.Attributes[0].Value == App.Resources.StringTable.CachedText196()) {
                                    tables.Add (entry.ChildNodes[i].Name, new Dictionary<string, string>());
                                    CultureNames.Add(entry.ChildNodes[i].Name);
                                }
                                Dictionary<string, string> table = null;
                                tables.TryGetValue(entry.ChildNodes[i].Name, out table );
                                // The entry's first attribute value is the lookup key and the
                                // child's inner text is the translation. Children naming an
                                // undeclared culture are ignored, and Dictionary.Add throws on a
                                // key repeated within one culture, which aborts Initialize.
                                if (table != null) table.Add(entry.Attributes[0].Value, entry.ChildNodes[i].InnerText);
                            }
                        }
                    }
                }
                
                // If no culture of this name was declared, the indexer throws
                // KeyNotFoundException.
                defaultTable=tables[App.Resources.StringTable.CachedText192()];
                
                // Sorting decides which culture wins the prefix match below: for CultureName
                // "fr-CA" and cultures "fr-FR" and "fr-BE", the language is "fr" and "fr-BE",
                // alphabetically first, becomes active. With no match, activeTable keeps its
                // earlier value.
                CultureNames.Sort();
                
                try {
                    string language=CultureName.Split('-')[0];
                    for(int i=0;i<CultureNames.Count;i++) {
                        if(CultureNames[i].Split('-')[0]==language) {
                            activeTable = tables[CultureNames[i]];
                            Utilities.WriteLog(App.Resources.StringTable.CachedText197()+CultureNames[i]);
                            break;
                        }
                    }
                } catch {
                    // If the prefix matching throws, an exact match on the full culture name is
                    // tried instead.
                    if(tables.ContainsKey(CultureName)) {
                        activeTable = tables[CultureName];
                    }
                    Utilities.WriteLog(App.Resources.StringTable.CachedText198()+CultureName);
                }
                
                
            }
        }
        
        public static string Translate(string key) {
			// Lookup order is active table, default table, then the key itself, so a missing
			// translation shows the key rather than null.
			if(defaultTable == null) Initialize();
            string result=null;
            if(activeTable!=null) activeTable.TryGetValue(key, out result);
            if(result == null) defaultTable.TryGetValue(key, out result);
            
            return result==null?key:result;
        }
        
        public static string TranslateIn(string key, string culture) {
            // Unlike Translate, the culture must name a table exactly, with no language-prefix
            // matching; an unknown culture goes straight to the default table.
            if(defaultTable == null) Initialize();
            string result=null;
            Dictionary<string, string> table=null;
            tables.TryGetValue(culture, out table);
            
            if(table!=null) table.TryGetValue(key, out result);
            
            if(result == null) defaultTable.TryGetValue(key, out result);
            
            return result==null?key:result;
        }
        
        public static string TranslateFormat(string key, object value) {
            try {
                // Looks up a composite key built from key, the CachedText172 string and the
                // value's text. When Translate returns that composite key unchanged (no
                // translation) or the translation equals CachedText15, the plain value text is
                // returned; an exception also falls back to it.
                var result=Translate(key+App.Resources.StringTable.CachedText172()+value.ToString());
                if(result==null || result==key+App.Resources.StringTable.CachedText172()+value.ToString())
                    return value.ToString();
                else if(result==App.Resources.StringTable.CachedText15())
                    return value.ToString();
                else
                    return result;
            } catch {
                return value.ToString();
            }
        }
    }
}
