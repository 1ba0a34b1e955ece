using System.IO; using System.Text.Json;
namespace StreamBoost;
/// <summary>
/// Keeps the broadcast log as one JSON file under the user's local app data folder, creating the
/// folder on construction so later reads and writes need not check it.
/// </summary>
public sealed class BroadcastHistoryService { private readonly string _path; private readonly JsonSerializerOptions _options=new(){WriteIndented=true}; private bool _unreadable; public BroadcastHistoryService(){ var d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"StreamBoost"); Directory.CreateDirectory(d); _path=Path.Combine(d,"broadcast-history.json"); }
 /// <summary>
 /// Returns at most the 30 newest entries, newest first; a missing, empty or unreadable file yields
 /// an empty list instead of throwing, and an unreadable one is remembered so Add leaves it as it is.
 /// </summary>
 public IReadOnlyList<BroadcastHistoryEntry> Load(){ _unreadable=false; try{ if(!File.Exists(_path)) return Array.Empty<BroadcastHistoryEntry>(); return (JsonSerializer.Deserialize<List<BroadcastHistoryEntry>>(File.ReadAllText(_path),_options)??new()).OrderByDescending(x=>x.EndedAt).Take(30).ToArray(); } catch(Exception ex){ _unreadable=true; LoggingService.Instance.Error("방송 기록 읽기 실패",ex); return Array.Empty<BroadcastHistoryEntry>(); } }
 /// <summary>
 /// Re-sorts after inserting so an entry with an older EndedAt lands in its place, then trims to 30
 /// and writes that list back, dropping the oldest; a file that could not be read is not overwritten.
 /// </summary>
 public IReadOnlyList<BroadcastHistoryEntry> Add(BroadcastSessionReport report,BroadcastRecommendation recommendation){ var items=Load().ToList(); items.Insert(0,BroadcastHistoryEntry.From(report,recommendation)); items=items.OrderByDescending(x=>x.EndedAt).Take(30).ToList(); if(!_unreadable) Save(items); return items; }
 /// <summary>
 /// Compares history[0] with history[1], so the list must already be newest first. Score changes
 /// within ±3 points count as similar; e.g. 78 then 82 gives +4, reported as improved. A missing
 /// temperature becomes 0 and switches the thermal text to "not enough data".
 /// </summary>
 public BroadcastHistoryTrend Compare(IReadOnlyList<BroadcastHistoryEntry> history){ if(history.Count<2) return BroadcastHistoryTrend.Empty; var current=history[0]; var previous=history[1]; int scoreDelta=current.StabilityScore-previous.StabilityScore; string scoreText=scoreDelta>3?"직전 방송보다 안정도가 좋아졌습니다":scoreDelta<-3?"직전 방송보다 안정도가 낮아졌습니다":"직전 방송과 안정도가 비슷합니다"; string title=current.RecommendationApplied?scoreDelta>3?"추천 설정 적용 후 안정도가 개선되었습니다":scoreDelta<-3?"추천 설정 적용 후에도 추가 조정이 필요합니다":"추천 설정 적용 후 안정도가 비슷하게 유지되었습니다":scoreText; string scoreChange=scoreDelta>0?$"+{scoreDelta}점":scoreDelta<0?$"{scoreDelta}점":"변화 없음"; double currentTemp=Math.Max(current.MaxCpuTemperatureC??0,current.MaxGpuTemperatureC??0),previousTemp=Math.Max(previous.MaxCpuTemperatureC??0,previous.MaxGpuTemperatureC??0),tempDelta=currentTemp-previousTemp; string thermal=currentTemp<=0||previousTemp<=0?"온도 비교 자료 부족":tempDelta<=-2?$"최고 온도 {Math.Abs(tempDelta):F0}°C 낮아짐":tempDelta>=2?$"최고 온도 {tempDelta:F0}°C 높아짐":"최고 온도 비슷함"; double currentLag=Math.Max(current.MaxObsRenderingLagPercent,current.MaxObsEncodingLagPercent),previousLag=Math.Max(previous.MaxObsRenderingLagPercent,previous.MaxObsEncodingLagPercent),lagDelta=currentLag-previousLag; string lag=lagDelta<=-.5?$"OBS 지연 {Math.Abs(lagDelta):F1}%p 개선":lagDelta>=.5?$"OBS 지연 {lagDelta:F1}%p 증가":"OBS 지연 비슷함"; double currentLoss=current.MaxPacketLossPercent??0,previousLoss=previous.MaxPacketLossPercent??0,lossDelta=currentLoss-previousLoss; string net=lossDelta<=-.5?$"패킷 손실 {Math.Abs(lossDelta):F1}%p 개선":lossDelta>=.5?$"패킷 손실 {lossDelta:F1}%p 증가":"네트워크 손실 비슷함"; string detail=$"{current.DateText} 방송을 {previous.DateText} 방송과 비교했습니다. {thermal}, {lag}, {net}."; return new BroadcastHistoryTrend(title,detail,scoreChange,thermal,lag,net); }
 /// <summary>
 /// Writes UTF-8 without a BOM; a failed write is only logged, so the caller still gets the list it
 /// passed.
 /// </summary>
 private void Save(IReadOnlyList<BroadcastHistoryEntry> items){ try{ File.WriteAllText(_path,JsonSerializer.Serialize(items,_options),new System.Text.UTF8Encoding(false)); }catch(Exception ex){ LoggingService.Instance.Error("방송 기록 저장 실패",ex); } } }
