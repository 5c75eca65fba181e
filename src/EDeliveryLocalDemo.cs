using System;
using System.Text;

// UYGULAMA İSKELETİ: Bu sağlayıcı gerçek GİB belgesi üretmez; yalnız yerel kuyruk/arayüz/geri alma testi içindir.
// UYGULAMA İSKELETİ: Canlı kullanım için resmî Test/Canlı XML ve sertifika taşıma kabulü yapan yeni bir GİB adaptörü gerekir.
public sealed class EDeliveryLocalDemo:IEDeliveryProvider{
/// <summary>
/// The sandbox flag is fixed at true, so Guard never needs production approval for this provider.
/// </summary>
public string Id{get{return "LOCAL-DEMO-NOT-GIB";}}public bool Sandbox{get{return true;}}
/// <summary>
/// Every document produces the same marker payload, and ValidatePayload accepts only that marker.
/// </summary>
public string BuildPayload(EDocumentRecord document){return "<LOCAL-DEMO-NOT-OFFICIAL/>";}
public void ValidatePayload(string kind,string xml){if(xml!="<LOCAL-DEMO-NOT-OFFICIAL/>")throw new ArgumentException("Yalnız yerel örnek kabul edilir.");}
/// <summary>
/// The remote id is derived from the queue key; Query returns the same id, so Apply's remote-id
/// check passes.
/// </summary>
public EDeliveryResult Submit(string key,string kind,string xml,string secret){return new EDeliveryResult{RemoteId="LOCAL-DEMO-"+key,State="Pending"};}
/// <summary>
/// Every query reports Accepted, whatever was sent before.
/// </summary>
public EDeliveryResult Query(string key,string remote,string secret){return new EDeliveryResult{RemoteId="LOCAL-DEMO-"+key,State="Accepted"};}
public bool CanCancel(string remote,string secret){return true;}
/// <summary>
/// Echoes the given remote id, as ApplyCancellation requires.
/// </summary>
public EDeliveryResult Cancel(string key,string remote,string reason,string secret){return new EDeliveryResult{RemoteId=remote,State="Cancelled"};}
public EDeliveryResult QueryCancellation(string key,string remote,string secret){return new EDeliveryResult{RemoteId=remote,State="Cancelled"};}
public byte[] DownloadOriginal(string remote,string secret){return Encoding.UTF8.GetBytes("<LOCAL-DEMO-NOT-OFFICIAL>Bu yalnız yerel test verisidir. Resmi belge veya mali muhur icermez.</LOCAL-DEMO-NOT-OFFICIAL>");}
}
