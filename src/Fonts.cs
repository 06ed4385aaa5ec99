/*
 * Loads four embedded TrueType fonts into a private collection once, when the class is first used,
 * and lets callers pick a family by name, falling back to a named system family.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Text;

namespace IxlaNix
{
     static class Fonts
     {
         static readonly PrivateFontCollection pfc = new PrivateFontCollection();
         static Fonts()
         {
             string[] res = { "CormorantSC-Bold.ttf", "Forum-Regular.ttf", "PT_Sans-Web-Regular.ttf", "PT_Sans-Web-Bold.ttf" };
             foreach (string n in res)
             {
                 try
                 {
                     using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n))
                     {
                         byte[] d = new byte[s.Length];
                         s.Read(d, 0, d.Length);
                         // The bytes are copied to unmanaged memory that stays allocated, because
                         // the collection reads the font from it while the font is in use.
                         IntPtr p = Marshal.AllocCoTaskMem(d.Length);
                         Marshal.Copy(d, 0, p, d.Length);
                         pfc.AddMemoryFont(p, d.Length);
                     }
                 }
                 catch { }
             }
         }
         public static FontFamily Family(string name, string fallback)
         {
             foreach (FontFamily f in pfc.Families) if (f.Name == name) return f;
             return new FontFamily(fallback);
         }
     }
}
