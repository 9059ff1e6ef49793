/*
 * Reads text and tables out of Word (.docx), Excel (.xlsx/.xlsm/.xls), CSV and PDF files, and
 * writes minimal .docx, .xlsx and .csv files. On the read path, ReadDocument turns the path into a
 * full absolute path and picks a format from the extension. It then sends the file to one
 * per-format reader, which fills a DocumentReadResult, and finally caps the text length. On the
 * create path, CreateDocument puts the requested file name inside the host export directory and
 * swaps legacy .doc/.xls for .docx/.xlsx. It then writes a hand-built Open XML zip package or a
 * CSV file and reports the size on disk. Recoverable problems go into the result's Warnings list
 * instead of throwing, and the only shared state is the two format sets, which the code only
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ExcelDataReader;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ZalsaNia.Revit.Tooling.Documents
{
    public static class FileDocumentService
    {
        /// <summary>
        /// Used whenever DocumentReadOptions.MaxChars is zero or negative; a positive value
        /// replaces it entirely.
        /// </summary>
        public const int DefaultMaxChars = 20000;
        /// <summary>
        /// Row cap for both Excel and CSV reads: ReadExcel stops pulling rows at this count, while
        /// ReadCsv parses the whole file first and then trims the list to it.
        /// </summary>
        private const int MaxTableRows = 5000;

        /// <summary>
        /// Compared by WriteTypedCell after trimming and lowercasing the requested type; a blank or
        /// unrecognised type is written as text.
        /// </summary>
        public const string CellTypeText = "text";
        public const string CellTypeNumber = "number";
        public const string CellTypeFormula = "formula";

        /// <summary>
        /// These values double as the lowercase extensions that DetectFormat matches, so each
        /// constant is both a format name and a file extension.
        /// </summary>
        public const string FormatDocx = "docx";
        public const string FormatDoc = "doc";
        public const string FormatXlsx = "xlsx";
        public const string FormatXls = "xls";
        public const string FormatCsv = "csv";
        public const string FormatPdf = "pdf";
        public const string FormatUnknown = "unknown";

        /// <summary>
        /// Leaves out "doc" on purpose so ReadDocument can reject it with a convert-to-docx message
        /// first; lookups ignore case, and error messages list the entries in set enumeration
        /// order.
        /// </summary>
        private static readonly HashSet<string> ReadableFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            FormatDocx, FormatXlsx, FormatXls, FormatCsv, FormatPdf
        };

        /// <summary>
        /// Contains "doc" and "xls" so they pass the create check, but CreateDocument then writes
        /// them as docx/xlsx; "pdf" is readable only.
        /// </summary>
        private static readonly HashSet<string> CreatableFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            FormatDocx, FormatDoc, FormatXlsx, FormatXls, FormatCsv
        };

        public static string DetectFormat(string path)
        {
            // GetExtension returns null for a null path, so the fallback keeps the trim and
            // lowercase steps from failing. For example, "C:\r\Book.XLSM" gives "xlsm", and a name
            // with no extension gives "" and then "unknown".
            string extension = (Path.GetExtension(path) ?? string.Empty).TrimStart('.').ToLowerInvariant();
            switch (extension)
            {
                case FormatDocx: return FormatDocx;
                case FormatDoc: return FormatDoc;
                case FormatXlsx:
                // Macro-enabled workbooks are read the same way as .xlsx, because the Excel reader
                // opens both.
                case "xlsm": return FormatXlsx;
                case FormatXls: return FormatXls;
                case FormatCsv: return FormatCsv;
                case FormatPdf: return FormatPdf;
                default: return FormatUnknown;
            }
        }

        public static bool IsReadable(string format)
        {
            // A null format is looked up as the empty string, which neither set contains, so the
            // answer is false.
            return ReadableFormats.Contains(format ?? string.Empty);
        }

        public static bool IsCreatable(string format)
        {
            return CreatableFormats.Contains(format ?? string.Empty);
        }

        /// <summary>
        /// Reports facts about a path without reading its contents. A blank or relative path throws
        /// from NormalizePath, but a missing file does not: Exists stays false and size/date stay
        /// unset. Supported depends only on the extension, so a missing .pdf still reports
        /// Supported = true.
        /// </summary>
        public static FileCheckResult CheckFile(string filePath)
        {
            string path = NormalizePath(filePath);
            string format = DetectFormat(path);

            var result = new FileCheckResult
            {
                Path = path,
                Format = format,
                Supported = IsReadable(format)
            };

            FileInfo info = new FileInfo(path);
            if (info.Exists)
            {
                result.Exists = true;
                result.SizeBytes = info.Length;
                // The "o" round-trip pattern gives an ISO 8601 UTC timestamp that does not depend
                // on the host culture.
                result.LastModifiedUtc = info.LastWriteTimeUtc.ToString("o");
            }

            return result;
        }

        public static DocumentReadResult ReadDocument(DocumentReadOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // NormalizePath throws for blank or relative input, so all later checks work on a full
            // absolute path.
            string path = NormalizePath(options.FilePath);
            string format = DetectFormat(path);
            // For example, MaxChars = 0 or -5 gives 20000, and MaxChars = 500 gives 500.
            int maxChars = options.MaxChars > 0 ? options.MaxChars : DefaultMaxChars;

            // The existence check runs before any format check, so a missing .doc or .txt file
            // reports "does not exist" and not a format error.
            if (!File.Exists(path))
            {
                throw new ArgumentException("File does not exist: " + path);
            }

            // Runs before IsReadable so legacy .doc gets its own conversion advice instead of the
            // generic unsupported-format message.
            if (format == FormatDoc)
            {
                throw new ArgumentException("Legacy binary .doc files cannot be read. Convert the file to .docx and try again.");
            }

            if (!IsReadable(format))
            {
                throw new ArgumentException(
                    "Unsupported file format '" + format + "' for read. Supported: " + string.Join(", ", ReadableFormats) + ".");
            }

            var result = new DocumentReadResult
            {
                Path = path,
                Format = format
            };

            // IsReadable has already limited format to the five values handled here, so no default
            // branch is needed; each reader fills Text and, where it applies, Table, counts and
            // Warnings.
            switch (format)
            {
                case FormatDocx:
                    ReadDocx(path, result);
                    break;
                case FormatXlsx:
                case FormatXls:
                    ReadExcel(path, options, result);
                    break;
                case FormatCsv:
                    ReadCsv(path, result);
                    break;
                case FormatPdf:
                    ReadPdf(path, options, result);
                    break;
            }

            // The cap is applied after the format reader, so only Text is shortened; Table and
            // RowCount keep every row the reader produced.
            ApplyTextCap(result, maxChars);
            return result;
        }

        private static void ReadDocx(string path, DocumentReadResult result)
        {
            result.Text = ReadDocxTextFromPackage(path);
        }

        /// <summary>
        /// Reads the .docx as a plain zip archive, without an Open XML SDK. It keeps the main body
        /// plus every header and footer part, and pulls their text in a fixed order into a single
        /// string. The final TrimEnd removes the newline left after the last line.
        /// </summary>
        private static string ReadDocxTextFromPackage(string path)
        {
            using (FileStream source = File.OpenRead(path))
            using (var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: false))
            {
                // Sorted by part rank, then by name. For example, footer1, header2, document and
                // header1 are read as document.xml, header1.xml, header2.xml, footer1.xml.
                List<ZipArchiveEntry> entries = archive.Entries
                    .Where(e => IsDocxWordTextPart(e.FullName))
                    .OrderBy(e => DocxPartOrder(e.FullName))
                    .ThenBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var sb = new StringBuilder();
                foreach (ZipArchiveEntry entry in entries)
                {
                    using (Stream entryStream = entry.Open())
                    {
                        AppendDocxXmlText(entryStream, sb);
                    }
                }

                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Prefix matching picks up numbered parts such as "word/header1.xml" and
        /// "word/footer3.xml". Relationship parts like "word/_rels/header1.xml.rels" fail both the
        /// prefix and the ".xml" suffix test.
        /// </summary>
        private static bool IsDocxWordTextPart(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            if (string.Equals(name, "word/document.xml", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (name.StartsWith("word/header", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return name.StartsWith("word/footer", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rank used only for sorting: body 0, headers 1, footers 2, anything else 3.
        /// </summary>
        private static int DocxPartOrder(string name)
        {
            if (string.Equals(name, "word/document.xml", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (name.StartsWith("word/header", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (name.StartsWith("word/footer", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 3;
        }

        /// <summary>
        /// Walks every w:p paragraph and w:tr table row in document order, but uses only the
        /// outermost ones. A paragraph inside a row is skipped, because its text already appears in
        /// that row's tab-joined line. Only w:t text nodes are read, so tab and break elements add
        /// nothing, and blank paragraphs or rows are dropped.
        /// </summary>
        private static void AppendDocxXmlText(Stream stream, StringBuilder sb)
        {
            XDocument doc = XDocument.Load(stream);
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

            foreach (XElement element in doc.Descendants().Where(e => e.Name == w + "p" || e.Name == w + "tr"))
            {
                // For example, a paragraph inside a table cell has a w:tr ancestor, and a row of a
                // table nested in a cell also has one, so neither is written twice.
                if (element.Ancestors(w + "p").Any() || element.Ancestors(w + "tr").Any())
                {
                    continue;
                }

                if (element.Name == w + "tr")
                {
                    // Each direct w:tc cell becomes one value, joined with tabs. Cells "A", "" and
                    // "B" give the line "A\t\tB", so empty cells keep their column position.
                    List<string> cells = element.Elements(w + "tc")
                        .Select(cell => NormalizeDocxText(string.Concat(cell.Descendants(w + "t").Select(t => (string)t))))
                        .ToList();

                    if (cells.Any(c => !string.IsNullOrWhiteSpace(c)))
                    {
                        sb.AppendLine(string.Join("\t", cells));
                    }

                    continue;
                }

                string line = NormalizeDocxText(string.Concat(element.Descendants(w + "t").Select(t => (string)t)));
                if (!string.IsNullOrWhiteSpace(line))
                {
                    sb.AppendLine(line);
                }
            }
        }

        private static string NormalizeDocxText(string text)
        {
            // Non-breaking spaces become ordinary spaces before trimming, so a run made only of
            // them counts as blank and is dropped.
            return string.IsNullOrEmpty(text)
                ? string.Empty
                : text.Replace('\u00A0', ' ').Trim();
        }

        private static void ReadExcel(string path, DocumentReadOptions options, DocumentReadResult result)
        {
            // The Excel reader needs the code-page encodings, which .NET Core does not register by
            // default, to decode legacy .xls files.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // This is a separate first pass over the file that finds the sheet index and the total
            // sheet count; the reader opened below starts again at the first sheet.
            int requestedSheetIndex = ResolveSheetIndex(path, options.Sheet, result.Warnings, out int sheetCount);
            result.SheetCount = sheetCount;

            using (FileStream stream = File.OpenRead(path))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                // Moves a fresh reader forward to the chosen sheet. Index 2 means two NextResult
                // calls, leaving the third sheet current.
                for (var i = 0; i < requestedSheetIndex; i++)
                {
                    reader.NextResult();
                }

                result.SheetName = reader.Name;
                var rows = new List<List<string>>();

                // The count is tested before Read, so once the cap is reached no further row is
                // taken from the reader.
                while (rows.Count < MaxTableRows && reader.Read())
                {
                    var row = new List<string>();
                    // FieldCount is read for each row, so rows may differ in length if the reader
                    // reports different widths.
                    for (var f = 0; f < reader.FieldCount; f++)
                    {
                        row.Add(GetCellText(reader.GetValue(f)));
                    }

                    rows.Add(row);
                }

                // One extra Read only checks whether more data exists. A sheet with exactly 5000
                // rows fails this Read and gets no warning; with 5001 rows it succeeds and the
                // warning is added.
                if (rows.Count == MaxTableRows && reader.Read())
                {
                    result.Warnings.Add(string.Format("Sheet truncated to first {0} rows.", MaxTableRows));
                }

                result.Table = rows;
                result.RowCount = rows.Count;
                // Text is a tab- and newline-joined copy of the table, and is later capped by
                // ApplyTextCap.
                result.Text = string.Join("\n", rows.Select(r => string.Join("\t", r)));
            }
        }

        private static void ReadCsv(string path, DocumentReadResult result)
        {
            // The whole file is loaded and parsed before any row limit applies; ReadAllText picks
            // the encoding from a byte-order mark and defaults to UTF-8.
            string content = File.ReadAllText(path);
            var rows = ParseCsv(content);

            if (rows.Count > MaxTableRows)
            {
                rows = rows.Take(MaxTableRows).ToList();
                result.Warnings.Add(string.Format("CSV truncated to first {0} rows.", MaxTableRows));
            }

            result.Table = rows;
            result.RowCount = rows.Count;
            result.Text = string.Join("\n", rows.Select(r => string.Join("\t", r)));
        }

        /// <summary>
        /// Extracts text from the pages chosen by the page range, each page's text followed by a
        /// newline. PageCount always holds the document's total page count, even when only some
        /// pages are read. Page numbers passed to GetPage are 1-based, which matches what
        /// ResolvePageRange produces.
        /// </summary>
        private static void ReadPdf(string path, DocumentReadOptions options, DocumentReadResult result)
        {
            var sb = new StringBuilder();

            using (PdfDocument document = PdfDocument.Open(path))
            {
                result.PageCount = document.NumberOfPages;
                IEnumerable<int> pages = ResolvePageRange(options.PageRange, document.NumberOfPages, result.Warnings);

                foreach (int pageNumber in pages)
                {
                    var page = document.GetPage(pageNumber);
                    sb.AppendLine(ContentOrderTextExtractor.GetText(page));
                }
            }

            result.Text = sb.ToString().TrimEnd();
        }

        public static DocumentCreateResult CreateDocument(DocumentCreateOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Only the file-name part of FilePath is kept, and it is placed under ExportDirectory.
            // The output therefore always lands in the host export directory, whatever folder the
            // caller named.
            string path = ResolveExportPath(options.FilePath, options.ExportDirectory);
            // An explicit Format wins over the extension: ".XLS" becomes "xls". The path keeps its
            // own extension unless the format is doc or xls, so Format = "csv" with "out.txt"
            // writes CSV text to out.txt.
            string requestedFormat = !string.IsNullOrWhiteSpace(options.Format)
                ? options.Format.TrimStart('.').ToLowerInvariant()
                : DetectFormat(path);

            if (!IsCreatable(requestedFormat))
            {
                throw new ArgumentException(
                    "Unsupported file format '" + requestedFormat + "' for create. Supported: " + string.Join(", ", CreatableFormats) + ".");
            }

            var result = new DocumentCreateResult
            {
                RequestedFormat = requestedFormat
            };

            string effectiveFormat = requestedFormat;

            // For example, "report.doc" becomes "report.docx". RequestedFormat keeps "doc" while
            // Format reports "docx", and FormatSubstituted tells callers the two differ.
            if (effectiveFormat == FormatDoc)
            {
                effectiveFormat = FormatDocx;
                result.FormatSubstituted = true;
                path = Path.ChangeExtension(path, ".docx");
                result.Warnings.Add("Legacy .doc cannot be written; created a .docx file instead.");
            }
            else if (effectiveFormat == FormatXls)
            {
                effectiveFormat = FormatXlsx;
                result.FormatSubstituted = true;
                path = Path.ChangeExtension(path, ".xlsx");
                result.Warnings.Add("Legacy .xls cannot be written; created an .xlsx file instead.");
            }

            // The overwrite check runs after the extension swap, so it tests the file that will
            // actually be written.
            if (File.Exists(path) && !options.Overwrite)
            {
                throw new ArgumentException("File already exists: " + path + ". Pass overwrite=true to replace it.");
            }

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // By now only docx, xlsx or csv can reach this switch, because doc and xls were
            // rewritten above.
            switch (effectiveFormat)
            {
                case FormatDocx:
                    WriteDocx(path, options);
                    break;
                case FormatXlsx:
                    WriteExcel(path, options, result.Warnings);
                    break;
                case FormatCsv:
                    WriteCsv(path, options);
                    break;
            }

            // Created and BytesWritten come from the file on disk after writing, not from the data
            // in memory.
            var info = new FileInfo(path);
            result.Path = path;
            result.Format = effectiveFormat;
            result.Created = info.Exists;
            result.BytesWritten = info.Exists ? info.Length : 0L;
            return result;
        }

        /// <summary>
        /// Builds the smallest package a word processor will open: a content-types part, the
        /// package relationship, and word/document.xml. Each text line becomes its own paragraph,
        /// and any table follows after all text, one cell per paragraph. There are no styles or
        /// settings parts.
        /// </summary>
        private static void WriteDocx(string path, DocumentCreateOptions options)
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            var body = new XElement(w + "body");

            // "a\r\nb" is normalised to "a\nb" and gives two paragraphs. Null or empty Text still
            // gives one empty paragraph, because splitting "" yields a single empty string.
            foreach (string line in (options.Text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                body.Add(WordParagraph(w, line));
            }

            if (options.Table != null && options.Table.Count > 0)
            {
                // Null rows become empty w:tr elements and null cells become empty paragraphs, so
                // the table keeps its row count.
                body.Add(new XElement(w + "tbl", options.Table.Select(row =>
                    new XElement(w + "tr", (row ?? new List<string>()).Select(cell =>
                        new XElement(w + "tc", WordParagraph(w, cell ?? string.Empty)))))));
            }

            // FileMode.Create truncates an existing file, which is how Overwrite = true replaces
            // it.
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                WriteXmlEntry(archive, "[Content_Types].xml", new XDocument(
                    new XElement(XName.Get("Types", "http://schemas.openxmlformats.org/package/2006/content-types"),
                        new XElement(XName.Get("Default", "http://schemas.openxmlformats.org/package/2006/content-types"),
                            new XAttribute("Extension", "rels"),
                            new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                        new XElement(XName.Get("Default", "http://schemas.openxmlformats.org/package/2006/content-types"),
                            new XAttribute("Extension", "xml"),
                            new XAttribute("ContentType", "application/xml")),
                        new XElement(XName.Get("Override", "http://schemas.openxmlformats.org/package/2006/content-types"),
                            new XAttribute("PartName", "/word/document.xml"),
                            new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")))));

                WritePackageRelationship(archive, "word/document.xml", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                WriteXmlEntry(archive, "word/document.xml", new XDocument(new XElement(w + "document", body)));
            }
        }

        /// <summary>
        /// Writes a one-sheet workbook. Typed Rows take priority; Table is used only when Rows is
        /// null or empty, and each of its cells is written as text. When both are empty the sheet
        /// is written with no rows. Cell values are built in memory before the file is opened.
        /// </summary>
        private static void WriteExcel(string path, DocumentCreateOptions options, List<string> warnings)
        {
            XNamespace spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            var sheetData = new XElement(spreadsheet + "sheetData");

            if (options.Rows != null && options.Rows.Count > 0)
            {
                for (int row = 0; row < options.Rows.Count; row++)
                {
                    List<CellSpec> cells = options.Rows[row] ?? new List<CellSpec>();
                    // Row numbers in "r" are 1-based, so list index 0 becomes row "1". A null row
                    // still produces an empty row element.
                    sheetData.Add(new XElement(spreadsheet + "row",
                        new XAttribute("r", row + 1),
                        cells.Select((cell, column) => WriteTypedCell(spreadsheet, cell, row, column, warnings))));
                }
            }
            else if (options.Table != null && options.Table.Count > 0)
            {
                for (int row = 0; row < options.Table.Count; row++)
                {
                    List<string> cells = options.Table[row] ?? new List<string>();
                    sheetData.Add(new XElement(spreadsheet + "row",
                        new XAttribute("r", row + 1),
                        cells.Select((cell, column) =>
                            WriteTypedCell(spreadsheet, new CellSpec { Value = cell ?? string.Empty }, row, column, warnings))));
                }
            }

            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                // A path that still ends in .xlsm (Format detected from "book.xlsm") gets the
                // macro-enabled workbook content type. A path renamed from .xls always ends in
                // .xlsx.
                WriteXmlEntry(archive, "[Content_Types].xml", SpreadsheetContentTypes(path.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)));
                WritePackageRelationship(archive, "xl/workbook.xml", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                // The sheet's r:id "rId1" must match the Id that RelationshipsDocument writes into
                // workbook.xml.rels. calcPr asks the application to recalculate on load, because
                // formula cells are written without cached values.
                WriteXmlEntry(archive, "xl/workbook.xml", new XDocument(
                    new XElement(spreadsheet + "workbook",
                        new XAttribute(XNamespace.Xmlns + "r", relationships),
                        new XElement(spreadsheet + "sheets",
                            new XElement(spreadsheet + "sheet",
                                new XAttribute("name", NormalizeSheetName(options.SheetName)),
                                new XAttribute("sheetId", 1),
                                new XAttribute(relationships + "id", "rId1"))),
                        new XElement(spreadsheet + "calcPr",
                            new XAttribute("fullCalcOnLoad", 1),
                            new XAttribute("forceFullCalc", 1)))));
                WriteXmlEntry(archive, "xl/_rels/workbook.xml.rels",
                    RelationshipsDocument("worksheets/sheet1.xml", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"));
                WriteXmlEntry(archive, "xl/worksheets/sheet1.xml",
                    new XDocument(new XElement(spreadsheet + "worksheet", sheetData)));
            }
        }

        /// <summary>
        /// Converts one cell spec into a worksheet c element at its A1 reference. Numbers are
        /// parsed with invariant culture and re-emitted in that form. Formulas drop any leading '='
        /// and carry no value. Everything else, including numbers that fail to parse, becomes an
        /// inline string.
        /// </summary>
        private static XElement WriteTypedCell(XNamespace ns, CellSpec spec, int row, int col, List<string> warnings)
        {
            string value = spec?.Value ?? string.Empty;
            // A missing spec or blank type means text; " Number " is trimmed and lowercased to
            // "number".
            string type = string.IsNullOrWhiteSpace(spec?.Type) ? CellTypeText : spec.Type.Trim().ToLowerInvariant();
            var cell = new XElement(ns + "c", new XAttribute("r", CellReference(row, col)));

            switch (type)
            {
                case CellTypeNumber:
                    double number;
                    // NumberStyles.Float allows sign, exponent and a '.' decimal point but no
                    // thousands separators. "1.5e3" parses to 1500, while "1,5" and "1,000" fail
                    // and fall back to text.
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        cell.Add(new XElement(ns + "v", number.ToString(CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        // The row and column in this warning are zero-based, so the first cell is
                        // reported as (0,0) and not A1.
                        warnings.Add(string.Format(
                            "Cell ({0},{1}) typed 'number' but value '{2}' is not numeric; wrote it as text.",
                            row, col, value));
                        WriteInlineString(ns, cell, value);
                    }

                    break;

                case CellTypeFormula:
                    // "=SUM(A1:A3)" is stored as "SUM(A1:A3)", the form the file format expects; a
                    // value without '=' is stored unchanged.
                    cell.Add(new XElement(ns + "f", value.TrimStart('=')));
                    break;

                default:
                    WriteInlineString(ns, cell, value);
                    break;
            }

            return cell;
        }

        /// <summary>
        /// When Table has rows it wins, and the rows are joined with CRLF with no trailing line
        /// break. Otherwise Text is written exactly as given. The encoding is UTF-8 without a
        /// byte-order mark.
        /// </summary>
        private static void WriteCsv(string path, DocumentCreateOptions options)
        {
            string body;
            if (options.Table != null && options.Table.Count > 0)
            {
                body = string.Join("\r\n", options.Table.Select(FormatCsvRow));
            }
            else
            {
                body = options.Text ?? string.Empty;
            }

            File.WriteAllText(path, body, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        private static string FormatCsvRow(List<string> cells)
        {
            // A null row writes an empty line, so row positions are kept.
            return string.Join(",", (cells ?? new List<string>()).Select(FormatCsvField));
        }

        private static string FormatCsvField(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            // Quoting happens only when needed. For example, a"b becomes "a""b", x,y becomes
            // "x,y", and plain text is written as it is.
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Cuts Text to the first maxChars UTF-16 characters and records that it did. Truncated is
        /// set only here, so it reflects the text cap and not the row limits. For example, 25000
        /// characters under the default cap become 20000 and a warning is added.
        /// </summary>
        private static void ApplyTextCap(DocumentReadResult result, int maxChars)
        {
            if (result.Text != null && result.Text.Length > maxChars)
            {
                result.Text = result.Text.Substring(0, maxChars);
                result.Truncated = true;
                result.Warnings.Add(string.Format("Text truncated to {0} characters.", maxChars));
            }
        }

        /// <summary>
        /// Resolves the Sheet option to a zero-based index and always sets sheetCount before
        /// returning. A purely numeric value is always taken as an index, never as a name. With
        /// sheets "Summary" and "Data", "1" and "data" both give 1, while "5" or "Totals" add a
        /// warning and give 0.
        /// </summary>
        private static int ResolveSheetIndex(string path, string sheet, List<string> warnings, out int sheetCount)
        {
            using (FileStream stream = File.OpenRead(path))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                sheetCount = reader.ResultsCount;

                if (string.IsNullOrWhiteSpace(sheet))
                {
                    return 0;
                }

                if (int.TryParse(sheet.Trim(), out int index))
                {
                    if (index >= 0 && index < sheetCount)
                    {
                        return index;
                    }

                    warnings.Add(string.Format("Sheet index {0} out of range; using first sheet.", index));
                    return 0;
                }

                // Walks the sheets in order with NextResult; the do-while tests the first sheet
                // before any advance.
                int i = 0;
                do
                {
                    if (string.Equals(reader.Name, sheet, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }

                    i++;
                }
                while (reader.NextResult());

                warnings.Add("Sheet '" + sheet + "' not found; using first sheet.");
                return 0;
            }
        }

        /// <summary>
        /// Turns one raw cell value into culture-independent text. Dates use ISO 8601 round-trip
        /// form, booleans are lowercase, and numbers use invariant formatting, so 1234.5 is
        /// "1234.5" and not "1234,5". Strings are not IFormattable and reach the default branch.
        /// </summary>
        private static string GetCellText(object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case DateTime dateTime:
                    return dateTime.ToString("o");
                case bool boolean:
                    return boolean ? "true" : "false";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;
                default:
                    return value.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// xml:space="preserve" keeps leading and trailing spaces in the run text; without it,
        /// consuming applications may drop them.
        /// </summary>
        private static XElement WordParagraph(XNamespace ns, string text)
        {
            return new XElement(ns + "p",
                new XElement(ns + "r",
                    new XElement(ns + "t",
                        new XAttribute(XNamespace.Xml + "space", "preserve"),
                        text)));
        }

        private static void WriteInlineString(XNamespace ns, XElement cell, string value)
        {
            // Inline strings keep the text inside the cell itself, which is why the package needs
            // no shared-strings part.
            cell.SetAttributeValue("t", "inlineStr");
            cell.Add(new XElement(ns + "is",
                new XElement(ns + "t",
                    new XAttribute(XNamespace.Xml + "space", "preserve"),
                    value)));
        }

        /// <summary>
        /// Builds an A1-style reference from zero-based row and column. The decrement before each
        /// modulo makes the letters bijective base 26, with no zero digit. Column 25 gives "Z".
        /// Column 27 gives c = 28, then 27 % 26 = 1 for "B", then c = 1, then 0 for "A", so "AB".
        /// Row 0 gives "1".
        /// </summary>
        private static string CellReference(int row, int column)
        {
            string letters = string.Empty;
            int c = column + 1;
            while (c > 0)
            {
                c--;
                letters = (char)('A' + (c % 26)) + letters;
                c /= 26;
            }

            return letters + (row + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static string NormalizeSheetName(string value)
        {
            // A blank name becomes "Sheet1". Characters that sheet names cannot contain become
            // '_', and names are cut to the 31-character limit, so "Q1/Q2 [draft]" becomes "Q1_Q2
            // _draft_".
            string name = string.IsNullOrWhiteSpace(value) ? "Sheet1" : value.Trim();
            foreach (char invalid in new[] { ':', '\\', '/', '?', '*', '[', ']' })
            {
                name = name.Replace(invalid, '_');
            }

            return name.Length <= 31 ? name : name.Substring(0, 31);
        }

        /// <summary>
        /// Declares the content types the package needs. The workbook part's type depends on
        /// whether the file is macro-enabled; the worksheet always uses the standard type.
        /// </summary>
        private static XDocument SpreadsheetContentTypes(bool macroEnabled)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/package/2006/content-types";
            return new XDocument(
                new XElement(ns + "Types",
                    new XElement(ns + "Default",
                        new XAttribute("Extension", "rels"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(ns + "Default",
                        new XAttribute("Extension", "xml"),
                        new XAttribute("ContentType", "application/xml")),
                    new XElement(ns + "Override",
                        new XAttribute("PartName", "/xl/workbook.xml"),
                        new XAttribute("ContentType", macroEnabled
                            ? "application/vnd.ms-excel.sheet.macroEnabled.main+xml"
                            : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                    new XElement(ns + "Override",
                        new XAttribute("PartName", "/xl/worksheets/sheet1.xml"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
        }

        /// <summary>
        /// Builds a relationships part with a single relationship, always with Id "rId1". Both the
        /// package and workbook relationship parts in this class use only that one Id.
        /// </summary>
        private static XDocument RelationshipsDocument(string target, string type)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
            return new XDocument(
                new XElement(ns + "Relationships",
                    new XElement(ns + "Relationship",
                        new XAttribute("Id", "rId1"),
                        new XAttribute("Type", type),
                        new XAttribute("Target", target))));
        }

        /// <summary>
        /// The package-level "_rels/.rels" is where readers look for the main document part, so
        /// every created package must contain it.
        /// </summary>
        private static void WritePackageRelationship(ZipArchive archive, string target, string type)
        {
            WriteXmlEntry(archive, "_rels/.rels", RelationshipsDocument(target, type));
        }

        private static void WriteXmlEntry(ZipArchive archive, string name, XDocument document)
        {
            // Each part is added as its own zip entry and saved through XDocument, which writes an
            // XML declaration at the top.
            ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream stream = entry.Open())
            {
                document.Save(stream);
            }
        }

        /// <summary>
        /// Parses a list such as "1-3,5" into sorted, distinct 1-based page numbers. Ranges are
        /// clamped to the document, a reversed range such as "5-3" adds nothing, and unparsable or
        /// out-of-range tokens add a warning. For example, "3-5,1,9" on a 6-page file gives 1, 3,
        /// 4, 5, with a warning for "9". A blank range or one that matches nothing means all pages.
        /// </summary>
        private static IEnumerable<int> ResolvePageRange(string pageRange, int pageCount, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(pageRange))
            {
                return Enumerable.Range(1, pageCount);
            }

            var set = new SortedSet<int>();
            string[] tokens = pageRange.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string rawToken in tokens)
            {
                string token = rawToken.Trim();
                int dash = token.IndexOf('-');

                // The dash must come after at least one character, so "-3" is not a range. It is
                // parsed as the number -3, fails the bounds check and is warned about.
                if (dash > 0)
                {
                    if (!int.TryParse(token.Substring(0, dash).Trim(), out int start)
                        || !int.TryParse(token.Substring(dash + 1).Trim(), out int end))
                    {
                        warnings.Add("Ignored invalid page range token '" + token + "'.");
                        continue;
                    }

                    for (int p = Math.Max(1, start); p <= Math.Min(pageCount, end); p++)
                    {
                        set.Add(p);
                    }

                    continue;
                }

                if (int.TryParse(token, out int page) && page >= 1 && page <= pageCount)
                {
                    set.Add(page);
                    continue;
                }

                warnings.Add("Ignored invalid page range token '" + token + "'.");
            }

            if (set.Count == 0)
            {
                warnings.Add("Page range '" + pageRange + "' matched no pages; reading all pages.");
                return Enumerable.Range(1, pageCount);
            }

            return set;
        }

        /// <summary>
        /// Parses CSV character by character with a quote state. Commas and newlines split fields
        /// and rows only outside quotes. A doubled quote inside quotes becomes one literal quote,
        /// and a carriage return is dropped only outside quotes. For example, a,"b,""c""" followed
        /// by a newline gives the row ["a", "b,\"c\""].
        /// </summary>
        private static List<List<string>> ParseCsv(string content)
        {
            var rows = new List<List<string>>();
            if (string.IsNullOrEmpty(content))
            {
                return rows;
            }

            var currentRow = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < content.Length && content[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(c);
                    }

                    continue;
                }

                switch (c)
                {
                    case '\r':
                        continue;

                    // A quote anywhere in an unquoted field starts quoted mode; the quote itself
                    // is not kept, and following characters are added to the same field.
                    case '"':
                        inQuotes = true;
                        break;

                    case ',':
                        currentRow.Add(field.ToString());
                        field.Clear();
                        break;

                    case '\n':
                        currentRow.Add(field.ToString());
                        field.Clear();
                        rows.Add(currentRow);
                        currentRow = new List<string>();
                        break;

                    default:
                        field.Append(c);
                        break;
                }
            }

            // Saves a last row that has no final newline. When the content ends in '\n', both the
            // field and the row are empty here, so no extra blank row is added.
            if (field.Length > 0 || currentRow.Count > 0)
            {
                currentRow.Add(field.ToString());
                rows.Add(currentRow);
            }

            return rows;
        }

        private static string NormalizePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Argument 'filePath' is required.");
            }

            // Surrounding spaces are trimmed before the absolute-path test. The original,
            // untrimmed text is what error messages show.
            string trimmed = filePath.Trim();
            if (!IsAbsoluteHostPath(trimmed))
            {
                throw new ArgumentException(
                    "Argument 'filePath' must be an absolute path on the Revit host. Received a relative path or file name: '"
                    + filePath
                    + "'. Use the full path from the attachment context.");
            }

            try
            {
                // GetFullPath resolves segments such as "..", so "C:\a\..\b.csv" becomes
                // "C:\b.csv". Any exception it throws is rethrown as ArgumentException with the
                // input path.
                return Path.GetFullPath(trimmed);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid file path '" + filePath + "': " + ex.Message);
            }
        }

        private static bool IsAbsoluteHostPath(string path)
        {
            if (Path.IsPathRooted(path))
            {
                return true;
            }

            // Also accepts drive-letter paths such as "C:\x" or "C:/x" where the platform does not
            // report them as rooted.
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }

        private static string ResolveExportPath(string filePath, string exportDirectory)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Argument 'filePath' is required.");
            }

            // Any folder part of FilePath is dropped, so "C:\tmp\out\r.xlsx" contributes only
            // "r.xlsx"; a path ending in a separator has no name and is rejected.
            string fileName = Path.GetFileName(filePath.Trim());
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("Argument 'filePath' must include a file name (got '" + filePath + "').");
            }

            if (string.IsNullOrWhiteSpace(exportDirectory))
            {
                throw new ArgumentException(
                    "The Revit host must provide an absolute export directory.",
                    nameof(exportDirectory));
            }

            string dir = exportDirectory.Trim();
            try
            {
                // The result is the export directory joined with the file name, made absolute;
                // invalid characters or lengths come back as ArgumentException naming both parts.
                return Path.GetFullPath(Path.Combine(dir, fileName));
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid export path for '" + fileName + "' in '" + dir + "': " + ex.Message);
            }
        }
    }
}
