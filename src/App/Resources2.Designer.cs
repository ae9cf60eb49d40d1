namespace App {
    using System;
    using App.Resources;
    
    
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources2 {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources2() {
        }
        
        /// <summary>
        ///   Retourne l'instance de ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("B.f", typeof(Resources2).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource001 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gd(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource002 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gE(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource003 {
            get {
                object obj = ResourceManager.GetObject(StringTable.ge(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource004 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gF(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource005 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gf(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource006 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gG(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource007 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gg(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource008 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gH(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource009 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gh(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource010 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gI(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource011 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gi(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource012 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gJ(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource013 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gj(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource014 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gK(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource015 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gk(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource016 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gL(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource017 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gl(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource018 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gM(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource019 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gm(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource020 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gN(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource021 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gn(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource022 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gO(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource023 {
            get {
                object obj = ResourceManager.GetObject(StringTable.go(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource024 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gP(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource025 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gp(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource026 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gQ(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource027 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gq(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource028 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gR(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource029 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gr(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource030 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gS(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource031 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gs(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource032 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gT(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource033 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gt(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource034 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gU(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource035 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gu(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource036 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gV(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource037 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gv(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource038 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gW(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource039 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gw(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource040 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gX(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource041 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gx(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource042 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gY(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource043 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gy(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource044 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gZ(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource045 {
            get {
                object obj = ResourceManager.GetObject(StringTable.gz(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource046 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HA(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource047 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Ha(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource048 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HB(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource049 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hb(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource050 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HC(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource051 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hc(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource052 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HD(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource053 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hd(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource054 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HE(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource055 {
            get {
                object obj = ResourceManager.GetObject(StringTable.He(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource056 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HF(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource057 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hf(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource058 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HG(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource059 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hg(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource060 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HH(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource061 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hh(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource062 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HI(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource063 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hi(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource064 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HJ(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource065 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hj(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource066 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HK(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource067 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hk(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource068 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HL(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource069 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hl(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource070 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HM(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource071 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hm(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource072 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HN(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource073 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hn(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource074 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HO(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource075 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Ho(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource076 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HP(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource077 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hp(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource078 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HQ(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource079 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hq(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource080 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HR(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource081 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hr(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource082 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HS(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource083 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hs(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource084 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HT(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource085 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Ht(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource086 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HU(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource087 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hu(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource088 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HV(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource089 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hv(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource090 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HW(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource091 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hw(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource092 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HX(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource093 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hx(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource094 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HY(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource095 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hy(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource096 {
            get {
                object obj = ResourceManager.GetObject(StringTable.HZ(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource097 {
            get {
                object obj = ResourceManager.GetObject(StringTable.Hz(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource098 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hA(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource099 {
            get {
                object obj = ResourceManager.GetObject(StringTable.ha(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource100 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hB(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource101 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hb(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource102 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hC(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource103 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hc(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource104 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hD(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource105 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hd(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche une ressource localisée de type System.Byte[].
        /// </summary>
        internal static byte[] BinaryResource {
            get {
                object obj = ResourceManager.GetObject(StringTable.hE(), resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource107 {
            get {
                object obj = ResourceManager.GetObject(StringTable.he(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource108 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hF(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource109 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hf(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource110 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hG(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource111 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hg(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource112 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hH(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Recherche un bitmap localisé semblable à (Bitmap).
        /// </summary>
        internal static System.Drawing.Bitmap BitmapResource113 {
            get {
                object obj = ResourceManager.GetObject(StringTable.hh(), resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
