using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// UYGULAMA İSKELETİ: Canlı GİB e-Fatura XML/UYGAR sertifika taşıma kabul testleri olmadan gerçek gönderim yapılmaz.
public sealed class EDeliveryCoordinator{
/// <summary>
/// The coordinator is bound to one tenant, provider and sandbox flag; every stored snapshot and
/// record key is checked against these three.
/// </summary>
private readonly EDeliveryStore store; private readonly IEDeliveryProvider provider; private readonly string tenant; private readonly bool productionApproved;
/// <summary>
/// The store must already belong to the same tenant, provider id and sandbox flag, so a credential
/// vault is never reused for another business or environment.
/// </summary>
public EDeliveryCoordinator(EDeliveryStore storage, string tenantId, IEDeliveryProvider adapter, bool approveProduction){if(storage==null||adapter==null||string.IsNullOrWhiteSpace(adapter.Id))throw new ArgumentException("Kayıtlı sağlayıcı adaptörü gerekli.");if(storage.TenantId!=tenantId||storage.ProviderId!=adapter.Id||storage.Sandbox!=adapter.Sandbox)throw new InvalidOperationException("Erişim bilgisi kasası farklı işletme/sağlayıcı/ortama ait.");store=storage;provider=adapter;tenant=tenantId;productionApproved=approveProduction;}
/// <summary>
/// A missing queue starts as an empty state for this tenant; a stored one is validated before any
/// caller can act on it.
/// </summary>
private EDeliveryState Load(){var text=store.Read("queue");var state=text==null?new EDeliveryState{Tenant=tenant,Provider=provider.Id,Sandbox=provider.Sandbox}:WireJson.Decode<EDeliveryState>(text);Validate(state);return state;}
private void Validate(EDeliveryState s){ValidateSnapshot(s,tenant,provider.Id,provider.Sandbox);}
public static void ValidateSnapshot(EDeliveryState s,string tenant,string providerId,bool sandbox){
// Rejects a null snapshot, any schema other than 1, a tenant/provider/sandbox mismatch, null
// records and duplicate record ids.
if(s==null||s.Schema!=1||s.Tenant!=tenant||s.Provider!=providerId||s.Sandbox!=sandbox||s.Records==null||s.Records.Any(x=>x==null)||s.Records.Select(x=>x.Id).Distinct().Count()!=s.Records.Count)throw new InvalidDataException("E-belge deposu işletme/sağlayıcı/sürüm uyuşmazlığı.");
// Each record id must equal the digest of tenant, provider, sandbox flag and document id, so a
// record copied from another environment fails here; a withdrawn record has no remote id, and
// cancellation exists only on accepted records.
foreach(var r in s.Records){if(r.Id!=EDeliveryStore.Digest(tenant+"\n"+providerId+"\n"+sandbox+"\n"+r.Document)||(r.ProviderId!=null&&r.ProviderId!=providerId)||(r.State=="Withdrawn"&&r.RemoteId!=null)||(r.CancelState!="None"&&r.State!="Accepted"))throw new InvalidDataException("Kuyruk kimliği veya durum bağlantısı tutarsız.");
if(string.IsNullOrWhiteSpace(r.Id)||string.IsNullOrWhiteSpace(r.Document)||r.Payload==null||r.PayloadHash!=EDeliveryStore.Digest(r.Payload)||!BusinessData.EDocumentKinds.Contains(r.Kind)||!(new[]{"Queued","Sending","Unknown","Pending","Accepted","Rejected","Withdrawn"}.Contains(r.State))||!(new[]{"None","Sending","Unknown","Pending","Rejected","Cancelled"}.Contains(r.CancelState))||r.Events==null)throw new InvalidDataException("E-belge kuyruk kaydı tutarsız.");
// Any state reported by the provider requires the provider's id, which later queries and
// cancellation depend on.
if((r.State=="Accepted"||r.State=="Pending"||r.State=="Rejected")&&string.IsNullOrWhiteSpace(r.RemoteId))throw new InvalidDataException("Sağlayıcı kimliği eksik.");
// An archived original must still match the hash taken when it was downloaded.
if(r.OriginalBase64!=null){var b=Convert.FromBase64String(r.OriginalBase64);if(r.OriginalHash!=BytesHash(b))throw new InvalidDataException("Arşiv bütünlüğü doğrulanamadı.");}}}
private static string BytesHash(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
/// <summary>
/// Validation runs before every write, so an inconsistent state is never persisted.
/// </summary>
private void Save(EDeliveryState s){Validate(s);store.Write("queue",WireJson.Encode(s));}
private static void Event(EDeliveryRecord r,string action){r.Events.Add(new EDeliveryEvent{Action=action,Utc=DateTime.UtcNow});}
/// <summary>
/// Runs before every provider call: the provider must match the vault, production needs explicit
/// approval, and a credential must exist.
/// </summary>
private void Guard(){if(provider.Id!=store.ProviderId||provider.Sandbox!=store.Sandbox)throw new InvalidOperationException("Sağlayıcı ortamı kasa oluşturulduktan sonra değiştirilemez.");if(!provider.Sandbox&&!productionApproved)throw new InvalidOperationException("Canlı sağlayıcı kodu ve kabul testleri onaylanmadı.");if(!store.HasCredential)throw new InvalidOperationException("Sunucu hesabında erişim bilgisi tanımlı değil.");}
private string Secret(){var s=store.Read("credential");if(string.IsNullOrEmpty(s))throw new InvalidOperationException("Erişim bilgisi eksik.");return s;}
/// <summary>
/// Preparing the same document twice is idempotent and returns the existing record; reusing the
/// document id with different content is refused. The size limit counts UTF-8 bytes, not
/// characters.
/// </summary>
public EDeliveryRecord Prepare(EDocumentRecord document,string validatedXml){if(document==null||document.State!="Hazır")throw new ArgumentException("Yerel ön kontrolden geçmiş hazır taslak gerekli.");if(string.IsNullOrWhiteSpace(validatedXml)||Encoding.UTF8.GetByteCount(validatedXml)>2000000)throw new ArgumentException("Belge içeriği veya boyutu geçersiz.");Guard();provider.ValidatePayload(document.Kind,validatedXml);var key=EDeliveryStore.Digest(tenant+"\n"+provider.Id+"\n"+provider.Sandbox+"\n"+document.Id);return store.Lock(()=>{var s=Load();var existing=s.Records.SingleOrDefault(x=>x.Id==key);if(existing!=null){if(existing.PayloadHash!=EDeliveryStore.Digest(validatedXml))throw new InvalidOperationException("Aynı belge kimliği farklı içerikle kullanılamaz.");return WireJson.Clone(existing);}var record=new EDeliveryRecord{ProviderId=provider.Id,Id=key,Document=document.Id,Kind=document.Kind,Payload=validatedXml,PayloadHash=EDeliveryStore.Digest(validatedXml)};Event(record,"Kuyruğa alındı");s.Records.Add(record);Save(s);return WireJson.Clone(record);});}
public EDeliveryRecord PrepareDocument(EDocumentRecord doc){return Prepare(doc,provider.BuildPayload(WireJson.Clone(doc)));}
/// <summary>
/// Only a never-sent record can be withdrawn, because a sent one may already exist at the provider.
/// </summary>
public EDeliveryRecord Withdraw(string id){return store.Lock(()=>{var s=Load();var r=s.Records.Single(x=>x.Id==id);if(r.State!="Queued")throw new InvalidOperationException("Yalnız gönderilmemiş kuyruk kaydı geri çekilebilir.");r.State="Withdrawn";Event(r,"Gönderilmeden kuyruktan çekildi");Save(s);return WireJson.Clone(r);});}
/// <summary>
/// "Sending" is saved before the provider call, so a crash mid-submit leaves evidence. Any failure
/// marks the record Unknown rather than Queued, so it is queried instead of resent. Final states
/// return unchanged.
/// </summary>
public EDeliveryRecord Send(string id){Guard();return store.Lock(()=>{var s=Load();var r=s.Records.Single(x=>x.Id==id);if(r.State=="Accepted"||r.State=="Rejected"||r.State=="Pending")return WireJson.Clone(r);if(r.State!="Queued")throw new InvalidOperationException("Sonuç belirsiz; önce durum sorgulayın.");r.State="Sending";Event(r,"Gönderim başladı");Save(s);try{Apply(r,provider.Submit(r.Id,r.Kind,r.Payload,Secret()));}catch{r.State="Unknown";Event(r,"Gönderim sonucu belirsiz; sorgulama gerekli");}Save(s);return WireJson.Clone(r);});}
/// <summary>
/// Only in-flight states are queried; a null result is logged and the document is not resent.
/// </summary>
public EDeliveryRecord Query(string id){Guard();return store.Lock(()=>{var s=Load();var r=s.Records.Single(x=>x.Id==id);if(new[]{"Sending","Unknown","Pending"}.Contains(r.State)){try{var result=provider.Query(r.Id,r.RemoteId,Secret());if(result!=null)Apply(r,result);else Event(r,"Sağlayıcıda kesin sonuç bulunamadı; tekrar gönderilmedi");}catch{Event(r,"Durum sorgusu tamamlanamadı");}Save(s);}return WireJson.Clone(r);});}
/// <summary>
/// Accepts only Pending, Accepted or Rejected with a remote id, and never lets a response replace a
/// remote id already recorded.
/// </summary>
private static void Apply(EDeliveryRecord r,EDeliveryResult result){if(result!=null&&!string.IsNullOrWhiteSpace(result.RemoteId)&&new[]{"Pending","Accepted","Rejected"}.Contains(result.State)&&(r.RemoteId==null||r.RemoteId==result.RemoteId)){r.RemoteId=result.RemoteId;r.State=result.State;Event(r,"Sağlayıcı durumu: "+result.State);return;}throw new InvalidDataException("Sağlayıcı yanıtı geçersiz.");}
/// <summary>
/// The cancel key is derived from the record id, so a repeated request reuses the same key.
/// "Sending" is saved before the call; a failure becomes Unknown and must be resolved with
/// QueryCancellation.
/// </summary>
public EDeliveryRecord Cancel(string id,string reason){if(string.IsNullOrWhiteSpace(reason)||reason.Length>500)throw new ArgumentException("İptal gerekçesi gerekli.");Guard();return store.Lock(()=>{var s=Load();var r=s.Records.Single(x=>x.Id==id);if(r.State!="Accepted")throw new InvalidOperationException("Yalnız kabul edilmiş belge için iptal istenebilir.");if(r.CancelState=="Cancelled"||r.CancelState=="Rejected")return WireJson.Clone(r);if(r.CancelState!="None")throw new InvalidOperationException("İptal sonucu belirsiz/bekliyor; iptal durumunu sorgulayın.");if(!provider.CanCancel(r.RemoteId,Secret()))throw new InvalidOperationException("Sağlayıcı bu belge için iptale izin vermiyor.");r.CancelKey=EDeliveryStore.Digest(r.Id+"|cancel");r.CancelReason=reason;r.CancelState="Sending";Event(r,"İptal talebi başladı");Save(s);try{ApplyCancellation(r,provider.Cancel(r.CancelKey,r.RemoteId,reason,Secret()));}catch{r.CancelState="Unknown";Event(r,"İptal sonucu belirsiz");}Save(s);return WireJson.Clone(r);});}
/// <summary>
/// The response must name the same remote document and use a recognised cancellation state.
/// </summary>
private static void ApplyCancellation(EDeliveryRecord r,EDeliveryResult result){if(result==null||result.RemoteId!=r.RemoteId||!new[]{"Pending","Cancelled","Rejected"}.Contains(result.State))throw new InvalidDataException("İptal yanıtı geçersiz.");r.CancelState=result.State;Event(r,"İptal durumu: "+result.State);}
/// <summary>
/// A null result leaves the cancellation state unchanged and logs nothing.
/// </summary>
public EDeliveryRecord QueryCancellation(string id){Guard();return store.Lock(()=>{var s=Load();var r=s.Records.Single(x=>x.Id==id);if(new[]{"Sending","Unknown","Pending"}.Contains(r.CancelState)){try{var result=provider.QueryCancellation(r.CancelKey,r.RemoteId,Secret());if(result!=null)ApplyCancellation(r,result);}catch{Event(r,"İptal sorgusu tamamlanamadı");}Save(s);}return WireJson.Clone(r);});}
/// <summary>
/// Idempotent after the first download. The hash covers only the bytes as received; no seal check
/// is done.
/// </summary>
public EDeliveryRecord Archive(string id){Guard();return store.Lock(()=>{var s=Load();var r=s.Records.Single(x=>x.Id==id);if(r.State!="Accepted")throw new InvalidOperationException("Kabul edilmemiş belge arşive alınamaz.");if(r.OriginalBase64!=null)return WireJson.Clone(r);var bytes=provider.DownloadOriginal(r.RemoteId,Secret());if(bytes==null||bytes.Length==0||bytes.Length>2000000)throw new InvalidDataException("Sağlayıcı arşiv dosyası boş veya çok büyük.");r.OriginalBase64=Convert.ToBase64String(bytes);r.OriginalHash=BytesHash(bytes);Event(r,"Sağlayıcının özgün dosyası alındı; yerel mali mühür doğrulaması yapılmadı");Save(s);return WireJson.Clone(r);});}
public EDeliveryRecord[] List(){return store.Lock(()=>WireJson.Clone(Load().Records).ToArray());}
/// <summary>
/// The whole queue, including payloads and the provider's originals, goes into a password-sealed
/// archive.
/// </summary>
public byte[] ExportPortable(string password){return store.Lock(()=>ArchiveCrypto.Seal("YED1",WireJson.Encode(Load()),password,16));}
/// <summary>
/// Restoring is allowed only into an empty queue. Queued records become Unknown so that nothing is
/// resent before the provider has been queried.
/// </summary>
public void RestorePortable(byte[] bytes,string password){var restored=BackupCompatibility.Decode<EDeliveryState>(ArchiveCrypto.Open(bytes,"YED1",password,16));Validate(restored);store.Lock(()=>{var current=Load();if(current.Records.Count!=0)throw new InvalidOperationException("Dolu e-belge deposunun üstüne geri yüklenmez; önce ayrı boş kurtarma alanında doğrulayın.");else{foreach(var r in restored.Records.Where(x=>x.State=="Queued")){r.State="Unknown";Event(r,"Yedekten döndü; göndermeden önce sağlayıcı sonucu sorgulanmalı");}}Save(restored);return 0;});}
}
