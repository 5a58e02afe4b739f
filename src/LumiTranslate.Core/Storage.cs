/*
 * Persists translation results as JSON and exports them as plain text or a minimal .docx.
 * JsonFiles writes to a uniquely named temporary file and moves it over the target, using one set
 * of serializer options for saving and loading. HistoryStore keeps two files per result in one
 * directory, a full <id>.json and a small <id>.info.json summary. Listings read the summaries,
 * while Read and Load read full files and pass them through Validate. DocumentExporter builds its
 * text and writes it with the same temporary-then-move pattern.
 */
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.Json;

namespace LumiTranslate.Core;
public static class JsonFiles
{
    /// <summary>
    /// Web defaults give camelCase names, and the all-ranges encoder keeps non-ASCII text such as
    /// Chinese readable rather than escaped.
    /// </summary>
    public static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web){WriteIndented=true,Encoder=JavaScriptEncoder.Create(UnicodeRanges.All)};
    public static void Save<T>(string path,T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // CreateNew makes a name clash throw instead of overwriting, and WriteThrough plus
        // Flush(true) push the bytes to disk before the move replaces the target.
        try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,8192,FileOptions.WriteThrough)){JsonSerializer.Serialize(stream,value,Options); stream.Flush(true);} File.Move(temporary,path,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    public static T? Load<T>(string path)
    {
        // A missing file gives default, which is null for reference types, and each caller decides
        // how to treat it.
        if(!File.Exists(path))return default;
        using var stream=File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream,Options);
    }
}
public sealed class HistoryStore(string directory)
{
    public void Save(TranslationResult result)
    {
        Validate(result);
        // The full file is written first. Summaries only lists a summary whose full file exists,
        // so a failure between the two writes leaves an unlisted result rather than a dangling
        // entry.
        JsonFiles.Save(Path.Combine(directory,result.Id+".json"),result);
        var summary=new HistorySummary(result.Id,result.FileName,result.CreatedAt,result.SourceLanguage,result.TargetLanguage,result.Engine);
        JsonFiles.Save(Path.Combine(directory,result.Id+".info.json"),summary);
    }
    public IReadOnlyList<HistorySummary> Summaries()
    {
        if(!Directory.Exists(directory))return Array.Empty<HistorySummary>();
        var items=new List<HistorySummary>();
        // Takes the 2000 most recently written summaries, skips files over 32 KB, ids that are not
        // 32-hex-digit GUIDs, and entries with no full file. Unreadable or malformed files are
        // silently dropped, and the final order follows CreatedAt, not file time.
        foreach(var path in Directory.EnumerateFiles(directory,"*.info.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(2000))try{if(new FileInfo(path).Length>32768)continue;var s=JsonFiles.Load<HistorySummary>(path);if(s is not null&&Guid.TryParseExact(s.Id,"N",out _)&&File.Exists(Path.Combine(directory,s.Id+".json")))items.Add(s);}catch(Exception ex)when(ex is IOException or JsonException or ArgumentException){}
        return items.OrderByDescending(x=>x.CreatedAt).ToList();
    }
    public TranslationResult Read(string id)
    {
        // An N-format GUID is only 32 hex digits, so the id cannot add path separators to the
        // combined path.
        if(!Guid.TryParseExact(id,"N",out _))throw new ArgumentException("Invalid history id");
        var source=Path.Combine(directory,id+".json");
        // FileInfo.Length throws FileNotFoundException for a missing file, and anything over 64
        // MiB is refused before parsing.
        if(new FileInfo(source).Length>64L*1024*1024)throw new InvalidDataException("历史文件异常过大。");
        var result=JsonFiles.Load<TranslationResult>(source)??throw new InvalidDataException("历史文件为空。"); Validate(result);return result;
    }
    public IReadOnlyList<TranslationResult> Load()
    {
        if(!Directory.Exists(directory))return Array.Empty<TranslationResult>();
        var results=new List<TranslationResult>();
        // Loads up to 100 of the newest full files. The Where is needed because "*.json" also
        // matches summary files, and files that are oversized or fail Validate are skipped.
        foreach(var path in Directory.EnumerateFiles(directory,"*.json").Where(p=>!p.EndsWith(".info.json")).OrderByDescending(File.GetLastWriteTimeUtc).Take(100))
            try{if(new FileInfo(path).Length>64L*1024*1024)continue;if(JsonFiles.Load<TranslationResult>(path) is {} r){Validate(r);results.Add(r);}}
            catch(Exception ex)when(ex is JsonException or InvalidDataException or IOException or ArgumentException){}
        return results.OrderByDescending(r=>r.CreatedAt).ToList();
    }
    /// <summary>
    /// The summary goes first so the entry leaves listings even if deleting the full file then
    /// fails.
    /// </summary>
    public void Delete(string id){if(!Guid.TryParseExact(id,"N",out _))throw new ArgumentException("Invalid history id");File.Delete(Path.Combine(directory,id+".info.json"));File.Delete(Path.Combine(directory,id+".json"));}
    static void Validate(TranslationResult r){
        // Each block needs a non-blank translation and at least one sentence with non-blank source
        // and translation. Sentence sources must concatenate exactly to the block source: "Hi. "
        // and "Bye." must form "Hi. Bye.". JoinTranslations of the sentences must equal the block
        // translation.
        if(!Guid.TryParseExact(r.Id,"N",out _)||r.Blocks is null||r.Blocks.Count==0||r.Blocks.Any(b=>b is null||string.IsNullOrWhiteSpace(b.Translated)||b.Sentences is null||b.Sentences.Count==0||b.Sentences.Any(s=>s is null||string.IsNullOrWhiteSpace(s.Source)||string.IsNullOrWhiteSpace(s.Translated))||string.Concat(b.Sentences.Select(s=>s.Source))!=b.Source||TranslationPlan.JoinTranslations(b.Sentences)!=b.Translated))
            throw new InvalidDataException("历史记录的逐句对应信息不完整。");
    }
}
public static class DocumentExporter
{
    public static void Export(TranslationResult result,string path,bool bilingual)
    {
        // Bilingual output lists every sentence across all blocks as its trimmed source, a newline
        // and its translation, with pairs separated by a blank line; block boundaries are not
        // marked.
        var text=bilingual?string.Join("\n\n",result.Blocks.SelectMany(b=>b.Sentences).Select(s=>s.Source.Trim()+"\n"+s.Translated)):result.Translated;
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
        // A blank line, which may contain spaces or tabs, starts a new paragraph, and each other
        // line becomes a run with a break before every line after the first. For example,
        // "A\nB\n\nC" gives one paragraph with runs A and break+B, then a paragraph C. Any other
        // extension gets UTF-8 text without a BOM.
        if(Path.GetExtension(path).Equals(".docx",StringComparison.OrdinalIgnoreCase)){using(var zip=System.IO.Compression.ZipFile.Open(temporary,System.IO.Compression.ZipArchiveMode.Create)){Write(zip,"[Content_Types].xml","<?xml version=\"1.0\" encoding=\"utf-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");Write(zip,"_rels/.rels","<?xml version=\"1.0\" encoding=\"utf-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");var ns=(System.Xml.Linq.XNamespace)"http://schemas.openxmlformats.org/wordprocessingml/2006/main";var paragraphs=System.Text.RegularExpressions.Regex.Split(text,@"\n[\t ]*\n+").Select(p=>new System.Xml.Linq.XElement(ns+"p",p.Split('\n').Select((line,i)=>new System.Xml.Linq.XElement(ns+"r",i>0?new System.Xml.Linq.XElement(ns+"br"):null,new System.Xml.Linq.XElement(ns+"t",new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xml+"space","preserve"),line)))));var document=new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement(ns+"document",new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns+"w",ns),new System.Xml.Linq.XElement(ns+"body",paragraphs)));Write(zip,"word/document.xml",document.ToString());}}else File.WriteAllText(temporary,text,new System.Text.UTF8Encoding(false));File.Move(temporary,path,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// Entries are written as UTF-8 without a BOM, which matches the encoding="utf-8" declarations
    /// in the parts.
    /// </summary>
    static void Write(System.IO.Compression.ZipArchive zip,string name,string value){using var s=new StreamWriter(zip.CreateEntry(name).Open(),new System.Text.UTF8Encoding(false));s.Write(value);}
}
