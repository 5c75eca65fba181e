using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// UYGULAMA İSKELETİ: Gönderim başlamış veya sonucu belirsiz kayıtlar Unknown olarak geri alınır; tekrar göndermeden önce sağlayıcı sorgusu zorunludur.
public static class EDeliveryBackup{
/// <summary>
/// Each provider and sandbox pair may appear only once, and every snapshot is fully validated for
/// the tenant.
/// </summary>
public static void Validate(List<EDeliveryState> stores,string tenant){if(stores==null)throw new InvalidDataException("E-belge arşiv listesi eksik.");if(stores.Any(x=>x==null||String.IsNullOrWhiteSpace(x.Provider))||stores.Select(x=>x.Provider+"|"+x.Sandbox).Distinct().Count()!=stores.Count)throw new InvalidDataException("E-belge sağlayıcı kayıtları geçersiz.");foreach(var state in stores)EDeliveryCoordinator.ValidateSnapshot(state,tenant,state.Provider,state.Sandbox);}
/// <summary>
/// Incoming Queued and Sending records become Unknown, so the provider must be queried before
/// anything is resent.
/// </summary>
public static List<EDeliveryState> Restore(List<EDeliveryState> current,List<EDeliveryState> incoming,string tenant){Validate(current,tenant);Validate(incoming,tenant);var result=WireJson.Clone(incoming);foreach(var store in result){foreach(var r in store.Records)if(r.State=="Queued"||r.State=="Sending"){r.State="Unknown";r.Events.Add(new EDeliveryEvent{Action="Yedekten döndü; sağlayıcı sorgusu gerekli",Utc=DateTime.UtcNow});}}
// Live records override the backup copy with the same id, and live provider stores missing from
// the backup are kept. The same id with a different payload aborts the whole restore.
foreach(var live in current){var incomingState=result.SingleOrDefault(x=>x.Provider==live.Provider&&x.Sandbox==live.Sandbox);if(incomingState==null)result.Add(WireJson.Clone(live));else foreach(var record in live.Records){var same=incomingState.Records.SingleOrDefault(x=>x.Id==record.Id);if(same!=null&&same.PayloadHash!=record.PayloadHash)throw new InvalidDataException("Yedekte aynı e-belge anahtarı farklı içerikle kullanılmış.");if(same!=null)incomingState.Records.Remove(same);incomingState.Records.Add(WireJson.Clone(record));}}
return result;}
}
