/*
 * Turns an attachment file into plain text by extension, capped at maxChars. Unsupported types and
 * any error give an empty string, and errors are logged. Supports and Extract share one extension
 * list. Extract sends each format to its reader: raw text, HTML tag stripping, Office packages
 * read as ZIP archives of XML parts, and PDF through PdfPig.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace PstSearch.Core
{
    /// <summary>Tekst zalacznikow: txt, csv, htm(l), docx, xlsx, pptx, pdf. "" gdy nieczytelny.</summary>
    public static class TextExtractor
    {
        /// <summary>
        /// Shared by the HTML and Office readers. It matches one tag at a time, so text between
        /// tags survives.
        /// </summary>
        private static readonly Regex TagRx = new Regex("<[^>]+>", RegexOptions.Compiled);

        public static bool Supports(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".txt": case ".csv": case ".htm": case ".html":
                case ".docx": case ".xlsx": case ".pptx": case ".pdf": return true;
                default: return false;
            }
        }

        public static string Extract(string path, string ext, int maxChars)
        {
            try
            {
                string t;
                switch ((ext ?? "").ToLowerInvariant())
                {
                    case ".txt": case ".csv": t = File.ReadAllText(path); break;
                    case ".htm": case ".html": t = Html(File.ReadAllText(path)); break;
                    case ".docx": t = ZipXml(path, "word/document.xml", null); break;
                    case ".xlsx": t = ZipXml(path, "xl/sharedStrings.xml", "xl/worksheets/"); break;
                    case ".pptx": t = ZipXml(path, null, "ppt/slides/"); break;
                    case ".pdf": t = Pdf(path, maxChars); break;
                    default: return "";
                }
                t = t ?? "";
                // A negative maxChars also takes this branch and gives an empty string through
                // Math.Max.
                return t.Length > maxChars ? t.Substring(0, Math.Max(0, maxChars)) : t;
            }
            catch (Exception ex) { Log.Write("Zalacznik " + Path.GetFileName(path) + ": " + ex.Message); return ""; }
        }

        private static string Html(string html)
        {
            // Removes script and style blocks, with their content, before the tag regex runs,
            // because stripping tags alone would leave their code in the text. The backreference
            // pairs each opening tag with its own closing tag.
            html = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(TagRx.Replace(html, " "));
        }

        // Tekst z czesci XML pakietu Office: wskazany plik i/lub wszystkie pliki XML folderu.
        private static string ZipXml(string path, string part, string folder)
        {
            var sb = new StringBuilder();
            using (var zip = ZipFile.OpenRead(path))
            {
                foreach (var e in zip.Entries)
                {
                    // Takes folder entries only when they sit directly in the folder and end in
                    // .xml. With "xl/worksheets/", "xl/worksheets/sheet1.xml" passes, while
                    // "xl/worksheets/_rels/sheet1.xml.rels" fails the slash test.
                    bool take = (part != null && e.FullName == part)
                        || (folder != null && e.FullName.StartsWith(folder, StringComparison.Ordinal) && e.FullName.EndsWith(".xml", StringComparison.Ordinal) && e.FullName.IndexOf('/', folder.Length) < 0);
                    if (!take) continue;
                    using (var r = new StreamReader(e.Open(), Encoding.UTF8))
                    {
                        // Closing paragraph, cell, row and shared-string tags become spaces, so
                        // neighbouring words don't run together when the other tags are removed
                        // with no gap.
                        string xml = Regex.Replace(r.ReadToEnd(), @"</(w:p|a:p|c|row|si)>", " ");
                        sb.Append(WebUtility.HtmlDecode(TagRx.Replace(xml, ""))).Append(' ');
                    }
                }
            }
            return sb.ToString();
        }

        private static string Pdf(string path, int maxChars)
        {
            var sb = new StringBuilder();
            using (var doc = PdfDocument.Open(path))
            {
                foreach (var page in doc.GetPages())
                {
                    sb.Append(page.Text).Append(' ');
                    // Stops reading pages once the buffer reaches maxChars, and Extract then trims
                    // the overshoot from the last page.
                    if (sb.Length >= maxChars) break;
                }
            }
            return sb.ToString();
        }
    }
}
