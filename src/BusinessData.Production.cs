using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public partial class BusinessData
{
    public CapacityReport PlanCapacity(CapacityRequest request)
    {
        if (request == null) throw new ArgumentException("Kapasite planı için başlangıç ve bitiş tarihini seçin.");
        DateTime start = CapacityCalendar.Parse(request.StartDay), end = CapacityCalendar.Parse(request.EndDay);
        // The range is capped at 92 days between the two dates, which is 93 calendar days
        // including both ends.
        if (start.Year < 2000 || end.Year > 2100 || end < start || (end - start).TotalDays > 92) throw new ArgumentException("2000–2100 arasında, en çok 93 günlük geçerli plan aralığı seçin.");
        if (request.DailyMinutes <= 0 || request.DailyMinutes > 1440 || request.DailyMinutes != Math.Round(request.DailyMinutes, 2)) throw new ArgumentException("Her iş merkezi için günlük kapasite 0’dan büyük, en çok 1440 dakika ve iki ondalıklı olmalı.");
        if (request.JobMinutes == null || request.JobMinutes.Count < 1 || request.JobMinutes.Count > 100 || request.JobMinutes.Any(x => string.IsNullOrWhiteSpace(x.Key) || x.Key.Length > 100 || x.Value <= 0 || x.Value > 1000000 || x.Value != Math.Round(x.Value, 2))) throw new ArgumentException("1–100 açık iş emri için pozitif, en çok iki ondalıklı toplam tahmini dakika girin.");
        var open = ProductionJobs.Where(j => !j.Cancelled && string.IsNullOrEmpty(j.Group)).ToList();
        // Every selected job must be open and not yet posted. A posted job has a Group set.
        if (request.JobMinutes.Keys.Any(id => !open.Any(j => j.Id == id))) throw new ArgumentException("Seçilen iş emri artık açık değil veya bu işletmeye ait değil; listeyi yenileyin.");
        var dates = new List<DateTime>();
        for (var d = start; d <= end; d = d.AddDays(1)) if ((d.DayOfWeek != DayOfWeek.Saturday || request.Saturday) && (d.DayOfWeek != DayOfWeek.Sunday || request.Sunday)) dates.Add(d);
        if (dates.Count == 0) throw new ArgumentException("Seçilen aralıkta çalışma günü yok. Tarihleri veya hafta sonu seçimini kontrol edin.");
        var report = new CapacityReport { CalendarVersion = 2, StartDay = CapacityCalendar.Day(start), EndDay = CapacityCalendar.Day(end), CalculatedUtc = DateTime.UtcNow, DailyMinutes = request.DailyMinutes, Saturday = request.Saturday, Sunday = request.Sunday, OpenJobs = open.Count, SelectedJobs = request.JobMinutes.Count };
        var jobs = open.Where(j => request.JobMinutes.ContainsKey(j.Id)).OrderBy(j => BusinessDay(j.Due)).ThenBy(j => j.Id, StringComparer.Ordinal).ToList();
        var centers = new HashSet<string>(jobs.Select(j => string.IsNullOrWhiteSpace(j.Center) ? "Atanmamış" : j.Center.Trim()), StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true));
        if (request.Overrides == null || request.Overrides.Count > 1000) throw new ArgumentException("En çok 1000 günlük kapasite istisnası tanımlayın.");
        var overrides = new Dictionary<string, Dictionary<string, decimal>>(StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true));
        foreach (var item in request.Overrides)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Center) || item.Center.Trim().Length > 100 || !centers.Contains(item.Center.Trim())) throw new ArgumentException("Takvim istisnası seçilen emirlerin iş merkezlerinden birine ait olmalı.");
            // An override must hit an active working day. A weekend day is accepted only when that
            // weekend option is on.
            DateTime day = CapacityCalendar.Parse(item.Day); if (day < start || day > end || !dates.Contains(day)) throw new ArgumentException("Takvim istisnası plan aralığındaki etkin bir çalışma gününe ait olmalı. Hafta sonu için ilgili çalışma seçeneğini açın.");
            if (item.Minutes < 0 || item.Minutes > 1440 || item.Minutes != Math.Round(item.Minutes, 2)) throw new ArgumentException("Günlük istisna 0–1440 dakika ve en çok iki ondalıklı olmalı. Kapalı gün için 0 girin.");
            Dictionary<string, decimal> days;
            if (!overrides.TryGetValue(item.Center.Trim(), out days)) overrides.Add(item.Center.Trim(), days = new Dictionary<string, decimal>());
            // Duplicates are keyed by the raw Day string, so two spellings of the same date would
            // be told apart here.
            if (days.ContainsKey(item.Day)) throw new ArgumentException("Aynı iş merkezi ve tarih için yalnız bir istisna girin.");
            days.Add(item.Day, item.Minutes);
        }
        var capacityByCenter = new Dictionary<string, List<CapacityDay>>(StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true));
        foreach (var job in jobs)
        {
            string center = string.IsNullOrWhiteSpace(job.Center) ? "Atanmamış" : job.Center.Trim();
            if (center.Length > 100) throw new ArgumentException("İş merkezi adı 100 karakteri aşamaz.");
            List<CapacityDay> capacity;
            if (!capacityByCenter.TryGetValue(center, out capacity))
            {
                // A 0-minute override closes that day for the centre. Any other value replaces
                // DailyMinutes for that day only.
                capacity = dates.Select(d => { Dictionary<string, decimal> days; decimal minutes = request.DailyMinutes; if (overrides.TryGetValue(center, out days) && days.TryGetValue(CapacityCalendar.Day(d), out decimal custom)) minutes = custom; return new CapacityDay { Center = center, Day = CapacityCalendar.Day(d), Capacity = minutes }; }).ToList();
                // The 8000 limit counts capacity days and slices together. It is checked before a
                // new centre's days are added, and again before each slice.
                if (report.Days.Count + report.Slices.Count + capacity.Count > 8000) throw new ArgumentException("Kapasite planı 8000 sonuç satırını aşıyor; daha az emir veya daha kısa tarih aralığı seçin.");
                capacityByCenter.Add(center, capacity);
                report.Days.AddRange(capacity);
            }
            var recipe = Recipes.Single(r => r.Id == job.Recipe);
            ItemCard product = Items.Single(i => i.Id == recipe.Product);
            var view = new CapacityJob { Job = job.Id, Product = product.Name, Center = capacity[0].Center, DueDay = CapacityCalendar.Day(BusinessDay(job.Due)), Estimated = request.JobMinutes[job.Id] };
            decimal left = view.Estimated;
            // Each job is filled greedily, day by day in date order, into whatever minutes earlier
            // jobs left free. So jobs sorted first by due day, then by Id, get capacity first.
            // Example: 600 estimated minutes with 480 free a day gives 480 on day one and 120 on
            // day two.
            foreach (var day in capacity)
            {
                if (left == 0) break;
                decimal use = Math.Min(left, day.Free);
                if (use <= 0) continue;
                if (report.Days.Count + report.Slices.Count >= 8000) throw new ArgumentException("Kapasite planı 8000 sonuç satırını aşıyor; daha az emir veya daha kısa tarih aralığı seçin.");
                day.Used += use; left -= use;
                report.Slices.Add(new CapacitySlice { Job = job.Id, Center = day.Center, Day = day.Day, Minutes = use });
                if (view.FirstDay == null) view.FirstDay = day.Day;
                view.LastDay = day.Day;
            }
            view.Remaining = left; view.Scheduled = view.Estimated - left;
            // A job is late if its last scheduled day falls after its due day. It is also late if
            // minutes are left over and the due day lies inside the plan range. Days are
            // "yyyy-MM-dd"-style strings compared ordinally, so this relies on
            // CapacityCalendar.Day producing sortable text.
            view.Late = (view.LastDay != null && string.Compare(view.LastDay, view.DueDay, StringComparison.Ordinal) > 0) || (left > 0 && string.Compare(view.DueDay, report.EndDay, StringComparison.Ordinal) <= 0);
            report.Jobs.Add(view);
        }
        // Days are re-sorted by day and then centre, so the fingerprint does not depend on the
        // order in which jobs created them.
        report.Days = report.Days.OrderBy(d => d.Day).ThenBy(d => d.Center, StringComparer.Ordinal).ToList();
        report.Fingerprint = WireJson.Hash(WireJson.Encode(new { Start = start, End = end, request.DailyMinutes, request.Saturday, request.Sunday, report.Jobs, report.Slices, report.Days }));
        return report;
    }
    public List<ProductRecipe> Recipes { get { return recipes; } set { recipes = value; } }
    public List<ProductionJob> ProductionJobs { get { return productionJobs; } set { productionJobs = value; } }
    static decimal Units(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }

    public ProductRecipe CreateRecipe(string name, string product, decimal basis, List<RecipeLine> lines)
    {
        var recipe = new ProductRecipe
        {
            Id = Guid.NewGuid().ToString("N"), Name = name, Product = product, BaseQty = basis,
            Version = Recipes.Where(x => x.Product == product).Select(x => x.Version).DefaultIfEmpty(0).Max() + 1,
            Lines = WireJson.Clone(lines)
        };
        CheckRecipe(recipe); Recipes.Add(recipe); return recipe;
    }
    void CheckRecipe(ProductRecipe r)
    {
        if (r == null || string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 200 || !Items.Any(i => i.Id == r.Product) || r.Version < 1 || r.BaseQty <= 0 || r.BaseQty > 1000000 ||
            r.BaseQty != Units(r.BaseQty) || r.Lines == null || r.Lines.Count == 0 || r.Lines.Count > 100 ||
            r.Lines.Any(x => x.Item == r.Product || !Items.Any(i => i.Id == x.Item) || x.Qty <= 0 || x.Qty > 1000000000 || x.Qty != Units(x.Qty) || x.WastePercent < 0 || x.WastePercent > 100 || x.UnitCost < 0 || x.UnitCost > 1000000) || r.Lines.Select(x => x.Item).Distinct().Count() != r.Lines.Count)
            throw new ArgumentException("Reçete: farklı mamul/hammaddeler, pozitif iki ondalıklı miktar ve geçerli fire/maliyet gerekli.");
    }
    public void PublishRecipe(string id)
    {
        ProductRecipe r = Recipes.First(x => x.Id == id);
        if (r.Published) throw new ArgumentException("Reçete zaten yayınlandı.");
        CheckRecipe(r); r.Published = true;
        // Publishing is undone if the cycle check throws, so a recipe that creates a loop never
        // stays published.
        try { CheckRecipeCycles(); }
        catch { r.Published = false; throw; }
    }
    public ProductionJob PlanProduction(string recipe, decimal qty, string from, string to, DateTime due, string center, string order)
    {
        ProductRecipe r = Recipes.FirstOrDefault(x => x.Id == recipe && x.Published);
        if (r == null || qty <= 0 || qty > 1000000 || qty != Units(qty) || !Warehouses.Any(w => w.Id == from) || !Warehouses.Any(w => w.Id == to) || due == default(DateTime))
            throw new ArgumentException("Yayınlanmış reçete, pozitif miktar, depolar ve hedef tarih gerekli.");
        // A linked order must be an approved sales plan that contains the recipe's product.
        if (!string.IsNullOrEmpty(order) && !(Plans.FirstOrDefault(x => x.Id == order && x.Kind == "Satış" && x.Approved)?.Lines.Any(x => x.Item == r.Product) ?? false))
            throw new ArgumentException("Mamulün onaylı satış siparişini seçin.");
        var job = new ProductionJob
        {
            Id = "URE-" + Guid.NewGuid().ToString("N"), Recipe = recipe, Qty = qty, From = from, To = to, Due = due,
            Center = center, Order = order, CreatedUtc = DateTime.UtcNow
        };
        ProductionJobs.Add(job); return job;
    }
    public List<MaterialRequirement> MaterialPlan(string id)
    {
        var job = ProductionJobs.First(j => j.Id == id);
        var recipe = Recipes.First(r => r.Id == job.Recipe);
        return recipe.Lines.Select(l =>
        {
            // Stock and reservations are recomputed for every recipe line. Reserved covers every
            // other open, unposted job drawing from the same warehouse, scaled to its quantity and
            // including loss.
            // Reserved quantities round the loss-inclusive total once. The job's own need rounds
            // normal and waste separately, so the two can differ by a cent.
            var reserved = ProductionJobs.Where(j => j.Id != job.Id && !j.Cancelled && string.IsNullOrEmpty(j.Group) && j.From == job.From)
                .SelectMany(j => { var other = Recipes.First(r => r.Id == j.Recipe); return other.Lines.Select(x => new { x.Item, Qty = Units(x.Qty * j.Qty / other.BaseQty * (1 + x.WastePercent / 100)) }); })
                .GroupBy(x => x.Item).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
            decimal have = Stock(l.Item, job.From);
            decimal used = reserved.ContainsKey(l.Item) ? reserved[l.Item] : 0;
            decimal normal = Units(l.Qty * job.Qty / recipe.BaseQty);
            decimal waste = Units(normal * (l.WastePercent / 100));
            return new MaterialRequirement
            {
                Item = l.Item, OnHand = have, OtherReserved = used, Available = Units(have - used),
                Normal = normal, Waste = waste, Required = normal + waste, Value = Units((normal + waste) * l.UnitCost), Shortage = Units(Math.Max(0, normal + waste - have + used))
            };
        }).ToList();
    }
    public List<Entry> CompleteProduction(string id, DateTime date, decimal labor, decimal overhead, decimal minutes)
    {
        var job = ProductionJobs.First(j => j.Id == id);
        if (job.Cancelled || !string.IsNullOrEmpty(job.Group) || labor < 0 || overhead < 0 || labor > 1000000000 || overhead > 1000000000 || labor != Units(labor) || overhead != Units(overhead) || minutes < 0 || minutes > 1000000)
            throw new ArgumentException("Etkin iş emri ve geçerli maliyet/süre gerekli.");
        var requirements = MaterialPlan(id);
        // Completion is refused if any line is short or rounds to a zero quantity.
        if (requirements.Any(x => x.Shortage > 0 || x.Normal <= 0)) throw new ArgumentException("İş emri için ayrılmış yeterli malzeme yok; ihtiyaç listesini kontrol edin.");
        var recipe = Recipes.First(x => x.Id == job.Recipe);
        // The whole run is posted to a copy first, so a Post that throws partway leaves this
        // instance's entries and the job untouched. Only the entries added after draftCount are
        // copied back.
        var draft = WireJson.Clone(this);
        int draftCount = draft.Entries.Count;
        string group = Guid.NewGuid().ToString("N");
        foreach (var req in requirements)
        {
            draft.Post(ProductionEntry(job, group, "Üretim sarfı", req.Item, req.Normal, date));
            if (req.Waste > 0) draft.Post(ProductionEntry(job, group, "Üretim firesi", req.Item, req.Waste, date));
        }
        draft.Post(ProductionEntry(job, group, "Üretim girişi", recipe.Product, job.Qty, date));
        var entries = draft.Entries.Skip(draftCount).ToList();
        job.Group = group; job.MaterialCost = Units(requirements.Sum(x => x.Value)); job.LaborCost = labor;
        job.OverheadCost = overhead; job.Minutes = minutes;
        Entries.AddRange(entries); return entries;
    }
    static Entry ProductionEntry(ProductionJob job, string group, string type, string item, decimal qty, DateTime date)
    {
        TraceSelection trace = null;
        if (job.TraceChoices != null) job.TraceChoices.TryGetValue(type + "|" + item, out trace);
        return new Entry {
            OutsideOrder = job.OutsideOrder, OutsideKind = string.IsNullOrEmpty(job.OutsideOrder) ? null : "Üretim", Tracking = WireJson.Clone<TraceSelection>(trace), Id = Guid.NewGuid().ToString("N"), Group = group, Date = date,
            ProductionJob = job.Id, Type = type, Item = item, Qty = qty, From = type == "Üretim girişi" ? null : job.From,
            To = type == "Üretim girişi" ? job.To : null, Note = "İş emri " + job.Id
        };
    }
    public void CancelProduction(string id)
    {
        var job = ProductionJobs.First(j => j.Id == id);
        if (!string.IsNullOrEmpty(job.OutsideOrder)) throw new ArgumentException("Fason üretimini Fason ve dış işçilik ekranından bedeliyle birlikte iptal edin.");
        if (job.Cancelled) throw new ArgumentException("İş emri zaten iptal.");
        if (!string.IsNullOrEmpty(job.Group))
        {
            // Cancelling the output entry is assumed to reverse the whole group. An entry that is
            // already cancelled is not cancelled twice.
            var marker = Entries.First(e => e.Group == job.Group && e.Type == "Üretim girişi");
            if (!marker.Cancelled) Cancel(marker.Id);
        }
        job.Cancelled = true;
    }
    public decimal ProductionUnitCost(ProductionJob job)
    {
        // The unit cost is rounded to 4 decimals. A zero quantity gives 0 instead of dividing by
        // zero.
        return job.Qty == 0 ? 0 : Math.Round((job.MaterialCost + job.LaborCost + job.OverheadCost) / job.Qty, 4, MidpointRounding.AwayFromZero);
    }
    public void PrepareProductionEntry(Entry e)
    {
        if (!Items.Any(i => i.Id == e.Item) || e.Qty <= 0 || e.Qty > 1000000 || e.Qty != Units(e.Qty) || string.IsNullOrWhiteSpace(e.ProductionJob) || string.IsNullOrWhiteSpace(e.Group) || !Warehouses.Any(w => w.Id == e.From || w.Id == e.To))
            throw new ArgumentException("Üretim hareketi ürün, miktar, iş emri ve depoya bağlı olmalı.");
        // Production movements carry no money or accounts. Prices and VAT are cleared so that only
        // quantities move.
        e.Amount = e.Price = e.Discount = e.NetAmount = e.VatAmount = e.VatRate = 0; e.TaxIncluded = false; e.Debit = e.Credit = "";
    }
}
