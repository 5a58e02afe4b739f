/*
 * Sends one piece of text to a remote chat-style HTTP API and returns its translation, and can
 * list the models a provider offers. Endpoint normalizes the configured address and appends the
 * path for the protocol, and Request adds the matching auth headers. TranslateAsync builds one of
 * four request bodies from ProviderProfile.Protocol and then reads the matching response shape.
 * ReadJsonAsync serves both calls: it rejects non-success statuses and caps the body size before
 * parsing.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LumiTranslate.Core;
public sealed class RemoteTranslator : ITextTranslator
{
    HttpClient client; ProviderProfile provider; string apiKey;
    public RemoteTranslator(HttpClient client,ProviderProfile provider,string apiKey){this.client=client;this.provider=provider;this.apiKey=apiKey;}
    public static Uri Endpoint(ProviderProfile profile,bool models=false)
    {
        if(!Uri.TryCreate(profile.Endpoint.Trim().TrimEnd('/'),UriKind.Absolute,out var raw)||(raw.Scheme!="https"&&!(raw.Scheme=="http"&&raw.IsLoopback))||raw.UserInfo.Length>0||raw.Query.Length>0||raw.Fragment.Length>0)throw new InvalidDataException("API 地址必须是 HTTPS，或本机 HTTP；不能包含账号、查询参数或片段。");
        var basePath=raw.AbsoluteUri.TrimEnd('/');
        foreach(var suffix in new[]{"/chat/completions","/messages","/models"})if(basePath.EndsWith(suffix,StringComparison.OrdinalIgnoreCase)){basePath=basePath[..^suffix.Length];break;}
        // For Gemini every "models/" in the model name is removed and the rest is escaped, so
        // models/x-pro yields /models/x-pro:generateContent; any other protocol, HyMT included,
        // falls to /chat/completions.
        var path=models?"/models":profile.Protocol switch{"Anthropic"=>"/messages","Gemini"=>"/models/"+Uri.EscapeDataString(profile.Model.Replace("models/","")) +":generateContent",_=>"/chat/completions"};
        return new Uri(basePath+path);
    }
    HttpRequestMessage Request(HttpMethod method,Uri uri)
    {
        var message=new HttpRequestMessage(method,uri);
        // A blank key sends no auth header at all, while Anthropic requests still get their
        // version header below.
        if(!string.IsNullOrWhiteSpace(apiKey))
            if(provider.Protocol=="Anthropic")message.Headers.Add("x-api-key",apiKey);
            else if(provider.Protocol=="Gemini")message.Headers.Add("x-goog-api-key",apiKey);
            else message.Headers.Authorization=new("Bearer",apiKey);
        if(provider.Protocol=="Anthropic")message.Headers.Add("anthropic-version","2023-06-01");
        return message;
    }
    public async Task<string> TranslateAsync(string text,TranslationOptions options,CancellationToken cancellationToken)
    {
        if(string.IsNullOrWhiteSpace(provider.Model))throw new InvalidDataException("请先在 API 设置中选择模型。");
        // Used as the system instruction by every protocol except HyMT, which puts its own
        // instruction in front of the user text.
        var prompt=$"你是专业翻译引擎。将用户文本从{options.SourceLanguage}翻译为{options.TargetLanguage}。只输出译文，不要解释或前后缀。保留段内换行。使用{options.Style}风格，术语保持准确。";
        object payload=provider.Protocol switch
        {
            "HyMT"=>new{model=provider.Model,temperature=0.0,max_tokens=2048,stream=false,messages=new[]{new{role="user",content="将以下文本翻译为"+options.TargetLanguage+"，注意只需要输出翻译后的结果，不要额外解释："+(options.Style=="通用"?"":"翻译风格为"+options.Style+"。")+"\n\n"+text}}},
            "Anthropic"=>new{model=provider.Model,max_tokens=2048,system=prompt,messages=new[]{new{role="user",content=text}}},
            "Gemini"=>new{systemInstruction=new{parts=new[]{new{text=prompt}}},contents=new[]{new{role="user",parts=new[]{new{text=text}}}},generationConfig=new{temperature=0.2,maxOutputTokens=2048}},
            _=>new{model=provider.Model,temperature=0.2,max_tokens=2048,stream=false,messages=new[]{new{role="system",content=prompt},new{role="user",content=text}}}
        };
        using var request=Request(HttpMethod.Post,Endpoint(provider));
        request.Content=JsonContent.Create(payload);
        // Reading only the headers first lets ReadJsonAsync stream the body and stop once it
        // passes the size cap.
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        using var document=await ReadJsonAsync(response,2_000_000,cancellationToken);
        string? content;string? finish=null;
        if(provider.Protocol=="Anthropic")
        {
            var root=document.RootElement.GetProperty("content");
            // Anthropic returns an array of content blocks, and only blocks of type "text" are
            // joined.
            content=string.Concat(root.EnumerateArray().Where(p=>p.GetProperty("type").GetString()=="text").Select(p=>p.GetProperty("text").GetString()));
            finish=document.RootElement.TryGetProperty("stop_reason",out var stop)?stop.GetString():null;
        }
        else if(provider.Protocol=="Gemini")
        {
            // Only the first candidate is used, and parts without a text property are skipped.
            var candidate=document.RootElement.GetProperty("candidates")[0];
            var root=candidate.GetProperty("content").GetProperty("parts");
            content=string.Concat(root.EnumerateArray().Where(p=>p.TryGetProperty("text",out _)).Select(p=>p.GetProperty("text").GetString()));
            finish=candidate.TryGetProperty("finishReason",out var reason)?reason.GetString():null;
        }
        else
        {
            var choice=document.RootElement.GetProperty("choices")[0];
            var root=choice.GetProperty("message").GetProperty("content");
            // A JSON null content gives a null string here, which the blank check below turns into
            // an error.
            content=root.GetString();finish=choice.TryGetProperty("finish_reason",out var reason)?reason.GetString():null;
        }
        // Each protocol's stop value for hitting the 2048-token output cap is rejected, so
        // truncated text is never returned as a translation.
        if(finish is "length" or "max_tokens" or "MAX_TOKENS")throw new InvalidDataException("译文达到输出长度上限，请缩短原文片段或更换模型。");
        if(string.IsNullOrWhiteSpace(content))throw new InvalidDataException("模型返回空译文，请检查服务商和模型设置。");
        return content.Trim();
    }
    public async Task<IReadOnlyList<string>> GetModelsAsync(CancellationToken cancellationToken)
    {
        using var request=Request(HttpMethod.Get,Endpoint(provider,true));
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        using var document=await ReadJsonAsync(response,2_000_000,cancellationToken);
        var field=provider.Protocol=="Gemini"?"models":"data";
        var id=provider.Protocol=="Gemini"?"name":"id";
        // Gemini lists entries under "models" with names like "models/x", others under "data" with
        // "id". The code keeps at most 2000 entries, drops empty ids, strips the seven-character
        // "models/" prefix and sorts the result.
        return document.RootElement.GetProperty(field).EnumerateArray().Take(2000).Select(m=>m.GetProperty(id).GetString()??"").Where(m=>m.Length>0)
            .Select(m=>m.StartsWith("models/")?m[7..]:m).Order().ToList();
    }
    public static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response,int limit,CancellationToken token)
    {
        // The thrown HttpRequestException carries the status code for callers to inspect.
        if(!response.IsSuccessStatusCode)throw new HttpRequestException($"服务返回 HTTP {(int)response.StatusCode}。请检查授权、地址与模型。",null,response.StatusCode);
        // A declared Content-Length over the limit fails at once, and the loop below enforces the
        // same cap when no length is sent.
        if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("服务响应超过限制。");
        await using var stream=await response.Content.ReadAsStreamAsync(token);
        using var output=new MemoryStream();var buffer=new byte[8192];
        while(true){
            int n=await stream.ReadAsync(buffer,token);if(n<=0)break;
            // With limit 2,000,000 and 1,995,000 bytes buffered, a further 8192-byte read makes
            // 2,003,192 and throws before the bytes are written.
            if(output.Length+n>limit)throw new InvalidDataException("服务响应超过限制。");
            output.Write(buffer,0,n);
        }
        return JsonDocument.Parse(output.ToArray());
    }
}
