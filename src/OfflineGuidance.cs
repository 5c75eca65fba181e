using System;
using System.Linq;

/// <summary>Makine/kullanıcı verisi içermeyen yerleşik çevrimdışı çalışma rehberi.</summary>
public static class OfflineGuidance
{
    /// <summary>
    /// Built-in topic list. Topics with an empty trigger string are never picked by Match and can
    /// only be found through Search. Ids are what the hint points the user to, so they should stay
    /// unique.
    /// </summary>
    public static readonly GuidanceTopic[] Topics = new[] {
        T("YILSONU-01","Yıl sonu ve zekât hesabını tamamlama","Yıl sonu özeti, ortaklık payı ve zekât hesabı",
         "zekât|nisap|altın gram|yıl sonu|ortaklık payı",new[]{"Yönetici veya muhasebe hesabıyla Raporlar / Gelir gider içinden Yıl sonu ve zekât hesabı açın. Yıl ve varlık değerleme tarihini ayrı seçin.",
"Stok miktarını, birim satış değerlerini ve dahil kapsamını doğrulayın. Altın fiyatını, değiştirilebilir zekât oranını ve ortaklık payınızı ayrı girin. İşletme borcunu, kişisel varlık/borcu ve hariç alacağı iki kez saymayın.",
"Maliyet kontrolünü tamamlamadan kesin kâr beklemeyin. Kayıtlı gideri ek maliyete yeniden girmeyin. Kamerî yıl ve doğrulama kutuları eksikse zekât tutarı tamamlanmaz.",
"Tek dokunuşla hesapla seçin; açıklamalı formülleri inceleyin. Değer değişirse tekrar hesaplayın. Kayıt değişmişse kayıt/stok yenileme girilen tercihleri sıfırlar. Hesaplama veri yazmaz."}),
        T("URETIM-ONAY-01","Üretimi kaydetmeden veya iptal etmeden kontrol","Üretim öncesi kontrol özeti","önizleme sonrasında|üretim özeti değişti",new[]{"Üretim işlemini kontrol edin ekranında doğru iş emri, mamul, miktar ve reçete sürümünü okuyun. Malzeme, fire ve mamul hareketlerini depo ve seri/lot bilgileriyle karşılaştırın.",
"Depo stoklarının Şimdi / Kayıttan sonra / Değişim sütunlarını kontrol edin. İşçilik, genel gider ve toplam maliyeti doğrulayın; bu ekran kasa/banka ödemesi oluşturmaz.",
"Yanlışlık varsa Düzenlemeye dön veya Esc ile geri gidin. Onayla ve kaydet seçilmeden işletmeye kayıt yapılmaz. İptalde geçmiş silinmez; gösterilen stok hareketleri geri alınır.",
"Özet hazırlandıktan sonra kayıt değiştiyse eski özetle zorlamayın. İşlem sonucunu belirsiz sayıyorsanız önce İşlemi doğrula kullanın; sonra güncel kayıtlarla yeni özet hazırlayın."}),
        T("KAPASITE-01","Üretim kapasitesi ve takvim senaryosu","Üretim kapasitesi ve takvim","kapasite planı|çalışma günü yok|günlük kapasite|açık iş emri için|seçilen iş emri artık",new[]{"Reçeteler ve iş emirleri ekranından Kapasite ve takvim seçin. Başlangıç, bitiş ve molalar hariç günlük dakikayı girin; Cumartesi/Pazar çalışmasını gerekiyorsa ayrı işaretleyin.",
"İlgili açık emirleri seçin. Her birine işin tamamı için TOPLAM tahmini dakika yazın; ürün miktarıyla tekrar çarpmayın. Bir senaryoda en çok 100 emir ve 93 gün kullanılabilir.",
"Sonuçtaki yerleşen ve kalan dakikaları birlikte inceleyin. Hedef aşımı bir öngörüdür; plan stok veya iş emri değiştirmez. Seçilmemiş emirler kapasiteyi azaltmaz.",
"Başka kullanıcı bir emri iptal ettiyse Yeni senaryo ile güncel listeyi alın. Çalışma günü yoksa tarih/hafta sonu seçimini düzeltin. Tatil / bakım / günlük süre ayarla düğmesinden iş merkezi ve tarih seçin. Kapalı gün için 0, kısa vardiya için kullanılabilir dakika girin; Günü ekle / güncelle ve Bu senaryoya uygula düğmelerine basın. İstisna yalnız seçili emirlerin merkezine, plan aralığına ve etkin çalışma gününe ait olmalıdır. Malzeme ve rota kısıtlarını ayrıca kontrol edin. Sonuç ekranında Senaryoyu dosyaya kaydet ile tahmin ve günlük istisnaları saklayın. Aynı işletme/sunucu profiliyle Kayıtlı senaryoyu aç seçildiğinde güncel emirler yeniden doğrulanır; eski sonuç doğrudan kullanılmaz."}),
        T("BEKLEYEN-01","Sonucu belirsiz işlemi güvenle doğrulama","Barkodlu satış","işlem sonucu belirsiz|bekleyen işlem|bekleyen kaydın|doğrulama tamamlanmadı",new[]{"Aynı satışı, tahsilatı veya geri yüklemeyi yeni kayıt olarak tekrar hazırlamayın. Sunucu işlemi almış olabilir.",
"Ana bilgisayar ve ağ bağlantısını kontrol edin. Aynı işletme ve işlemi yapan kullanıcıyla giriş yapın; ana ekrandaki İşlemi doğrula düğmesine basın.",
"Doğrulama sunucunun işlem kimliğini sorgular. Gerekirse aynı kimlikle mevcut istek denetlenir; bu rehber kendiliğinden istek göndermez.",
"Yalnızca bir kez kaydedildi sonucu gelirse belgeyi ve cari/kasayı kontrol edin. Kaydedilmemiş sonucu gelirse güncel kayıtları inceleyerek yeniden hazırlayın.",
"Doğrulama tamamlanamıyorsa bekleyen dosyayı silmeyin, başka bilgisayardan aynı işlemi yeniden yapmayın. Yöneticiye başvurun."}),
        T("DONEM-01","Kilitli dönemde işlem yapılamıyor","Dönem kilidi","dönem kilitli|kilitli dönem|dönem kilidi",new[]{"Belgenin ve bağlı ödeme/iadenin tarihini kontrol edin. Yanlış tarih girdinizse gerçek işlem tarihini düzeltin.","Tarih doğruysa muhasebe sorumlusu veya yöneticiye danışın. Kilit eski kayıtların korunması içindir; hatayı aşmak için bugünün tarihini kullanmayın.","Yetkili yönetici gerekçeyle kilidi değerlendirir. İlgili dönem açılmadan yeni kayıt göndermeyin; çözümden sonra bağlı belge ve hesapları kontrol edin."}),
        T("KALITE-01","Seri veya lot kalite nedeniyle bloke","Seri / lot ve kalite","kalite nedeniyle bloke|kalite blokesini",new[]{"Doğru ürün, depo ve seri/lot kimliğini seçtiğinizi kontrol edin. Fiziksel ürünün kimliğiyle karşılaştırın.","Kalite değerlendirmesi tamamlanmadıysa ürünü satış veya üretimde kullanmayın. Farklı kimlik yazarak denetimi aşmayın.","Yönetici kalite gerekçesini incelemeli; uygun bulunursa gerekçeli serbest bırakma kaydı oluşturmalıdır. Ardından güncel stokla işlemi yeniden hazırlayın."}),
        T("MAHSUP-01","Ödeme belgeye eşleştirilemiyor","Belge ödeme eşleştirme","mahsup tutarı|mahsup kaydı|ödeme yönü belgeyle|belgede kalanı|belge açık tutar",new[]{"Ödemenin ve belgenin aynı müşteriye/tedarikçiye ait olduğunu, alış/satış yönünü ve tarihlerini kontrol edin.","Belgenin açık tutarını ve ödemenin henüz kullanılmamış tutarını karşılaştırın. Eşleştirme miktarı ikisini de aşamaz.","İptal edilmiş veya önceden tamamen eşleştirilmiş kaydı kullanmayın. Gerçek ödeme zaten varsa yeni tahsilat girmeyin; Belge işlem geçmişi ekranından mevcut bağlantıları inceleyin."}),
        T("IADE-02","İade miktarı kaynak satışla uyuşmuyor","Satış iadeleri","iade miktarı|iade edilebilir|kaynak satış|iade kaynağı",new[]{"Kaynak satışın belge numarasını ve müşterisini doğrulayın. Gerçekten geri gelen ürünü ve miktarı seçin.","Daha önceki iadeleri ve iptalleri kontrol edin. Kalan iade edilebilir miktarı aşmayın; seri/lot kimliği kaynakla eşleşmelidir.","Yanlış kaynak veya miktarı düzeltin. Fiziksel para iadesini ayrıca kayıtlardaki ödeme durumuyla karşılaştırın; hayali alış veya negatif satış oluşturmayın."}),
        T("LISANS-01","Lisans veya modül hakkı yeterli değil","Üç aylık deneme, yıllık lisans ve güncelleme","lisans süresi|lisans gerekli|lisans geçersiz|modül hakkı|modül lisansı|lisans bu modülü",new[]{"Lisans ekranından işletme kodunu, bitiş tarihini, kullanıcı sınırını ve ilgili modül hakkını inceleyin.","Deneme veya lisans bittiyse Valvitor İletişim ile yenileme için görüşün. Bilgisayar saatini değiştirmeyin ve başka işletmenin anahtarını kullanmayın.","Yetkili kişinin verdiği işletmenize uygun imzalı lisansı yönetici hesabıyla yükleyin. Parola veya özel imza anahtarı istemeyin; kilit sırasında erişilebilen yardım/yedek seçeneklerini kullanın."}),
        T("MFA-01","Doğrulama veya kurtarma kodu gerekli","İki aşamalı doğrulama","güncel doğrulama|güncel mfa|kurtarma kodu gerekli|doğrulama kodu yanlış|kod doğrulanamadı|doğrulama uygulamasındaki",new[]{"Kendi hesabınıza ait doğrulayıcı uygulamadaki güncel kodu girin. Telefon ve ana bilgisayar saatinin otomatik ve doğru olduğunu kontrol edin.","Doğrulayıcı yoksa daha önce güvenli sakladığınız kullanılmamış tek kullanımlık kurtarma kodunu girin. Kullanılan kod tekrar çalışmaz.","İkisine de erişemiyorsanız yetkili hesap kurtarma sürecini kullanın. Kodları, parolayı veya kurtarma dosyalarını başka kişiye göndermeyin; tekrar tekrar tahmin etmeyin."}),
        T("PORTAL-01","Müşteri takip sunucusu henüz ayarlı değil","Müşteri servis takip bağlantısı","önce bağımsız portal|portal adresi https|bağımsız https adresi|portal hedefi genel https|portal ayarı eksik",new[]{"Müşteri takip bağlantısı için işletmeye ait bağımsız portal sunucusu gerekir. Program kurulumu kendiliğinden internet sitesi açmaz.","Yönetici Portal sunucusu ayarı ekranında doğrulanmış HTTPS kök adresini ve yalnız kendi sunucusunun yönetim anahtarını yapılandırır. Anahtarı müşteriye vermeyin.","Yerel test adresi internet bağlantısı değildir. Canlı HTTPS kurulumu ve erişim testi tamamlanmadan müşteriye bağlantı göndermeyin; site/DNS ayarını deneme amacıyla değiştirmeyin."}),
        T("PORTAL-02","Takip bağlantısı güncellenemiyor","Müşteri servis takip bağlantısı","portal işlemi sürüyor|yeni bağlantı oluştur|portal yanıtı|portal bağlantısı",new[]{"Önce mevcut işlemin sonucunu ve portal sunucusunun erişilebilirliğini kontrol edin. Arka arkaya yeni bağlantı üretmeyin; yeni bağlantı eskisini geçersiz kılabilir.","Serviste müşteri veya kabul tarihi değiştiyse eski müşteriye bilgi göndermeyin. Yönetici doğru müşteriyle yeni bağlantı oluşturmalı; yeni kodu yalnız yetkili müşteriye iletmelidir.","Bağlantı süresi dolduysa yeni bağlantı gerekir. Durum değişiklikleri için Güncel durumu paylaş düğmesini kullanın; iç not, IMEI, fotoğraf veya ödeme bilgisini açık açıklamaya yazmayın."}),
        T("YEDEK-03","İkinci yedek konumuna yazılamıyor","Otomatik yedek","ikinci kopya|yedek konumu|yedek klasörü|saklama sınırı",new[]{"Harici disk veya flashın ANA BİLGİSAYARA takılı olduğunu ve sürücü harfinin değişmediğini kontrol edin. İstemci bilgisayarındaki yol ana bilgisayarda aynı yeri göstermez.","Yönetici klasörün Windows hizmetince yazılabilirliğini ve boş alanı kontrol etmelidir. Güvenlik izinlerini herkese açmayın; var olan yedekleri yer açmak için gelişigüzel silmeyin.","Şimdi yedekle ve doğrula işlemini çalıştırın. Yerel ve ikinci kopya başarıları ayrı ayrı görülmeden harici kopya alındığını varsaymayın. Sonuç başarısızsa önceki doğrulanmış kopyaları koruyun."}),
        T("BASLA-01","İlk ürün ve müşteri kartını hazırlama","Stok ve ürünler","",new[]{"Başlangıç > Yeni ürün ile ad, barkod, ana birim, fiyat ve KDV bilgilerini girin.","Açılış miktarı yalnız başlangıçtaki gerçek stok içindir. Mevcut ürüne yeni alış geldiğinde alış belgesi kullanın.","Yeni cari ile müşteriyi ekleyin. Önce kayıtları kontrol edin; sonra satışa geçin."}),
        T("SATIS-01","Barkodlu satış ve ödeme","Barkodlu satış","",new[]{"Doğru depo ve ürünleri seçin; barkodu okutun. Miktar ve fiyatı kontrol edin.","Nakit, kart ve veresiye dağılımını gerçek ödemeye göre belirleyin. Kart seçimi banka/POS işlemini kendiliğinden onaylamaz.","Satışı bir kez kaydedin. Yanıt belirsizse yeniden satış açmak yerine İşlemi doğrula ile sonucu kontrol edin.","Barkodlu satışta girilen ödemeyi ikinci kez tahsilat olarak kaydetmeyin."}),
        T("IADE-01","Yanlış satış, iptal ve gerçek ürün iadesi","Satış iadeleri","",new[]{"Önce kaynak satışın belge numarasını ve gerçekleşen ödemesini bulun.","Ürün gerçekten geri geldiyse Satış iadeleri ekranından kaynak satışla ilişkili iade hazırlayın; doğru ürün ve miktarı seçin.","Kayıt baştan hatalıysa yöneticiyle kaynak belgenin iptalini değerlendirin. Bağlı tahsilat, iade veya dönem kilidi iptali engelleyebilir.","Kaydı silerek, hayali alış girerek veya yeni negatif satışla düzeltmeye çalışmayın. Yetkiniz yoksa işlemi durdurup yöneticiden yardım isteyin."}),
        T("TAHSILAT-01","Müşteri borcunu tahsil etme","Kasa hareketleri","",new[]{"Cari hesaplardan doğru müşterinin ekstresini ve açık borcunu kontrol edin.","Gerçekten alınan para için doğru kasa/banka ve tahsilat kaydını kullanın; yeni satış oluşturmayın.","Belge ödemesi daha önce kaydedilmişse tekrar tahsilat eklemeyin. Kaydın ardından cari ekstreyi yeniden kontrol edin."}),
        T("KAPANIS-01","Gün sonunda kasa kontrolü","Kasa vardiyası ve sayım","",new[]{"Açık kasa vardiyasını ve günün tahsilat/ödeme kayıtlarını kontrol edin.","Fiziksel parayı sayın. Kasa vardiyası ve sayım ekranında açık vardiyayı seçip Sayım ve kapanış adımlarını izleyin.","Fark varsa önce ilgili belgeleri inceleyin; farkı gizlemek için hayali gelir/gider eklemeyin.","Güncel yedeğin doğrulandığını ve varsa ikinci kopyanın başarılı olduğunu kontrol edin."}),
        T("ETIKET-01","Ürün etiketi ve toplu baskı","Stok fiyat listesi","",new[]{"Windows sürücüsünü kurup yazıcının test sayfasını doğrulayın. Doğru Windows yazıcısını seçin.","Etiket şablonunda gerçek kâğıdın en/boy ölçüsünü ve yazdırma yönünü ayarlayın.","Tek ürün ya da toplu listede her ürünün adetlerini kontrol edin. Önce bir etiketle deneme yapın.","Yanlış yazıcıya veya hatalı boyutta baskıda önce ayarı düzeltin; bütün listeyi tekrar tekrar göndermeyin."}),
        T("YEDEK-02","Bilgisayar değişmeden önce tam yedek","Format veya yeni bilgisayar","",new[]{"Yönetici hesabıyla tam .ytmove taşıma yedeği alın. Arşiv parolasını güvenli ve ayrı bir yerde saklayın.","Dosyayı ikinci konuma kopyalayın; doğru parola ve boş test işletmesinde geri yükleme ile doğrulayın.","Yeni bilgisayarda uyumlu sürüm ve yedekteki işletme koduyla boş kurulum kullanın. Dolu işletmenin üzerine ilk kurulum yapmayın.","Yeni hesaplarla giriş, kayıtlar, lisans, MFA ve tercihler doğrulanmadan eski dosyaları silmeyin."}),
        T("STOK-01","Stok yetersiz hatası","Stok ve ürünler","stok yetersiz|yetersiz stok",new[]{"Doğru ürün ve depoyu seçtiğinizi kontrol edin. Sepette aynı ürünün diğer satırlarını da inceleyin.","Gerçek miktar daha azsa satış miktarını düzeltin. Stok rezervasyonu veya kalite blokesi varsa ilgili kaydı kontrol edin.","Gerçek bir mal alışı varsa alış belgesiyle kaydedin. Hatayı aşmak için açılış stoğunu değiştirmeyin veya hayali stok eklemeyin."}),
        T("CAKISMA-01","Başka terminal kayıtları değiştirdi","İki bilgisayarı aynı işletmeye bağlama","başka terminalde değişti|revision conflict",new[]{"Mevcut işlemin sonucunu İşlemi doğrula ile sorgulayın; kabul edilen satışı yeniden oluşturmayın.","Kaydedilmediği doğrulandıysa ekranı yenileyin. Diğer terminalin kayıtlarını gördükten sonra işlemi yeniden hazırlayın.","Eski ekranın verisini yeni kayıtların üzerine zorla yazmaya çalışmayın."}),
        T("YETKI-01","Yetki yok veya salt okunur hesap","Kullanıcı, rol, parola ve yetkiler","yetki gerektirir|salt okunur|yetkisi yok",new[]{"Oturumdaki kullanıcı ve rolü kontrol edin. Salt okunur hesap kayıt değiştiremez.","İşlem size tanımlı değilse yöneticinin kendi hesabıyla kontrol etmesini isteyin; parolasını paylaşmasını istemeyin.","Fiyat, iade, iptal, kullanıcı veya yedek gibi yönetici işlemlerini başka kayıt türleriyle aşmaya çalışmayın."}),
        T("OTURUM-01","Oturum bitti veya erişim süresi doldu","Süreli kullanıcı","oturum sona erdi|oturum iptal edildi|erişim süresi dolmuş",new[]{"Ana bilgisayara bağlantıyı ve kullanıcı bilgilerinizi kontrol edin. Kaydedilmemiş çalışma varsa not edin.","Hesabınız etkinse yeniden giriş yapın. Parola/rol değişikliği veya yönetici tarafından kapatma eski oturumu geçersiz kılabilir.","Geçici erişim süresi dolduysa yöneticiden süreyi kontrol etmesini isteyin. Bilgisayar saatini geri alarak aşmaya çalışmayın."}),
        T("BAGLANTI-01","Ana bilgisayara ulaşılamıyor","İki bilgisayarı aynı işletmeye bağlama","sunucuya ulaşılamadı",new[]{"Ana bilgisayarın açık ve SysaNix hizmetinin çalışır olduğunu kontrol edin.","Doğru yerel ağa bağlı olduğunuzu ve ana bilgisayarın bağlantı profilini kullandığınızı kontrol edin.","Güvenlik duvarını tamamen kapatmayın veya sertifika denetimini atlamayın. Ana bilgisayardaki yetkili kişiden bağlantıyı kontrol etmesini isteyin.","Yanıtı belirsiz satışta bağlantı gelince İşlemi doğrula kullanın; aynı satışı tekrar girmeyin."}),
        T("BARKOD-01","Barkod tanınmıyor veya kontrol basamağı yanlış","Terazi barkod ayarları","barkod bulunamadı|kontrol basamağı hatalı",new[]{"Okunan kodun tamamını ve baştaki sıfırları kontrol edin. Normal barkodun doğru ürün kartında kayıtlı olduğunu doğrulayın.","Terazi barkodunda önek, ürün kodu ve miktar böleni gerçek etiket biçimiyle aynı olmalıdır.","Kontrol basamağını rastgele değiştirmeyin. Etiketi işlem yapmadan dene seçeneğiyle çözümleyin; önce doğru eşleştirmeyi yaptırın."}),
        T("TERAZI-01","Teraziden geçerli ağırlık alınmıyor","Canlı terazi","veri gelmiyor|profil dışı|kararlı ağırlık",new[]{"Windows COM numarası veya Ethernet IP/port ayarını cihaz kılavuzuyla karşılaştırın.","Desteklenen sürekli ASCII profilini ve birimi kontrol edin. Sürücünün kurulu olması tek başına veri biçiminin uyumlu olduğunu göstermez.","Bağlantı kopuk, ölçüm eski veya kararsızsa ağırlığı satışa uygulamayın. Bilinen ağırlıkla karşılaştırın; gerekirse yetkili cihaz servisine başvurun."}),
        T("YEDEK-01","Yedek parolası veya dosya doğrulama hatası","Normal işletme yedeği","yedek parolası yanlış|dosya değiştirilmiş",new[]{"Orijinal yedek dosyasını koruyun; üzerine yeni dosya yazmayın.","Doğru arşiv parolasını ve uyumlu program sürümünü kontrol edin. Giriş parolası ile arşiv parolası aynı olmak zorunda değildir.","Dosya bozuksa başka doğrulanmış kopyayı kullanın. Şifreleme ve doğrulama denetimini atlamaya çalışmayın; mevcut işletmenin üzerine zorla yüklemeyin."})
    };

    /// <summary>
    /// Builds one topic. Triggers are a single '|'-separated string, and an empty string means the
    /// topic has no error triggers.
    /// </summary>
    private static GuidanceTopic T(string id,string title,string section,string triggers,params string[] steps)
    {
        // Empty pieces are dropped because an empty trigger would be found inside every error text
        // and would make this topic match everything. For example, "stok yetersiz|yetersiz stok"
        // gives two triggers, and "" gives none, so that topic can only be reached through Search.
        return new GuidanceTopic { Id=id, Title=title, Section=section,
            Matches=triggers.Split('|').Where(x=>x.Length>0).ToArray(), Steps=steps };
    }
    /// <summary>
    /// True when query occurs anywhere in text under Turkish culture-aware comparison.
    /// </summary>
    private static bool Contains(string text,string query)
    {
        return System.Globalization.CultureInfo.GetCultureInfo("tr-TR").CompareInfo
           .IndexOf(text ?? "", query, System.Globalization.CompareOptions.IgnoreCase |
               System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;
    }
    /// <summary>
    /// Returns the first topic in array order whose trigger appears in the error, so when an error
    /// holds triggers of several topics, the earlier topic wins. Blank or null errors get no topic
    /// rather than being searched.
    /// </summary>
    public static GuidanceTopic Match(string error)
    {
        return string.IsNullOrWhiteSpace(error) ? null :
            Topics.FirstOrDefault(t => t.Matches.Any(x=>Contains(error,x)));
    }
    /// <summary>
    /// Returns the topics whose text contains the query, keeping their order in Topics.
    /// </summary>
    public static GuidanceTopic[] Search(string query)
    {
        // An empty or whitespace query returns the full shared array, not a copy.
        if (string.IsNullOrWhiteSpace(query)) return Topics;
        // Searches the id, title, section and every step as one text, using the same
        // culture-aware, case- and accent-insensitive check as error matching. The query is
        // trimmed first, so spaces typed around it do not stop a match.
        return Topics.Where(t => Contains(t.Id + " " + t.Title + " " + t.Section + " " +
            string.Join(" ", t.Steps), query.Trim())).ToArray();
    }
    /// <summary>
    /// Adds a pointer to the matching guide topic at the end of a failed response's error text.
    /// </summary>
    public static ApiResponse AddHint(ApiResponse response)
    {
        // Only failed responses that have an error text get a hint. If the "[Rehber:" marker is
        // already there, the response is returned unchanged, so passing the same response through
        // more than once adds only one pointer.
        if (response == null || response.Ok || response.Error == null ||
            response.Error.Contains("[Rehber:")) return response;
        GuidanceTopic t=Match(response.Error);
        // The error is changed on the same response object that is passed in, and that object is
        // returned. When no topic matches, the error text stays exactly as it was.
        if (t != null) response.Error += "\n\n[Rehber: " + t.Id +
            "] Nasıl kullanılır? > Adım adım rehber ekranında bu kodu arayın.";
        return response;
    }
    /// <summary>
    /// Formats a topic as numbered steps starting at 1, with a blank line between paragraphs and
    /// CRLF line breaks for Windows text controls. For example, two steps give "Title", then "1)
    /// ...", then "2) ...", followed by the fixed closing note.
    /// </summary>
    public static string Explain(GuidanceTopic topic)
    {
        return topic.Title + "\r\n\r\n" + string.Join("\r\n\r\n",
            topic.Steps.Select((s,i)=>(i+1)+") "+s)) +
            "\r\n\r\nBu rehber kayıtları değiştirmez. Çözülemiyorsa hata kodunu ve işlem numarasını not edip yöneticiyle görüşün; parola veya MFA kodu paylaşmayın.";
    }
}
