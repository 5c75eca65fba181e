public sealed class OperationAdvice
{
    public string Error;
    public string Heading;
    public string Summary;
    public GuidanceTopic Topic;
    public bool Uncertain;
    public static OperationAdvice Create(string error, bool uncertain)
    {
        // Uncertain outcomes always get the pending-record topic regardless of the error text,
        // steering the user to verify before retrying.
        GuidanceTopic topic = uncertain ? OfflineGuidance.Search("BEKLEYEN-01")[0] : OfflineGuidance.Match(error);
        return new OperationAdvice {
            Error = error ?? "Hata ayrıntısı alınamadı.", Topic = topic, Uncertain = uncertain,
            Heading = uncertain ? "Önce işlem sonucunu doğrulayın" : "İşlem için yardım",
            Summary = uncertain ? "Sunucunun işlemi kaydedip kaydetmediği henüz doğrulanmadı. Aynı işlemi yeniden oluşturmayın. Bekleyen kayıt korunur; bu pencere hiçbir kayıt göndermez." : "Aşağıdaki özgün hata ve hazırlanmış adımları inceleyin. Bu yardım kayıtları değiştirmez; işlemin sonucunu ayrıca kontrol edin."
        };
    }
    public string Instructions()
    {
        // Fallback text used when no guidance topic matched the error.
        return Topic == null ? "Bu hata için doğrulanmış özel çözüm bulunamadı. Özgün hatayı ve işlem numarasını not edin. Sonuç belirsizse yeni kayıt açmadan İşlemi doğrula kullanın. Yöneticiden yardım alın; parola, doğrulama kodu veya müşteri verisini paylaşmayın." : OfflineGuidance.Explain(Topic);
    }
}
