using System;
using System.Collections.Generic;
using System.Linq;

public sealed class RestoreReviewCount { public string Name; public int Before, After; }

/// <summary>A complete, hash-bound preview of a privileged restore before its commit.</summary>
public sealed class RestoreReview
{
    public string Source, BusinessBefore, BusinessAfter, Role;
    public DateTime? CreatedUtc;
    public long Revision;
    public List<RestoreReviewCount> Counts = new List<RestoreReviewCount>();
    public BusinessData Candidate;
    string sourceHash, candidateHash;

    public static RestoreReview Prepare(BusinessData current, BusinessData backup, string role, long revision, string source, DateTime? created)
    {
        // Only the manager role may prepare a restore.
        if (role != "Yönetici") throw new System.UnauthorizedAccessException("Yedek geri yükleme yönetici yetkisi gerektirir.");
        if (current == null || backup == null) throw new ArgumentException("Mevcut kayıt ve doğrulanmış yedek gerekli.");
        // Both sides are validated on clones, so validation cannot change the caller's objects.
        var checkedCurrent = WireJson.Clone(current); checkedCurrent.Validate();
        var next = WireJson.Clone(backup); next.Validate();
        // The hashes tie the preview to this exact current data and backup for the later commit.
        var r = new RestoreReview { Source = source, BusinessBefore = current.Business, BusinessAfter = next.Business, Role = role, Revision = revision, CreatedUtc = created, Candidate = next, sourceHash = WireJson.Hash(WireJson.Encode(current)), candidateHash = WireJson.Hash(WireJson.Encode(next)) };
        System.Action<string, int, int> add = (n, a, b) => r.Counts.Add(new RestoreReviewCount { Name = n, Before = a, After = b });
        add("Ürün / hizmet kartları", current.Items.Count, next.Items.Count);
        add("Cari hesap kartları", current.Parties.Count, next.Parties.Count);
        add("Tüm hareketler (iptaller dahil)", current.Entries.Count, next.Entries.Count);
        // Active and cancelled entries are counted separately, because an equal total can hide
        // entries that were cancelled or restored.
        add("Etkin hareketler", current.Entries.Count(x => !x.Cancelled), next.Entries.Count(x => !x.Cancelled));
        add("İptal edilmiş hareketler", current.Entries.Count(x => x.Cancelled), next.Entries.Count(x => x.Cancelled));
        add("Servis kayıtları", current.Services.Count, next.Services.Count);
        add("Üretim iş emirleri", current.ProductionJobs.Count, next.ProductionJobs.Count);
        add("Belge ödeme eşleştirmeleri", current.Settlements.Count, next.Settlements.Count);
        add("Kasa vardiyaları", current.CashShifts.Count, next.CashShifts.Count);
        return r;
    }
    /// <summary>
    /// A commit is only valid if the role, the revision and both hashes are still the ones captured
    /// at preparation.
    /// </summary>
    public bool Matches(BusinessData data, string role, long revision) { return data != null && Candidate != null && role == Role && revision == Revision && sourceHash == WireJson.Hash(WireJson.Encode(data)) && candidateHash == WireJson.Hash(WireJson.Encode(Candidate)); }
}
