/*
 * Represents one source file queued for translation. FileName, Format and SizeLabel are recomputed
 * from SourcePath on every read. Only a Status change raises PropertyChanged, so Selected and
 * Result changes are not announced to bindings.
 */
namespace LumiTranslate.App.Services;
using LumiTranslate.Core;using System.ComponentModel;using System.IO;
public sealed class TranslationJob:INotifyPropertyChanged
{
 private string _status;
 public TranslationJob(string sourcePath){SourcePath=sourcePath;_status="就绪";Selected=true;}
 public string SourcePath{get;}public string FileName=>Path.GetFileName(SourcePath);
 public string Format=>Path.GetExtension(SourcePath).TrimStart('.').ToUpperInvariant();
 /// <summary>
 /// The size is read from disk on each access and divided by 1048576, so 2,621,440 bytes shows as
 /// 2.50 MB. A missing file shows fixed text instead of throwing.
 /// </summary>
 public string SizeLabel=>File.Exists(SourcePath)?$"{new FileInfo(SourcePath).Length/1048576.0:F2} MB":"文件已移动";
 public string Status{get=>_status;set{_status=value;Notify();}} public bool Selected{get;set;} public TranslationResult? Result{get;set;}
 public event PropertyChangedEventHandler? PropertyChanged; private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? property=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(property));
}
