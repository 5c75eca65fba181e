using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;

public partial class BusinessData
{
    public MultiLevelMaterialPlan MultiLevelPlan(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 100) throw new ArgumentException("Geçerli iş emri kimliği gerekli.");
        var job = ProductionJobs.FirstOrDefault(x => x.Id == id);
        if (job == null || job.Cancelled || !string.IsNullOrEmpty(job.Group) || !string.IsNullOrEmpty(job.OutsideOrder)) throw new ArgumentException("Çok seviyeli plan için tamamlanmamış, etkin bağımsız iş emri seçin.");
        var root = Recipes.First(x => x.Id == job.Recipe);
        // Every product except the root uses its newest published version; the root is then forced
        // to the exact version frozen on the job, even if that version is unpublished or older.
        var selected = Recipes.Where(x => x.Published).GroupBy(x => x.Product).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Version).First());
        selected[root.Product] = root;
        var order = new List<string>();
        var path = new HashSet<string>();
        var done = new HashSet<string>();
        VisitMaterialNode(root.Product, selected, path, done, order, 0);
        // After reversal a parent always comes before its children, so by the time an item's row
        // is processed every parent has already added its normal and waste quantity.
        order.Reverse();
        var rows = order.ToDictionary(x => x, x => new MultiLevelMaterialRow { Item = x, Name = Items.First(i => i.Id == x).Name, Unit = Items.First(i => i.Id == x).Unit, Recipe = selected.ContainsKey(x) ? selected[x].Id : null, RecipeVersion = selected.ContainsKey(x) ? selected[x].Version : 0 });
        rows[root.Product].Normal = job.Qty;
        rows[root.Product].Root = true;
        var reserved = new Dictionary<string, decimal>();
        // Only other active, unposted jobs that both take from and stock into this job's warehouse
        // count as reservations against it.
        foreach (var other in ProductionJobs.Where(x => !x.Id.Equals(job.Id, StringComparison.OrdinalIgnoreCase) && x.From.Equals(job.From, StringComparison.OrdinalIgnoreCase) && x.From.Equals(x.To, StringComparison.OrdinalIgnoreCase) && !x.Cancelled && string.IsNullOrEmpty(x.Group)))
        {
            var recipe = Recipes.First(x => x.Id == other.Recipe);
            foreach (var input in recipe.Lines)
            {
                // Each reservation is rounded on its own and waste is rounded from the rounded
                // normal figure, so totals can differ slightly from rounding the sum once.
                var normal = Units(input.Qty * other.Qty / recipe.BaseQty);
                decimal already;
                reserved.TryGetValue(input.Item, out already);
                reserved[input.Item] = already + normal + Units(normal * input.WastePercent / 100);
            }
        }
        var allTraceStocks = TraceStocks();
        foreach (var item in order)
        {
            var row = rows[item];
            // Required is final only here, since every parent listed earlier in the order has
            // already added to Normal and Waste.
            row.Required = row.Normal + row.Waste;
            if (row.Required > 1000000) throw new ArgumentException("Bir malzemede ihtiyaç 1.000.000 sınırını aşıyor; iş emrini bölün.");
            row.OnHand = Math.Max(0, Stock(item, job.From));
            row.Blocked = allTraceStocks.Where(x => x.Item.Equals(item, StringComparison.OrdinalIgnoreCase) && x.Depot.Equals(job.From, StringComparison.OrdinalIgnoreCase) && x.Blocked).Sum(x => x.Qty);
            decimal otherNeeds;
            reserved.TryGetValue(item, out otherNeeds);
            row.OtherReserved = otherNeeds;
            // Available never goes below zero, even when blocked trace stock and other
            // reservations exceed what is on hand.
            row.Available = Math.Max(0, row.OnHand - row.Blocked - otherNeeds);
            // The root is always produced in full and never covered from stock.
            row.UseStock = row.Root ? 0 : Math.Min(row.Required, row.Available);
            var shortage = row.Required - row.UseStock;
            // An item with no recipe is bought, not made, so its whole shortage goes to Purchase
            // and nothing spreads to its inputs.
            if (!selected.ContainsKey(item))
            {
                row.Purchase = shortage;
                continue;
            }
            row.Produce = shortage;
            // With no shortage the sub-recipe is not opened, so inputs needed only by this item
            // end with Required 0 and are dropped from the plan.
            if (shortage == 0) continue;
            var recipe = selected[item];
            foreach (var input in recipe.Lines)
            {
                // Example: recipe base 10 with an input of 3 and a shortage of 5 gives a normal of
                // 1.5; a waste rate of 4 percent adds 0.06.
                var normal = Units(input.Qty * shortage / recipe.BaseQty);
                var waste = Units(normal * input.WastePercent / 100);
                // A consumption that rounds to zero would silently drop an input, so the plan is
                // refused instead.
                if (normal <= 0) throw new ArgumentException("Alt reçetede sarf miktarı iki ondalıkta sıfıra yuvarlanıyor. Reçete bazını veya iş miktarını düzeltin.");
                var child = rows[input.Item];
                child.Normal += normal;
                child.Waste += waste;
                child.Level = Math.Max(child.Level, row.Level + 1);
                if (child.Level > 32) throw new ArgumentException("Reçete ağacı 32 seviye sınırını aşıyor.");
            }
        }
        var plan = new MultiLevelMaterialPlan { Job = job.Id, Product = root.Product, Depot = job.From, Due = job.Due, Rows = order.Select(x => rows[x]).Where(x => x.Required > 0).ToList() };
        // The fingerprint is a hash of the whole encoded plan, so any change in stock,
        // reservations or recipes produces a different value.
        plan.Fingerprint = WireJson.Hash(WireJson.Encode(plan));
        return plan;
    }

    private static void VisitMaterialNode(string item, Dictionary<string, ProductRecipe> recipes, HashSet<string> path, HashSet<string> done, List<string> order, int depth)
    {
        // An item already on the current path means the recipes loop back on themselves, so the
        // walk stops before it can recurse without end.
        if (path.Contains(item)) throw new ArgumentException("İş emrinin dondurulmuş reçetesi ile alt reçeteler arasında döngü var; plan oluşturulmadı.");
        if (depth > 32) throw new ArgumentException("Reçete ağacı 32 seviye sınırını aşıyor.");
        // Shared sub-assemblies are visited once; the done check sits after the path check so a
        // real cycle is still reported.
        if (done.Contains(item)) return;
        // Caps the tree at 500 distinct items counted across finished and in-progress nodes.
        if (done.Count + path.Count >= 500) throw new ArgumentException("Reçete ağacı 500 ürün sınırını aşıyor.");
        path.Add(item);
        ProductRecipe recipe;
        // Children are visited in descending ordinal order and the whole list is reversed after
        // the walk, so a parent is listed before every input it feeds and siblings come out in
        // ascending order, which keeps the plan and its fingerprint repeatable.
        if (recipes.TryGetValue(item, out recipe)) foreach (var input in recipe.Lines.OrderByDescending(x => x.Item, StringComparer.Ordinal)) VisitMaterialNode(input.Item, recipes, path, done, order, depth + 1);
        path.Remove(item);
        done.Add(item);
        order.Add(item);
    }

    public TradePlan CreateMaterialPurchaseRequest(string jobId, string supplier, string number, string fingerprint)
    {
        var plan = MultiLevelPlan(jobId);
        // The caller has to send back the fingerprint of the plan it showed, so a request is never
        // drafted from stale figures.
        if (string.IsNullOrEmpty(fingerprint) || fingerprint != plan.Fingerprint) throw new ArgumentException("Malzeme planı değişti. Güncel ihtiyacı yeniden inceleyin.");
        if (!Parties.Any(x => (x.Type == "Tedarikçi" || x.Type == "Hizmet sağlayıcı") && x.Id == supplier)) throw new ArgumentException("Tedarikçi hesabı seçin.");
        // The job id is followed by a newline in the marker, so one id cannot match another id
        // that begins with it.
        var marker = MaterialRequestPrefix + jobId + "\n";
        if (Plans.Any(x => x.Note != null && x.Note.StartsWith(marker, StringComparison.Ordinal) && x.Stage == "Talep" && !x.Cancelled)) throw new ArgumentException("Bu iş emrinin etkin satın alma talebi var. Önce mevcut talebi inceleyin.");
        var lines = plan.Rows.Where(x => x.Purchase > 0).Select(x => new TradePlanLine { Item = x.Item, Qty = x.Purchase, Price = 0 }).ToList();
        if (lines.Count == 0) throw new ArgumentException("Satın alınacak eksik hammadde yok.");
        // The note holds the marker, a description and the fingerprint;
        // ValidateMaterialRequestChanges rebuilds this exact text to check new requests.
        return CreatePlan(number, "Alış", "Talep", supplier, DateTime.Today, marker + MaterialRequestDescription + plan.Fingerprint, lines);
    }

    private static string MaterialPurchaseSource(TradePlan plan)
    {
        if (plan.Note == null || !plan.Note.StartsWith(MaterialRequestPrefix, StringComparison.Ordinal)) return null;
        var end = plan.Note.IndexOf('\n');
        // The source id must be 1 to 100 characters long and may appear only on purchase plans.
        if (plan.Kind != "Alış" || end <= MaterialRequestPrefix.Length || end - MaterialRequestPrefix.Length > 100) throw new ArgumentException("MRP kaynağı yalnız geçerli alış zincirinde korunabilir.");
        // Follow-up documents in the purchase chain keep the prefix but must point to a parent;
        // only the request itself names the job.
        if (plan.Stage != "Talep")
        {
            if (string.IsNullOrEmpty(plan.Parent)) throw new ArgumentException("MRP devam belgesi kaynak talep/teklife bağlı olmalı.");
            return null;
        }
        return plan.Note.Substring(MaterialRequestPrefix.Length, end - MaterialRequestPrefix.Length);
    }

    public void ValidateMaterialRequestHistory()
    {
        var jobs = new HashSet<string>();
        foreach (var plan in Plans)
        {
            var job = MaterialPurchaseSource(plan);
            if (job == null) continue;
            // Cancelled requests are skipped in the duplicate check, but the job they point to
            // must still exist.
            if (!ProductionJobs.Any(x => x.Id == job) || !plan.Cancelled && !jobs.Add(job)) throw new ArgumentException("MRP talebinin iş emri eksik veya aynı iş emrine ikinci etkin talep var.");
        }
    }

    public static void ValidateMaterialRequestChanges(BusinessData old, BusinessData next)
    {
        foreach (var previous in old.Plans)
        {
            if (MaterialPurchaseSource(previous) == null) continue;
            var current = next.Plans.FirstOrDefault(x => x.Id == previous.Id);
            // An existing MRP request may not be removed or have its kind, stage or note changed.
            if (current == null || current.Kind != previous.Kind || current.Stage != previous.Stage || current.Note != previous.Note) throw new ArgumentException("MRP talebinin kaynak iş emri ve plan özeti değiştirilemez.");
        }
        foreach (var plan in next.Plans.Where(x => old.Plans.All(y => y.Id != x.Id)))
        {
            var source = MaterialPurchaseSource(plan);
            if (source == null) continue;
            // A newly added request is checked against a plan rebuilt from the new data, so its
            // lines must match the current purchase shortages exactly.
            var materialPlan = next.MultiLevelPlan(source);
            var needs = materialPlan.Rows.Where(x => x.Purchase > 0).ToList();
            var note = MaterialRequestPrefix + source + "\n" + MaterialRequestDescription + materialPlan.Fingerprint;
            if (plan.Cancelled || plan.Approved || plan.Parent != null || plan.Note != note || needs.Count == 0 || plan.Lines.Count != needs.Count || plan.Lines.Select(x => x.Item).Distinct().Count() != needs.Count || plan.Lines.Any(x => x.Price != 0 || x.VatRate != 0 || !needs.Any(n => n.Item == x.Item && n.Purchase == x.Qty)) || !next.Parties.Any(x => (x.Type == "Tedarikçi" || x.Type == "Hizmet sağlayıcı") && x.Id == plan.Party)) throw new ArgumentException("Yeni MRP talebi güncel eksik malzemelerden, sıfır fiyatlı onaysız taslak olarak hazırlanmalı.");
        }
    }

    public List<OutsideOrder> OutsideOrders { get { return outsideOrders; } set { outsideOrders = value; } }
    public OutsideOrder CreateOutsideOrder(string number, string supplier, string recipe, decimal qty, string from, string to, string expense, string center, decimal agreed, string salesOrder, string note)
    {
        var r = Recipes.FirstOrDefault(x => x.Id == recipe && x.Published);
        // A warehouse already used as some contract's work depot cannot serve as a source or
        // target.
        if (r == null || string.IsNullOrWhiteSpace(number) || number.Length > 60 || OutsideOrders.Any(x => x.Number == number.Trim()) || !Parties.Any(x => (x.Type == "Tedarikçi" || x.Type == "Hizmet sağlayıcı") && x.Id == supplier) || qty <= 0 || qty > 1000000 || qty != Units(qty) || Warehouses.All(x => x.Id != from) || Warehouses.All(x => x.Id != to) || OutsideOrders.Any(x => x.WorkDepot == from || x.WorkDepot == to) || Chart.All(x => x.Id != expense && x.Name != expense) || agreed < 0 || agreed > 1000000000 || agreed != Units(agreed) || (!string.IsNullOrEmpty(center) && !CostCenters.Contains(center)) || (!string.IsNullOrEmpty(salesOrder) && Plans.All(x => x.Kind != "Satış" || x.Id != salesOrder)) || (note != null && note.Length > 1000)) throw new ArgumentException("Fason sözleşmesi: benzersiz no, tedarikçi, yayınlı reçete, miktar, ana depolar ve gider hesabı gerekli.");
        // Each contract gets its own work depot, so stock held at the subcontractor can be tracked
        // separately.
        var order = new OutsideOrder { Id = Guid.NewGuid().ToString("N"), Number = number, Supplier = supplier, Recipe = recipe, Qty = qty, SourceDepot = from, TargetDepot = to, ExpenseAccount = expense, Center = center, AgreedFee = agreed, SalesOrder = salesOrder, Note = note, CreatedUtc = DateTime.UtcNow, WorkDepot = "FSN-" + Guid.NewGuid().ToString("N").Substring(0, 12) };
        Warehouses.Add(new WarehouseCard { Id = order.WorkDepot, Name = order.WorkDepot, Kind = "Fason", Branch = Warehouses.First(x => x.Id == from).Branch });
        OutsideOrders.Add(order); return order;
    }
    public decimal OutsideReceived(string id) { return ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).Sum(x => x.Qty); }
    public decimal OutsideFees(string id) { return ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).Sum(x => x.LaborCost); }
    public List<OutsideMaterial> OutsideMaterials(string id)
    {
        var order = OutsideOrders.First(x => x.Id == id); var recipe = Recipes.First(x => x.Id == order.Recipe);
        // Here Planned rounds the normal and waste amounts together, unlike MultiLevelPlan, which
        // rounds each one separately.
        return recipe.Lines.Select(x => new OutsideMaterial { Item = x.Item, Planned = Math.Round(x.Qty * order.Qty / recipe.BaseQty * (1 + x.WastePercent / 100), 2), Sent = Entries.Where(e => !e.Cancelled && e.OutsideOrder == id && e.Item == x.Item && e.To == order.WorkDepot && e.OutsideKind == "Sevk").Sum(e => e.Qty), Returned = Entries.Where(e => !e.Cancelled && e.OutsideOrder == id && e.Item == x.Item && e.From == order.WorkDepot && e.OutsideKind == "Malzeme dönüşü").Sum(e => e.Qty), AtVendor = Stock(x.Item, order.WorkDepot) }).Select(m => { m.Used = m.Sent - m.Returned - m.AtVendor; m.Suggested = Math.Max(0, m.Planned - m.Sent + m.Returned); return m; }).ToList();
    }
    public Entry SendOutsideMaterial(string id, string item, decimal qty, DateTime date, TraceSelection trace, bool returning)
    {
        var order = OutsideOrders.First(x => x.Id == id);
        // Materials can still be returned after all output has been received, but no further
        // shipments are allowed.
        if (order.Cancelled || (!returning && OutsideReceived(id) >= order.Qty) || Recipes.First(x => x.Id == order.Recipe).Lines.All(x => x.Item != item)) throw new ArgumentException("Etkin fason ve reçetedeki hammadde gerekli.");
        var e = new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Type = "Depo transferi", Date = date, Item = item, Qty = qty, From = returning ? order.WorkDepot : order.SourceDepot, To = returning ? order.SourceDepot : order.WorkDepot, Tracking = WireJson.Clone(trace), OutsideOrder = id, OutsideKind = returning ? "Malzeme dönüşü" : "Sevk", Note = "Fason " + order.Number }; Post(e); return e;
    }
    public ProductionJob ReceiveOutside(string id, decimal qty, DateTime date, decimal fee, string supplierReference, Dictionary<string, TraceSelection> choices)
    {
        var order = OutsideOrders.First(x => x.Id == id);
        // The agreed fee is a cap only when it is above zero.
        if (order.Cancelled || qty <= 0 || qty != Units(qty) || qty > order.Qty - OutsideReceived(id) || fee < 0 || fee > 1000000000 || fee != Units(fee) || (supplierReference != null && supplierReference.Length > 100 || (order.AgreedFee > 0 && OutsideFees(id) + fee > order.AgreedFee))) throw new ArgumentException("Mamul dönüşü kalan miktarı veya girilmiş sözleşme bedelini aşamaz.");
        // All work is done on a copy and copied back only once Validate passes, so a failure
        // leaves this object unchanged.
        var clone = WireJson.Clone(this); var j = clone.PlanProduction(order.Recipe, qty, order.WorkDepot, order.TargetDepot, date, "Fason / " + order.Number, order.SalesOrder); j.OutsideOrder = id; j.TraceChoices = choices == null ? new Dictionary<string, TraceSelection>() : WireJson.Clone(choices); clone.CompleteProduction(j.Id, date, fee, 0, 0); if (fee > 0) { var fj = clone.PostJournal("FS-" + Guid.NewGuid().ToString("N").Substring(0, 14), date, "Fason " + order.Number + " / " + supplierReference, new List<JournalLine> { new JournalLine { Account = order.ExpenseAccount, Debit = fee, Center = order.Center }, new JournalLine { Account = "320 Tedarikçi", Party = order.Supplier, Credit = fee, Center = order.Center } }); fj.OutsideOrder = id; fj.OutsideBatch = j.Id; fj.SupplierReference = supplierReference; } clone.Validate(); Entries = clone.Entries; ProductionJobs = clone.ProductionJobs; Journals = clone.Journals; return ProductionJobs.First(x => x.Id == j.Id);
    }
    public void CancelOutsideReceipt(string jobId)
    {
        var job = ProductionJobs.First(x => x.Id == jobId); if (string.IsNullOrEmpty(job.OutsideOrder) || job.Cancelled) throw new ArgumentException("Etkin fason mamul dönüşünü seçin."); var c = WireJson.Clone(this); var source = c.ProductionJobs.First(x => x.Id == jobId);
        foreach (var j in c.Journals.Where(x => x.OutsideBatch == jobId && !x.Cancelled)) { c.CheckJournalCancellation(j); j.Cancelled = true; }
        var e = c.Entries.First(x => x.Type == "Üretim girişi" && x.ProductionJob == jobId && x.OutsideOrder == job.OutsideOrder); c.Cancel(e.Id); source.Cancelled = true; c.Validate(); Entries = c.Entries; ProductionJobs = c.ProductionJobs; Journals = c.Journals;
    }
    public void CancelOutsideOrder(string id)
    {
        var order = OutsideOrders.First(x => x.Id == id); if (order.Cancelled) throw new ArgumentException("Fason zaten iptal."); var c = WireJson.Clone(this);
        // Receipts are cancelled newest first, then material movements latest first; an entry
        // already cancelled along the way is skipped.
        foreach (var receipt in c.ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).OrderByDescending(x => x.CreatedUtc).Select(x => x.Id).ToList()) c.CancelOutsideReceipt(receipt);
        foreach (var movement in c.Entries.Where(x => x.OutsideOrder == id && !x.Cancelled).OrderByDescending(x => x.Date).Select(x => x.Id).ToList()) if (!c.Entries.First(x => x.Id == movement).Cancelled) c.Cancel(movement);
        c.OutsideOrders.First(x => x.Id == id).Cancelled = true; c.Validate(); Entries = c.Entries; ProductionJobs = c.ProductionJobs; Journals = c.Journals; OutsideOrders = c.OutsideOrders;
    }
}
