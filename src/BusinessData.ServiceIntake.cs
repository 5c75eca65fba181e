using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

// Service intake (the "Servis kabul / takip" editor) and the photo step of the service case.
public partial class BusinessData
{
    static void CheckServiceIntake(BusinessData data, string party, string device, string serial, string fault, string note)
    {
        if (string.IsNullOrWhiteSpace(party) || !data.Parties.Any(x => x.Id == party) || string.IsNullOrWhiteSpace(device) || device.Length > 200 || string.IsNullOrWhiteSpace(fault) || fault.Length > 1000 || (serial ?? "").Length > 100 || (note ?? "").Length > 1000) throw new ArgumentException("Müşteri, cihaz (en çok 200) ve arıza (en çok 1000 karakter) gerekli.");
    }

    /// <summary>A new card opens in "Kabul edildi" with its tracking case, like RepeatService.</summary>
    public ServiceCard AddService(string party, string device, string serial, string fault, string status, string note)
    {
        CheckServiceIntake(this, party, device, serial, fault, note);
        if (status != "Kabul edildi") throw new ArgumentException("Yeni servis kabul edildi durumunda açılmalı.");
        var card = new ServiceCard { Id = "SRV-" + Guid.NewGuid().ToString("N"), Party = party, Device = device.Trim(), Serial = (serial ?? "").Trim(), Fault = fault.Trim(), Note = note ?? "", Status = status, Date = DateTime.Now };
        Services.Add(card); ServiceCaseFor(card.Id); return card;
    }

    /// <summary>
    /// Customer and serial of a tracked card stay as taken in; a changed status goes through
    /// SetServiceState, so its transition rules and history apply.
    /// </summary>
    public void UpdateService(string id, string party, string device, string serial, string fault, string status, string note)
    {
        var card = Services.FirstOrDefault(x => x.Id == id); if (card == null) throw new ArgumentException("Servis kaydı bulunamadı.");
        CheckServiceIntake(this, party, device, serial, fault, note); serial = (serial ?? "").Trim();
        if (card.Status == "Teslim edildi") throw new ArgumentException("Teslim edilmiş servis için yeni tekrar kabul kaydı açın.");
        bool changed = card.Party != party || (card.Serial ?? "") != serial;
        if (changed && ServiceCases.Any(x => x.Card == id)) throw new ArgumentException("İzlenen servisin müşteri/seri/kaynak kimliği değiştirilemez.");
        if (changed) { card.Party = party; card.Serial = serial; }
        card.Device = device.Trim(); card.Fault = fault.Trim(); card.Note = note ?? "";
        if (status != card.Status) SetServiceState(id, status, string.IsNullOrWhiteSpace(note) ? "Kabul kaydından durum değişikliği" : note);
    }

    /// <summary>
    /// Shrinks a picture to a JPEG of at most 1280 px on its longer side, the form AddServicePhoto
    /// takes (JPEG, at most 250 KB); the quality steps down until it fits.
    /// </summary>
    public static byte[] ServicePhotoJpeg(byte[] source)
    {
        if (source == null || source.Length == 0 || source.Length > 15000000) throw new ArgumentException("Fotoğraf dosyası boş veya 15 MB'tan büyük.");
        Image picture;
        try { picture = Image.FromStream(new MemoryStream(source)); }
        catch (Exception) { throw new ArgumentException("Seçilen dosya fotoğraf olarak okunamadı; JPEG veya PNG seçin."); }
        using (picture)
        {
            double ratio = Math.Min(1.0, 1280.0 / Math.Max(picture.Width, picture.Height));
            using (var small = new Bitmap(Math.Max(1, (int)(picture.Width * ratio)), Math.Max(1, (int)(picture.Height * ratio))))
            {
                using (var g = Graphics.FromImage(small)) { g.Clear(Color.White); g.DrawImage(picture, 0, 0, small.Width, small.Height); }
                var encoder = ImageCodecInfo.GetImageEncoders().First(x => x.MimeType == "image/jpeg");
                foreach (long quality in new[] { 65L, 50L, 35L })
                    using (var ms = new MemoryStream()) using (var p = new EncoderParameters(1))
                    { p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality); small.Save(ms, encoder, p); if (ms.Length <= 250000) return ms.ToArray(); }
            }
        }
        throw new ArgumentException("Fotoğraf 250 KB altına küçültülemedi.");
    }
}
