/*
 * Starts the Windows Forms application. It logs startup, then reads option/value pairs from the
 * command line to set the thread culture and two integers that are passed to DumpForm. It points
 * Localizer at an embedded byte resource and runs the form. Any exception that escapes startup or
 * the form is logged and shown in an error box with its message and stack trace.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using App.Forms;
using Core;
using App.Resources;

namespace App
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Utilities.WriteLog(StringTable.GZ());
                // With ThrowException, UI-thread exceptions leave Application.Run, so the outer
                // catch reports them.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                // Each stays -1 when its option is absent or its value fails to parse.
                int  wi = -1, hi = -1;
                // A bad culture name or a non-numeric value such as "12a" stops parsing at that
                // argument. Startup still continues, and values already read are kept.
                try
                {
                    // An option counts only when a value follows it. If an option is repeated, the
                    // later value wins.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] == StringTable.Gz() && args.Length > i + 1)
                        {
                            Utilities.WriteLog(StringTable.gA() + args[i + 1]);
                            CultureInfo culture = CultureInfo.GetCultureInfo(args[i + 1]);
                            Thread.CurrentThread.CurrentCulture = culture;
                            Thread.CurrentThread.CurrentUICulture = culture;
                        }
                        else if (args[i] == StringTable.ga() && args.Length > i + 1)
                        {
                            wi = Convert.ToInt32(args[i + 1]);
                        }
                        else if (args[i] == StringTable.gB() && args.Length > i + 1)
                        {
                            hi = Convert.ToInt32(args[i + 1]);
                        }
                    }
                }
                catch (Exception e) 
                { 
                    Utilities.WriteLog(StringTable.gb() + e.Message); 
                }
                // Localizer gets its data through this delegate, which is assigned before the form
                // is built.
                Localizer.Loader = () => Resources2.BinaryResource;
                Application.Run(new DumpForm(wi, hi));
            } 
            catch (Exception ex)
            { 
                Utilities.WriteLog(StringTable.gC() + ex.Message);
                MessageBox.Show(Localizer.Translate(StringTable.gc()) + StringTable.gD() + ex.Message + StringTable.gD() + ex.StackTrace, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
