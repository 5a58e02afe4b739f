/*
 * Translates an extracted document chunk by chunk. TranslationPlan splits the text, up to four
 * chunks go to the ITextTranslator at once, and the per-chunk outputs, kept in an array indexed by
 * chunk, are handed to plan.Finish to build a TranslationResult with a fresh id and timestamp.
 */
namespace LumiTranslate.Core;
public static class DocumentTranslator
{
    public static async Task<TranslationResult> TranslateAsync(ExtractedDocument document,ITextTranslator translator,TranslationOptions options,string engine,IProgress<TranslationProgress>? progress,CancellationToken token)
    {
        var plan=TranslationPlan.Create(document.Text,1200);var results=new string[plan.Chunks.Count];var done=0;long characters=0;
        // Concurrency is clamped to 1..4, so 0 gives one worker and 10 gives four; the first
        // exception ends the loop and propagates to the caller.
        await Parallel.ForEachAsync(Enumerable.Range(0,results.Length),new ParallelOptions{MaxDegreeOfParallelism=Math.Clamp(options.Concurrency,1,4),CancellationToken=token},async(i,ct)=>
        {
            var value=await translator.TranslateAsync(plan.Chunks[i].Text,options,ct);
            if(string.IsNullOrWhiteSpace(value))throw new InvalidDataException("模型返回空译文。");
            // Gate both per-chunk and cumulative output size.
            if(value.Length>16_000||Interlocked.Add(ref characters,value.Length)>4_000_000L)throw new InvalidDataException("译文超出长度限制，请拆分文档或检查翻译服务。");
            // Writing by index keeps the chunk order no matter which request finishes first.
            results[i]=value;
            progress?.Report(new(Interlocked.Increment(ref done),results.Length,value));
        });
        token.ThrowIfCancellationRequested();
        return new(Guid.NewGuid().ToString("N"),document.FileName,DateTimeOffset.Now,options.SourceLanguage,options.TargetLanguage,engine,plan.Finish(results));
    }
}
