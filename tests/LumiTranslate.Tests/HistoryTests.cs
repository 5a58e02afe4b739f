/*
 * Checks that HistoryStore lists results newest first, reads and deletes them, and refuses bad ids
 * and inconsistent records. Also checks that DocumentExporter writes plain and bilingual docx, md
 * and txt files. TempDir.Result builds each translation by prefixing every chunk with 译.
 */
using LumiTranslate.Core;

namespace LumiTranslate.Tests;

public class HistoryTests
{
    [Fact]
    public void SavesListsReadsAndDeletes()
    {
        using var dir = new TempDir();
        var history = new HistoryStore(dir.File("history"));
        // Dated a day back so the summaries list the newer record first.
        var older = TempDir.Result("One. Two.") with { CreatedAt = DateTimeOffset.Now.AddDays(-1) };
        var newer = TempDir.Result("Three.");
        history.Save(older); history.Save(newer);
        Assert.Equal([newer.Id, older.Id], history.Summaries().Select(s => s.Id));
        Assert.Equal("英语 → 中文（简体）", history.Summaries()[0].LanguageDirection);
        var read = history.Read(older.Id);
        // Chunk translations are joined with no separator: "One. " and "Two." become 译One.译Two.
        Assert.Equal(("One. Two.", "译One.译Two."), (read.Source, read.Translated));
        Assert.Equal([newer.Id, older.Id], history.Load().Select(r => r.Id));
        history.Delete(newer.Id);
        Assert.Equal([older.Id], history.Summaries().Select(s => s.Id));
    }

    [Fact]
    public void RefusesBadIdsAndBrokenRecords()
    {
        using var dir = new TempDir();
        var history = new HistoryStore(dir.Path);
        // An id that climbs out of the folder is rejected before any file is touched.
        Assert.Throws<ArgumentException>(() => history.Read("../settings"));
        Assert.Throws<ArgumentException>(() => history.Delete("../settings"));
        var result = TempDir.Result("One. Two.");
        // A block whose translation disagrees with its sentences is refused at save time.
        Assert.Throws<InvalidDataException>(() => history.Save(result with { Blocks = [result.Blocks[0] with { Translated = "other" }] }));
        history.Save(result);
        // Blanking one sentence's translation in the stored JSON makes Read throw, and Load then
        // skips the record.
        File.WriteAllText(dir.File(result.Id + ".json"), File.ReadAllText(dir.File(result.Id + ".json")).Replace("译Two.", " "));
        Assert.Throws<InvalidDataException>(() => history.Read(result.Id));
        Assert.Empty(history.Load());
    }

    [Fact]
    public void ExportsWordAndBilingualText()
    {
        using var dir = new TempDir();
        var result = TempDir.Result("One. Two.\n\nThree.");
        DocumentExporter.Export(result, dir.File("out.docx"), false);
        Assert.Equal("译One.译Two.\n\n译Three.", DocumentReader.Read(dir.File("out.docx")).Text);
        DocumentExporter.Export(result, dir.File("out.docx"), true);
        // Bilingual output puts each source sentence above its translation, with a blank line
        // between pairs.
        Assert.Equal("One.\n译One.\n\nTwo.\n译Two.\n\nThree.\n译Three.", DocumentReader.Read(dir.File("out.docx")).Text);
        DocumentExporter.Export(result, dir.File("out.md"), true);
        Assert.Equal("One.\n译One.\n\nTwo.\n译Two.\n\nThree.\n译Three.", File.ReadAllText(dir.File("out.md")));
        DocumentExporter.Export(result, dir.File("out.txt"), false);
        Assert.Equal(result.Translated, File.ReadAllText(dir.File("out.txt")));
        // Confirms that exporting left no extra or temporary files.
        Assert.Equal(["out.docx", "out.md", "out.txt"], Directory.GetFiles(dir.Path).Select(Path.GetFileName).Order());
    }
}
