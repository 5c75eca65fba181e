using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The exact before/after transition shown before a production job is changed.</summary>
public sealed class ProductionReview
{
    public string Job;
    public string Product;
    public string ProductUnit;
    public string Recipe;
    public string Kind;
    public DateTime Date;
    public decimal Qty, Material, Labor, Overhead, UnitCost, Minutes;
    public bool Cancellation;
    public bool PreviouslyCompleted;
    public List<ProductionReviewMovement> Movements = new List<ProductionReviewMovement>();
    public List<ProductionReviewStock> Stocks = new List<ProductionReviewStock>();
    public BusinessData Candidate;
    public string SourceHash, CandidateHash;

    /// <summary>
    /// Works on a JSON clone of the source, so a failed completion or a rejected change leaves the
    /// caller's data untouched.
    /// </summary>
    public static ProductionReview Complete(BusinessData source, string id, DateTime date, decimal labor, decimal overhead, decimal minutes, Dictionary<string, TraceSelection> traces)
    {
        if (source == null) throw new ArgumentException("İşletme verisi gerekli.");
        var next = WireJson.Clone(source);
        var job = next.ProductionJobs.FirstOrDefault(x => x.Id == id);
        if (job == null) throw new ArgumentException("İş emrini listeden seçin.");
        // Jobs linked to an outside order are refused here because their cost is managed on
        // another screen together with its charge.
        if (!string.IsNullOrEmpty(job.OutsideOrder)) throw new ArgumentException("Fason üretimini Fason ve dış işçilik ekranından bedeliyle birlikte yönetin.");
        // Trace choices are cloned into the job before completion, so later edits to the caller's
        // dictionary cannot change the candidate.
        if (traces != null) job.TraceChoices = WireJson.Clone(traces);
        next.CompleteProduction(id, date, labor, overhead, minutes);
        next.Validate();
        // The candidate must pass both its own validation and the server's change rules for the
        // manager role before any preview is built.
        BusinessServer.ValidateChange(source, next, "Yönetici");
        return Build(source, next, id, false, date);
    }
    public static ProductionReview Cancel(BusinessData source, string id)
    {
        if (source == null) throw new ArgumentException("İşletme verisi gerekli.");
        var next = WireJson.Clone(source);
        if (!next.ProductionJobs.Any(x => x.Id == id)) throw new ArgumentException("İş emrini listeden seçin.");
        next.CancelProduction(id);
        next.Validate();
        BusinessServer.ValidateChange(source, next, "Yönetici");
        // A cancellation has no chosen date, so the preview shows the current local time.
        return Build(source, next, id, true, DateTime.Now);
    }
    /// <summary>
    /// Expects the job, its recipe and the recipe product to exist exactly once; Single throws on
    /// none or duplicates.
    /// </summary>
    static ProductionReview Build(BusinessData source, BusinessData next, string id, bool cancellation, DateTime date)
    {
        var job = next.ProductionJobs.Single(x => x.Id == id);
        var recipe = next.Recipes.Single(x => x.Id == job.Recipe);
        var originalJob = source.ProductionJobs.Single(x => x.Id == id);
        var review = new ProductionReview {
            Job = id, Product = next.Items.Single(x => x.Id == recipe.Product).Name,
            ProductUnit = next.Items.Single(x => x.Id == recipe.Product).Unit ?? "Adet",
            Recipe = recipe.Name + " / v" + recipe.Version, Kind = cancellation ? "Üretim iptali" : "Üretimi tamamlama",
            Date = date, Qty = job.Qty, Material = job.MaterialCost, Labor = job.LaborCost, Overhead = job.OverheadCost,
            UnitCost = next.ProductionUnitCost(job), Minutes = job.Minutes, Cancellation = cancellation,
            PreviouslyCompleted = !string.IsNullOrEmpty(originalJob.Group),
            Candidate = next, SourceHash = WireJson.Hash(WireJson.Encode(source)), CandidateHash = WireJson.Hash(WireJson.Encode(next))
        };
        // For a cancellation, the movements are entries that were active in the source and are
        // cancelled in the candidate; for a completion, they are entries whose Id is new.
        var stockEntries = cancellation
            ? next.Entries.Where(e => e.Cancelled && source.Entries.Any(old => old.Id == e.Id && !old.Cancelled)).ToList()
            : next.Entries.Where(e => !source.Entries.Any(old => old.Id == e.Id)).ToList();
        foreach (var e in stockEntries)
        {
            var item = next.Items.Single(x => x.Id == e.Item);
            var t = e.Tracking;
            review.Movements.Add(new ProductionReviewMovement {
                Kind = (cancellation ? "İptal: " : "") + e.Type, Item = item.Id, Name = item.Name, Unit = item.Unit ?? "Adet",
                Qty = e.Qty, From = e.From, To = e.To,
                Trace = t == null ? "" : (!string.IsNullOrEmpty(t.Lot) ? t.Lot : string.Join(", ", t.Serials ?? new List<string>()))
            });
        }
        // Items are ordered ordinally, so the stock list comes out in the same order on every
        // machine.
        foreach (var item in stockEntries.Select(e => e.Item).Distinct().OrderBy(x => x, StringComparer.Ordinal))
        {
            var card = next.Items.Single(x => x.Id == item);
            foreach (var depot in next.Warehouses)
            {
                var before = source.Stock(item, depot.Id); var after = next.Stock(item, depot.Id);
                // Only depots whose stock actually changes are listed, so an item that moves
                // between no depots adds no rows.
                if (before != after) review.Stocks.Add(new ProductionReviewStock { Item = item, Name = card.Name, Unit = card.Unit ?? "Adet", Depot = depot.Id, Before = before, After = after });
            }
        }
        return review;
    }
    /// <summary>
    /// Both hashes must match: the current data must still equal the source the preview was built
    /// from, and the candidate must not have been edited since.
    /// </summary>
    public bool Matches(BusinessData current) { return current != null && Candidate != null && SourceHash == WireJson.Hash(WireJson.Encode(current)) && CandidateHash == WireJson.Hash(WireJson.Encode(Candidate)); }
}
