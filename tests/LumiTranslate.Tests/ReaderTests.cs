/*
 * Builds small files of each supported format in a temporary folder and checks the text and page
 * count that DocumentReader extracts from them. Also checks the errors for an unsupported
 * extension, blank text, an incomplete package and a missing file.
 */
using LumiTranslate.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LumiTranslate.Tests;

public class ReaderTests
{
    /// <summary>
    /// Namespace URIs that the Word, slide and spreadsheet XML parts are written with.
    /// </summary>
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main", A = "http://schemas.openxmlformats.org/drawingml/2006/main", S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    [Fact]
    public void ReadsEveryFormat()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("a.txt"), "\r\nHello.\r\n\r\nWorld.\r\n");
        File.WriteAllText(dir.File("a.md"), "# Title\n\nText.");
        // Paragraphs are expected to be joined by a blank line, w:tab to become a tab and w:br a
        // line break; the tab-stop definitions add no text.
        var docx = dir.Zip("a.docx", ("word/document.xml", $"<w:document xmlns:w='{W}'><w:body><w:p><w:r><w:t>First</w:t></w:r></w:p><w:p><w:pPr><w:tabs><w:tab w:val='left' w:pos='720'/></w:tabs></w:pPr><w:r><w:t>Se</w:t><w:tab/><w:t>cond</w:t><w:br/><w:t>line</w:t></w:r></w:p></w:body></w:document>"));
        string Slide(string text) => $"<p:sld xmlns:p='urn:p' xmlns:a='{A}'><a:p><a:pPr><a:tabLst><a:tab pos='914400' algn='l'/></a:tabLst></a:pPr><a:r><a:t>{text}</a:t></a:r></a:p></p:sld>";
        // The slides are expected in numeric order (2 before 10), the .rels entry is ignored, and
        // PageCount is the slide count.
        var pptx = dir.Zip("a.pptx", ("ppt/slides/slide10.xml", Slide("Ten")), ("ppt/slides/slide2.xml", Slide("Two")), ("ppt/slides/_rels/slide2.xml.rels", "<x/>"));
        // Shared string 0 is "Name", the number 42 is kept as written, runs join into "Lily", and
        // the inline string gives "ok". Cells are expected tab-separated and rows separated by a
        // blank line.
        var xlsx = dir.Zip("a.xlsx", ("xl/sharedStrings.xml", $"<sst xmlns='{S}'><si><t>Name</t></si><si><r><t>Li</t></r><r><t>ly</t></r></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns='{S}'><sheetData><row><c t='s'><v>0</v></c><c><v>42</v></c></row><row><c t='s'><v>1</v></c><c t='inlineStr'><is><t>ok</t></is></c></row></sheetData></worksheet>"));
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddText("Hello PDF world", 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(dir.File("a.pdf"), builder.Build());

        // Leading and trailing line breaks are trimmed, while the inner \r\n pairs are kept.
        Assert.Equal("Hello.\r\n\r\nWorld.", DocumentReader.Read(dir.File("a.txt")).Text);
        Assert.Equal(("a.md", "# Title\n\nText."), (DocumentReader.Read(dir.File("a.md")).FileName, DocumentReader.Read(dir.File("a.md")).Text));
        Assert.Equal("First\n\nSe\tcond\nline", DocumentReader.Read(docx).Text);
        var slides = DocumentReader.Read(pptx);
        Assert.Equal(("Two\n\nTen", 2), (slides.Text, slides.PageCount));
        Assert.Equal("Name\t42\n\nLily\tok", DocumentReader.Read(xlsx).Text);
        var pdf = DocumentReader.Read(dir.File("a.pdf"));
        Assert.Equal(("Hello PDF world", 1), (pdf.Text, pdf.PageCount));
    }

    [Fact]
    public void RefusesWhatItCannotRead()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("a.csv"), "a,b");
        File.WriteAllText(dir.File("blank.txt"), " \n\n ");
        var broken = dir.Zip("broken.docx", ("word/other.xml", "<x/>"));
        Assert.Contains("不支持此文件格式", Assert.Throws<InvalidDataException>(() => DocumentReader.Read(dir.File("a.csv"))).Message);
        Assert.Contains("未提取到文本", Assert.Throws<InvalidDataException>(() => DocumentReader.Read(dir.File("blank.txt"))).Message);
        // The zip has no word/document.xml.
        Assert.Contains("文档结构不完整", Assert.Throws<InvalidDataException>(() => DocumentReader.Read(broken)).Message);
        // A missing file is reported with the same exception type as the other read errors.
        Assert.Throws<InvalidDataException>(() => DocumentReader.Read(dir.File("missing.txt")));
    }
}
