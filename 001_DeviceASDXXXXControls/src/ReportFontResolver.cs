using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Fonts;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Font resolver of the PDF reports: the core build of PDFsharp resolves no font by itself. Serves the faces
    /// the reports name from the installed fonts (the Windows fonts folder); a face that is not installed is
    /// served as DejaVu Sans (Linux).
    /// </summary>
    public class ReportFontResolver : IFontResolver
    {
        /// <summary>Regular and bold font files of the faces the reports name; italic is simulated.</summary>
        private static readonly Dictionary<string, string[]> Faces = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Arial", new[] { "arial", "arialbd" } },
            { "Segoe UI", new[] { "segoeui", "segoeuib" } },
            { "Malgun Gothic", new[] { "malgun", "malgunbd" } },
        };
        private static readonly string[] Substitute = { "DejaVuSans", "DejaVuSans-Bold" };
        private static readonly Lazy<Dictionary<string, string>> Files = new Lazy<Dictionary<string, string>>(FindFiles);
        private static readonly object InstallLock = new object();

        /// <summary>Sets this resolver for the program once, before the first font of a report.</summary>
        public static void Install()
        {
            lock (InstallLock)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new ReportFontResolver();
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            int style = isBold ? 1 : 0;
            string[] faces;
            string face = Faces.TryGetValue(familyName, out faces) && Files.Value.ContainsKey(faces[style]) ? faces[style] : Substitute[style];
            // null: no font for the family, PDFsharp reports it.
            return Files.Value.ContainsKey(face) ? new FontResolverInfo(face, false, isItalic) : null;
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Files.Value[faceName]);
        }

        /// <summary>The installed TrueType files by name without extension.</summary>
        private static Dictionary<string, string> FindFiles()
        {
            Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts" })
            {
                if (folder.Length > 0 && Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder, "*.ttf", SearchOption.AllDirectories))
                    {
                        files[Path.GetFileNameWithoutExtension(file)] = file;
                    }
                }
            }
            return files;
        }
    }
}
