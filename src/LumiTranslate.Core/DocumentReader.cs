/*
 * Extracts plain text from a PDF, DOCX, PPTX, XLSX, TXT or Markdown file and returns it with the
 * file name and a page or slide count. Read checks the file size and then branches on the
 * lower-cased extension. Each branch builds text with paragraphs separated by a blank line. Every
 * growth step goes through CheckLength, so extraction stops with an InvalidDataException once the
 * text would pass two million characters. The Office branches open the zip once and share three
 * helpers: Xml loads single parts with size caps and DTDs prohibited, Paragraph flattens runs, and
 * Collect joins the paragraphs.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;

namespace LumiTranslate.Core;

public static class DocumentReader
{
    /// <summary>
    /// These are the extensions that Read's branches accept; any other extension reaches the final
    /// throw.
    /// </summary>
    public static readonly string[] Extensions = [".pdf", ".docx", ".pptx", ".xlsx", ".txt", ".md"];
    private const int MaxCharacters = 2_000_000;

    public static ExtractedDocument Read(string path, CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(path);
        // Rejects files that are missing or larger than 100 MiB (104,857,600 bytes) before any
        // parsing.
        if (!info.Exists || info.Length > 100 * 1024 * 1024) throw new InvalidDataException("请选择小于 100 MB 的文档。");
        cancellationToken.ThrowIfCancellationRequested();
        // Lower-casing lets ".PDF" or ".Docx" match the branches below.
        var extension = info.Extension.ToLowerInvariant();
        string text;
        var pages = 0;
        if (extension == ".pdf")
        {
            using var pdf = PdfDocument.Open(path);
            var builder = new StringBuilder();
            pages = pdf.NumberOfPages;
            foreach (var page in pdf.GetPages())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Docstrum groups the page's words into text blocks, and the reading-order
                // detector sorts them; each block is then written as its own paragraph.
                var blocks = DocstrumBoundingBoxes.Instance.GetBlocks(page.GetWords());
                foreach (var block in UnsupervisedReadingOrderDetector.Instance.Get(blocks))
                {
                    // Checks before appending, counting the 2 characters of the "\n\n" separator.
                    CheckLength(builder.Length + block.Text.Length + 2);
                    builder.Append(block.Text).Append("\n\n");
                }
                CheckLength(builder.Length);
            }
            text = builder.ToString();
        }
        else if (extension is ".txt" or ".md")
        {
            // The encoding throws on invalid UTF-8 bytes instead of substituting characters, while
            // BOM detection still switches to UTF-16 or UTF-32 when a mark is present.
            using var reader = new StreamReader(path, new UTF8Encoding(false, true), true);
            var builder = new StringBuilder();
            var buffer = new char[8192];
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                builder.Append(buffer, 0, read);
                // Checked after each chunk of up to 8192 characters, so the builder can pass the
                // cap by at most one chunk before the throw.
                CheckLength(builder.Length);
            }
            text = builder.ToString();
        }
        else if (extension is ".docx" or ".pptx" or ".xlsx")
        {
            using var zip = ZipFile.OpenRead(path);
            // Rejects archives with more than 10,000 entries or whose declared uncompressed sizes
            // add up to more than 500 MiB, before any part is parsed.
            if (zip.Entries.Count > 10000 || zip.Entries.Sum(e => e.Length) > 500L * 1024 * 1024)
                throw new InvalidDataException("文档展开后过大。");
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
            if (extension == ".docx") text = Collect(Xml(zip, "word/document.xml").Descendants(w + "p").Select(p => Paragraph(p, w)));
            else if (extension == ".pptx")
            {
                // Slide parts are sorted by the number in their name, so slide10.xml comes after
                // slide2.xml rather than before it as plain string order would put it.
                var slides = zip.Entries
                    .Where(e => System.Text.RegularExpressions.Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$"))
                    .OrderBy(e => int.Parse(System.Text.RegularExpressions.Regex.Match(e.Name, @"\d+").Value))
                    .ToList();
                pages = slides.Count;
                text = Collect(slides.SelectMany(e => Xml(zip, e.FullName).Descendants(a + "p").Select(p => Paragraph(p, a))));
            }
            else text = ReadSpreadsheet(zip);
        }
        else throw new InvalidDataException("不支持此文件格式。请选择 PDF、DOCX、PPTX、XLSX、TXT 或 Markdown。");
        // Repeats the cap on the final string, which every branch has already checked while
        // growing it.
        CheckLength(text.Length);
        // A scanned PDF has no text layer, so it produces no words and ends up here.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("未提取到文本；扫描图片型 PDF 需要先进行 OCR。");
        // Trimming removes the trailing "\n\n" left by PDF blocks and spreadsheet rows; pages
        // stays 0 for TXT, Markdown, DOCX and XLSX.
        return new ExtractedDocument(info.Name, text.Trim('\r', '\n'), pages);
    }

    private static void CheckLength(int count)
    {
        if (count > MaxCharacters) throw new InvalidDataException("文档文本超过 200 万字，请拆分后导入。");
    }

    /// <summary>
    /// Joins paragraphs with a blank line between them and none before the first. The check counts
    /// the separator even on the first paragraph.
    /// </summary>
    private static string Collect(IEnumerable<string> paragraphs)
    {
        var builder = new StringBuilder();
        foreach (var paragraph in paragraphs)
        {
            CheckLength(builder.Length + paragraph.Length + 2);
            if (builder.Length > 0) builder.Append("\n\n");
            builder.Append(paragraph);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Throws if the part is missing or its declared size exceeds 20,000,000 bytes. The reader
    /// settings prohibit DTDs, resolve no external resources and cap the characters read.
    /// </summary>
    private static XDocument Xml(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException("文档结构不完整。");
        if (entry.Length > 20_000_000) throw new InvalidDataException("单个文档内容段过大，请拆分文档。");
        using var stream = entry.Open();
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 20_000_000
        };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the run-parent test applies only to tab. Text
    /// elements add their value and br adds a newline at any depth. Tab elements outside a run,
    /// such as tab-stop definitions in paragraph properties, are skipped.
    /// </summary>
    private static string Paragraph(XElement p, XNamespace ns) => string.Concat(p.Descendants()
        .Where(n => n.Name == ns + "t" || n.Name == ns + "br" || n.Name == ns + "tab" && n.Parent?.Name == ns + "r")
        .Select(n => n.Name.LocalName == "br" ? "\n" : n.Name.LocalName == "tab" ? "\t" : n.Value));

    /// <summary>
    /// Loads the shared-string table once, indexed by position. Each sheet row is then written as
    /// tab-separated cell values followed by a blank line, and sheets are taken in the numeric
    /// order of their file names.
    /// </summary>
    private static string ReadSpreadsheet(ZipArchive zip)
    {
        XNamespace a = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var shared = new List<string>();
        var sharedLength = 0;
        if (zip.GetEntry("xl/sharedStrings.xml") is not null)
            foreach (var item in Xml(zip, "xl/sharedStrings.xml").Descendants(a + "si"))
            {
                // Concatenates all text nodes of one entry, so a rich-text string split across
                // several runs becomes one value.
                var value = string.Concat(item.Descendants(a + "t").Select(t => t.Value));
                sharedLength += value.Length;
                CheckLength(sharedLength);
                if (shared.Count >= 100000) throw new InvalidDataException("表格包含过多字符串。");
                shared.Add(value);
            }
        var builder = new StringBuilder();
        foreach (var entry in zip.Entries.Where(e => System.Text.RegularExpressions.Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$"))
                     .OrderBy(e => int.Parse(System.Text.RegularExpressions.Regex.Match(e.Name, @"\d+").Value)))
        foreach (var row in Xml(zip, entry.FullName).Descendants(a + "row"))
        {
            var first = true;
            foreach (var cell in row.Elements(a + "c"))
            {
                // Uses the stored value if there is one, otherwise the cell's inline string text.
                var raw = cell.Element(a + "v")?.Value ?? string.Concat(cell.Descendants(a + "t").Select(t => t.Value));
                // With t="s" the value is an index into the shared strings, so "3" becomes
                // shared[3]; a non-numeric or out-of-range index leaves the raw number text.
                if ((string?)cell.Attribute("t") == "s" && int.TryParse(raw, out var index) && index >= 0 && index < shared.Count) raw = shared[index];
                // The extra 3 covers the tab before the cell and the row's closing "\n\n".
                CheckLength(builder.Length + raw.Length + 3);
                if (!first) builder.Append('\t');
                builder.Append(raw);
                first = false;
            }
            // Rows without cells still add a blank line.
            builder.Append("\n\n");
        }
        return builder.ToString();
    }
}
