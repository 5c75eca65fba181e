/*
 * Tests production through BusinessData and then through the client's pages. A seeded shop gets a
 * table (ST-010) whose published recipe uses 2 cables and 10 sheets with 10 % waste. Work orders
 * are planned from it, and their needs, purchase drafts and capacity plans are derived. A
 * completion is first built as a ProductionReview and committed only while it still matches the
 * data, as Commit does. The subcontract tests send materials to an order's work depot, receive the
 * product with a fee journal, and cancel receipts and orders so that stock returns. The page class
 * repeats these jobs through the windows and checks the grids and the saved file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Production through BusinessData as the production pages call it: recipes, work orders, material
// needs and their purchase draft, the capacity plan, completion, cancellation and subcontracting.
public class ProductionTests
{
    // A table (ST-010) of two materials per unit: 2 cables (ST-001, 42 in Merkez) and 10 sheets of
    // paper (ST-003, 30 in Merkez) with 10 % waste.
    static BusinessData Shop(out ProductRecipe recipe)
    {
        var d = BusinessData.Seed();
        d.Items.Add(new ItemCard { Id = "ST-010", Name = "Masa (örnek)", Barcode = "8690000000103", Price = 1000, Unit = "Adet" });
        // Line costs are UnitCost 10 for cables and 5 for sheets; the material costs asserted
        // later are built from these.
        recipe = d.CreateRecipe("Masa", "ST-010", 1, new List<RecipeLine> {
            new RecipeLine { Item = "ST-001", Qty = 2, UnitCost = 10 },
            new RecipeLine { Item = "ST-003", Qty = 10, WastePercent = 10, UnitCost = 5 } });
        // Only a published recipe can be planned, and Validate then confirms that the seeded data
        // with the new recipe is consistent.
        d.PublishRecipe(recipe.Id);
        d.Validate();
        return d;
    }

    static void Buy(BusinessData d, string item, decimal qty)
    {
        // A purchase of the given quantity into Merkez at price 5, used to cover a shortage before
        // completion.
        d.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Alış", Date = DateTime.Now, Party = "Örnek tedarikçi", Item = item, Qty = qty, Price = 5, To = "Merkez" });
    }

    // As CommitProductionReview applies a reviewed completion to the live data.
    static void Commit(BusinessData d, ProductionReview review)
    {
        // Matches guards against committing a review built on data that has changed since.
        Assert.True(review.Matches(d));
        // The lot choices made in the review are on the candidate's job, so they are set on the
        // live job before CompleteProduction runs.
        d.ProductionJobs.First(x => x.Id == review.Job).TraceChoices = WireJson.Clone(review.Candidate.ProductionJobs.First(x => x.Id == review.Job).TraceChoices);
        d.CompleteProduction(review.Job, review.Date, review.Labor, review.Overhead, review.Minutes);
        d.Validate();
    }

    [Fact]
    public void RecipeOfTwoMaterialsIsADraftUntilPublishedAndANewVersionFollows()
    {
        var d = BusinessData.Seed();
        d.Items.Add(new ItemCard { Id = "ST-010", Name = "Masa (örnek)", Barcode = "8690000000103", Price = 1000 });
        var lines = new List<RecipeLine> { new RecipeLine { Item = "ST-001", Qty = 2 }, new RecipeLine { Item = "ST-003", Qty = 10, WastePercent = 10 } };
        var first = d.CreateRecipe("Masa", "ST-010", 1, lines);
        Assert.False(first.Published);
        Assert.Equal(1, first.Version);
        // Planning from an unpublished recipe is refused.
        Assert.Throws<ArgumentException>(() => d.PlanProduction(first.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null));
        d.PublishRecipe(first.Id);
        // A published recipe cannot be published again.
        Assert.Throws<ArgumentException>(() => d.PublishRecipe(first.Id));
        // A new recipe for the same product and name gets the next version number, 2.
        Assert.Equal(2, d.CreateRecipe("Masa", "ST-010", 1, lines).Version);
        // A recipe using its own product as material is refused, as is a material line with
        // quantity 0 on the next line.
        Assert.Throws<ArgumentException>(() => d.CreateRecipe("Masa", "ST-010", 1, new List<RecipeLine> { new RecipeLine { Item = "ST-010", Qty = 1 } }));
        Assert.Throws<ArgumentException>(() => d.CreateRecipe("Masa", "ST-010", 1, new List<RecipeLine> { new RecipeLine { Item = "ST-001", Qty = 0 } }));
    }

    [Fact]
    public void WorkOrderForFiveShowsTheMaterialThatIsShort()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var job = d.PlanProduction(recipe.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        d.Validate();
        // For 5 tables: cables 2 × 5 = 10 against 42 on hand, so no shortage. Sheets need 10 × 5 =
        // 50 plus 10 % waste of 5, giving 55 against 30 on hand, so 25 are short.
        var needs = d.MaterialPlan(job.Id);
        var cable = needs.Single(x => x.Item == "ST-001");
        var paper = needs.Single(x => x.Item == "ST-003");
        Assert.Equal(10m, cable.Required);
        Assert.Equal(0m, cable.Shortage);
        Assert.Equal(50m, paper.Normal);
        Assert.Equal(5m, paper.Waste);
        Assert.Equal(30m, paper.OnHand);
        Assert.Equal(25m, paper.Shortage);
        // The value is the full need at its unit cost: 55 × 5 = 275.
        Assert.Equal(275m, paper.Value);
        Assert.Throws<ArgumentException>(() => d.PlanProduction(recipe.Id, 0, "Merkez", "Merkez", DateTime.Today, "Montaj", null));
        // With 30 sheets against 55 needed, completion is refused.
        Assert.Throws<ArgumentException>(() => d.CompleteProduction(job.Id, DateTime.Now, 0, 0, 0));
    }

    [Fact]
    public void PurchaseDraftIsMadeFromTheShortMaterial()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var job = d.PlanProduction(recipe.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        // The multi-level plan proposes buying only the shortage (25 sheets) and carries a
        // Fingerprint that the purchase draft must match.
        var plan = d.MultiLevelPlan(job.Id);
        Assert.Equal(25m, plan.Rows.Single(x => x.Item == "ST-003").Purchase);
        Assert.Equal(0m, plan.Rows.Single(x => x.Item == "ST-001").Purchase);
        var before = WireJson.Clone(d);
        var draft = d.CreateMaterialPurchaseRequest(job.Id, "CR-002", "MRP-1", plan.Fingerprint);
        Assert.Equal("Alış", draft.Kind);
        Assert.Equal("Talep", draft.Stage);
        Assert.False(draft.Approved);
        var line = Assert.Single(draft.Lines);
        Assert.Equal("ST-003", line.Item);
        Assert.Equal(25m, line.Qty);
        d.Validate();
        // Comparing the clone taken before with the data after accepts the added request as a
        // valid change.
        BusinessData.ValidateMaterialRequestChanges(before, d);
        // A second request for the same job is refused, and so are a stale fingerprint and a
        // different party (CR-001) on the untouched copy.
        Assert.Throws<ArgumentException>(() => d.CreateMaterialPurchaseRequest(job.Id, "CR-002", "MRP-2", plan.Fingerprint));
        Assert.Throws<ArgumentException>(() => before.CreateMaterialPurchaseRequest(job.Id, "CR-002", "MRP-3", "eski"));
        Assert.Throws<ArgumentException>(() => before.CreateMaterialPurchaseRequest(job.Id, "CR-001", "MRP-4", plan.Fingerprint));
    }

    [Fact]
    public void CapacityPlanForAWeekWithAClosedDay()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        // Monday 7 January 2030 to Friday 11 January; Tuesday the Montaj centre is closed.
        var job = d.PlanProduction(recipe.Id, 5, "Merkez", "Merkez", new DateTime(2030, 1, 11), "Montaj", null);
        var request = new CapacityRequest { StartDay = "2030-01-07", EndDay = "2030-01-11", DailyMinutes = 480 };
        // JobMinutes sets the work to schedule per job; 1500 minutes spread over days of 480
        // capacity.
        request.JobMinutes[job.Id] = 1500;
        request.Overrides.Add(new CapacityOverride { Center = "Montaj", Day = "2030-01-08", Minutes = 0 });
        var report = d.PlanCapacity(request);
        Assert.Equal(5, report.Days.Count);
        Assert.Equal(0m, report.Days.Single(x => x.Day == "2030-01-08").Capacity);
        // 1500 fills 480 on the first day, skips the closed second day, fills 480 on the third and
        // fourth, and leaves 1500 - 1440 = 60 for the fifth.
        Assert.Equal(new[] { "2030-01-07", "2030-01-09", "2030-01-10", "2030-01-11" }, report.Slices.Select(x => x.Day).ToArray());
        Assert.Equal(60m, report.Slices.Last().Minutes);
        var planned = Assert.Single(report.Jobs);
        Assert.Equal("Masa (örnek)", planned.Product);
        Assert.Equal(1500m, planned.Scheduled);
        // The job fits by its due day, so it is not late.
        Assert.False(planned.Late);
        request.Overrides.Add(new CapacityOverride { Center = "Montaj", Day = "2030-01-12", Minutes = 0 });
        // An override for a day outside the window is refused.
        Assert.Throws<ArgumentException>(() => d.PlanCapacity(request));
        // Removing that override and naming a job id that does not exist is refused too.
        request.Overrides.RemoveAt(1);
        request.JobMinutes["yok"] = 10;
        Assert.Throws<ArgumentException>(() => d.PlanCapacity(request));
    }

    [Fact]
    public void CompletingAnOrderRaisesTheProductAndLowersTheMaterials()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var job = d.PlanProduction(recipe.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        // Buying 30 sheets brings Merkez to 60, enough for the 55 needed.
        Buy(d, "ST-003", 30);
        var review = ProductionReview.Complete(d, job.Id, DateTime.Now, 100, 50, 90, null);
        Assert.False(review.Cancellation);
        // Building the review changes nothing: stock is still 0 until Commit, while the review
        // shows +5 tables and -55 sheets.
        Assert.Equal(0m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(5m, review.Stocks.Single(x => x.Item == "ST-010").Delta);
        Assert.Equal(-55m, review.Stocks.Single(x => x.Item == "ST-003").Delta);
        Commit(d, review);
        Assert.Equal(5m, d.Stock("ST-010", "Merkez"));
        // After commit: cables 42 - 10 = 32 and sheets 60 - 55 = 5.
        Assert.Equal(32m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(5m, d.Stock("ST-003", "Merkez"));
        var done = d.ProductionJobs.Single(x => x.Id == job.Id);
        // Material cost 10 × 10 + 55 × 5 = 375; the unit cost adds labour 100 and overhead 50 and
        // divides by 5: (375 + 150) / 5 = 105.
        Assert.Equal(375m, done.MaterialCost);
        Assert.Equal(105m, d.ProductionUnitCost(done));
        // A completed job cannot be completed again.
        Assert.Throws<ArgumentException>(() => d.CompleteProduction(job.Id, DateTime.Now, 0, 0, 0));
        // Each line's value is rounded before the sum is frozen: 1.875 twice freezes 3.76.
        var uneven = d.CreateRecipe("Mouse", "ST-002", 1, new List<RecipeLine> { new RecipeLine { Item = "ST-001", Qty = 1.5m, UnitCost = 1.25m }, new RecipeLine { Item = "ST-003", Qty = 1.5m, UnitCost = 1.25m } });
        d.PublishRecipe(uneven.Id);
        var small = d.PlanProduction(uneven.Id, 1, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        Commit(d, ProductionReview.Complete(d, small.Id, DateTime.Now, 0, 0, 0, null));
        Assert.Equal(3.76m, d.ProductionJobs.Single(x => x.Id == small.Id).MaterialCost);
    }

    [Fact]
    public void ALotChosenForAMaterialIsKeptOnItsConsumption()
    {
        // A lot-tracked material is consumed with the lot chosen for it.
        ProductRecipe recipe; var d = Shop(out recipe);
        // ST-020 is lot-tracked, and its only stock, 2 pieces, comes in under lot L1.
        d.Items.Add(new ItemCard { Id = "ST-020", Name = "Vida", Barcode = "8690000000202", Unit = "Adet" }); d.SetTracking("ST-020", "Lot");
        d.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Alış", Date = DateTime.Now, Party = "Örnek tedarikçi", Item = "ST-020", Qty = 2, Price = 5, To = "Merkez", Tracking = new TraceSelection { Lot = "L1" } });
        var screws = d.CreateRecipe("Mouse", "ST-002", 1, new List<RecipeLine> { new RecipeLine { Item = "ST-020", Qty = 2 } });
        d.PublishRecipe(screws.Id);
        var job = d.PlanProduction(screws.Id, 1, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        // The choice is keyed by movement type and item, "Üretim sarfı|ST-020"; the consumption
        // entry then carries lot L1.
        Commit(d, ProductionReview.Complete(d, job.Id, DateTime.Now, 0, 0, 0, new Dictionary<string, TraceSelection> { { "Üretim sarfı|ST-020", new TraceSelection { Lot = "L1" } } }));
        Assert.Equal("L1", d.Entries.Single(x => x.ProductionJob == job.Id && x.Item == "ST-020").Tracking.Lot);
    }

    [Fact]
    public void AnotherOrderIsCancelledAndACompletedOneIsReversed()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var open = d.PlanProduction(recipe.Id, 1, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        // A cancellation review of an open job shows no stock changes, since nothing was consumed.
        var review = ProductionReview.Cancel(d, open.Id);
        Assert.True(review.Cancellation);
        Assert.Empty(review.Stocks);
        d.CancelProduction(open.Id);
        d.Validate();
        Assert.True(d.ProductionJobs.Single(x => x.Id == open.Id).Cancelled);
        // A cancelled job cannot be cancelled again.
        Assert.Throws<ArgumentException>(() => d.CancelProduction(open.Id));
        var made = d.PlanProduction(recipe.Id, 1, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        Commit(d, ProductionReview.Complete(d, made.Id, DateTime.Now, 0, 0, 0, null));
        // The completed job consumed 2 cables and 11 sheets, leaving 30 - 11 = 19 sheets.
        Assert.Equal(1m, d.Stock("ST-010", "Merkez"));
        // Neither the cancelled nor the completed order reserves the 19 sheets left for the next one.
        var paper = d.MultiLevelPlan(d.PlanProduction(recipe.Id, 1, "Merkez", "Merkez", DateTime.Today, "Montaj", null).Id).Rows.Single(x => x.Item == "ST-003");
        // The plan for a new job of 1 shows no reservation by other jobs and no purchase, since 19
        // covers 11.
        Assert.Equal(new[] { 0m, 0m }, new[] { paper.OtherReserved, paper.Purchase });
        // Cancelling a completed job reverses its movements: the table goes, and cables and sheets
        // return to 42 and 30.
        d.CancelProduction(made.Id);
        d.Validate();
        Assert.Equal(0m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(42m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(30m, d.Stock("ST-003", "Merkez"));
    }

    [Fact]
    public void ADepotWhoseNameDiffersFromItsCodeIsUsedByItsCode()
    {
        // Pages pass a depot by its code; this one, made on the definitions page, has another name.
        ProductRecipe recipe; var d = Shop(out recipe);
        // D2 is made with name "Ana depo"; planning and completing address it as "D2".
        d.AddWarehouse("D2", "Ana depo", "BR-MERKEZ");
        d.PlanProduction(recipe.Id, 1, "D2", "D2", DateTime.Today, "Montaj", null);
        var job = d.PlanProduction(recipe.Id, 1, "Merkez", "D2", DateTime.Today, "Montaj", null);
        Commit(d, ProductionReview.Complete(d, job.Id, DateTime.Now, 0, 0, 0, null));
        // The table made from Merkez materials is stocked in D2, the job's target depot.
        Assert.Equal(1m, d.Stock("ST-010", "D2"));
        d.CreateOutsideOrder("FSN-5", "CR-002", recipe.Id, 1, "D2", "D2", "770 Gider", null, 0, null, null);
        d.Validate();
    }

    [Fact]
    public void SubcontractOrderSentAndReceivedWithAFee()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        // Order for 2 tables with a fee limit of 500, charged to "770 Gider"; the order gets its
        // own work depot, checked on the next lines.
        var order = d.CreateOutsideOrder("FSN-1", "CR-002", recipe.Id, 2, "Merkez", "Merkez", "770 Gider", null, 500, null, "Masa fasonu");
        d.Validate();
        Assert.Contains(d.Warehouses, x => x.Id == order.WorkDepot);
        var planned = d.OutsideMaterials(order.Id);
        // Planned sends: 2 × 2 = 4 cables and 10 × 2 = 20 sheets plus 10 % waste = 22.
        Assert.Equal(4m, planned.Single(x => x.Item == "ST-001").Planned);
        Assert.Equal(22m, planned.Single(x => x.Item == "ST-003").Planned);
        d.SendOutsideMaterial(order.Id, "ST-001", 4, DateTime.Now, null, false);
        d.SendOutsideMaterial(order.Id, "ST-003", 22, DateTime.Now, null, false);
        d.Validate();
        // Sending moves stock out of Merkez to the work depot: 42 - 4 = 38 cables, and the sheets
        // count as at the vendor.
        Assert.Equal(38m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(22m, d.OutsideMaterials(order.Id).Single(x => x.Item == "ST-003").AtVendor);
        // An item that is not in the order's recipe cannot be sent.
        Assert.Throws<ArgumentException>(() => d.SendOutsideMaterial(order.Id, "ST-002", 1, DateTime.Now, null, false));
        // A plain depot transfer into the work depot is refused; only the order's own shipments use it.
        var loose = WireJson.Clone(d); loose.AddTransfer("ST-003", 5, "Merkez", order.WorkDepot, "Depo transferi", null);
        Assert.Equal("Fason deposu yalnız bağlı fason hareketinde kullanılır.", Assert.Throws<System.IO.InvalidDataException>(() => loose.Validate()).Message);
        // An unlinked entry with an empty order link may not join a shipment's group.
        var mixed = WireJson.Clone(d); var cost = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Gider", Amount = 1, Credit = "100 Kasa", Date = DateTime.Now }; mixed.Post(cost);
        cost.Group = mixed.Entries.First(x => x.OutsideKind == "Sevk").Group; cost.OutsideOrder = "";
        Assert.Equal("Fason hareket grubu başka kaynakla karıştırılamaz.", Assert.Throws<System.IO.InvalidDataException>(() => mixed.Validate()).Message);
        // A fee of 600 exceeds the agreed 500 and is refused; 300 is accepted below.
        Assert.Throws<ArgumentException>(() => d.ReceiveOutside(order.Id, 2, DateTime.Now, 600, "İrsaliye 7", null));
        var job = d.ReceiveOutside(order.Id, 2, DateTime.Now, 300, "İrsaliye 7", null);
        d.Validate();
        Assert.Equal(2m, d.Stock("ST-010", "Merkez"));
        // Receiving 2 tables consumes the 22 sheets held in the work depot, leaving 0 there.
        Assert.Equal(0m, d.Stock("ST-003", order.WorkDepot));
        Assert.Equal(2m, d.OutsideReceived(order.Id));
        Assert.Equal(300m, d.OutsideFees(order.Id));
        Assert.Equal(300m, job.LaborCost);
        // The fee is booked as a journal linked to the receipt's job: the first line on "770
        // Gider", the second crediting 300.
        var fee = d.Journals.Single(x => x.OutsideBatch == job.Id);
        Assert.Equal("770 Gider", fee.Lines[0].Account);
        Assert.Equal(300m, fee.Lines[1].Credit);
        // All 2 tables have come back, so a further receipt is refused, and the order number FSN-1
        // cannot be reused.
        Assert.Throws<ArgumentException>(() => d.ReceiveOutside(order.Id, 1, DateTime.Now, 0, null, null));
        Assert.Throws<ArgumentException>(() => d.CreateOutsideOrder("FSN-1", "CR-002", recipe.Id, 2, "Merkez", "Merkez", "770 Gider", null, 0, null, null));
    }

    [Fact]
    public void SubcontractReceiptIsCancelledWithItsFeeAndAnUnusedOrderIsCancelled()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var order = d.CreateOutsideOrder("FSN-2", "CR-002", recipe.Id, 1, "Merkez", "Merkez", "770 Gider", null, 0, null, null);
        d.SendOutsideMaterial(order.Id, "ST-001", 2, DateTime.Now, null, false);
        d.SendOutsideMaterial(order.Id, "ST-003", 11, DateTime.Now, null, false);
        var job = d.ReceiveOutside(order.Id, 1, DateTime.Now, 150, null, null);
        // A subcontract receipt's job is not cancelled as a plain production; CancelOutsideReceipt
        // is used instead.
        Assert.Throws<ArgumentException>(() => d.CancelProduction(job.Id));
        d.CancelOutsideReceipt(job.Id);
        d.Validate();
        Assert.Equal(0m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(0m, d.OutsideFees(order.Id));
        // Cancelling the receipt removes the table and its fee and puts the 11 consumed sheets
        // back in the work depot.
        Assert.Equal(11m, d.Stock("ST-003", order.WorkDepot));
        Assert.Throws<ArgumentException>(() => d.CancelOutsideReceipt(job.Id));
        // With the last argument true the shipment runs back: the 11 sheets return from the work
        // depot to Merkez, restoring 30.
        d.SendOutsideMaterial(order.Id, "ST-003", 11, DateTime.Now, null, true);
        d.Validate();
        Assert.Equal(30m, d.Stock("ST-003", "Merkez"));
        var unused = d.CreateOutsideOrder("FSN-3", "CR-002", recipe.Id, 1, "Merkez", "Merkez", "770 Gider", null, 0, null, null);
        d.CancelOutsideOrder(unused.Id);
        d.Validate();
        Assert.True(d.OutsideOrders.Single(x => x.Id == unused.Id).Cancelled);
        Assert.Throws<ArgumentException>(() => d.CancelOutsideOrder(unused.Id));
        // A cancelled order is refused again and can no longer send material.
        Assert.Throws<ArgumentException>(() => d.SendOutsideMaterial(unused.Id, "ST-001", 1, DateTime.Now, null, false));
    }

    [Fact]
    public void AnOrderWithSentMaterialAndAReceiptCancelsAndItsStockComesBack()
    {
        // The movements it cancels first no longer block the order's own cancellation.
        ProductRecipe recipe; var d = Shop(out recipe);
        var order = d.CreateOutsideOrder("FSN-4", "CR-002", recipe.Id, 1, "Merkez", "Merkez", "770 Gider", null, 0, null, null);
        d.SendOutsideMaterial(order.Id, "ST-001", 2, DateTime.Now, null, false);
        d.SendOutsideMaterial(order.Id, "ST-003", 11, DateTime.Now, null, false);
        d.ReceiveOutside(order.Id, 1, DateTime.Now, 150, null, null);
        // Cancelling the order undoes its receipt and its shipments too, so no separate cancel is
        // needed first.
        d.CancelOutsideOrder(order.Id);
        d.Validate();
        Assert.True(d.OutsideOrders.Single(x => x.Id == order.Id).Cancelled);
        // Cables, sheets, tables and fees return to 42, 30, 0 and 0.
        Assert.Equal(new[] { 42m, 30m, 0m, 0m }, new[] { d.Stock("ST-001", "Merkez"), d.Stock("ST-003", "Merkez"), d.Stock("ST-010", "Merkez"), d.OutsideFees(order.Id) });
        Assert.Throws<ArgumentException>(() => d.CancelOutsideOrder(order.Id));
    }
}

// Through the client's own pages in --demo: "Reçeteler ve iş emirleri" with its recipe,
// work-order, needs and completion windows, the capacity page and "Fason ve dış işçilik".
[Collection("client")]
public class ProductionPageTests
{
    /// <summary>
    /// Grids are picked by position on the page or in the window, so the index depends on the
    /// layout order.
    /// </summary>
    static DataGridView Grid(Control page, int index = 0) { return Client.All(page).OfType<DataGridView>().ElementAt(index); }
    static DataGridView Named(Control page, string name) { return Client.All(page).OfType<DataGridView>().Single(x => x.Name == name); }
    /// <summary>
    /// Finds a cell by its column header text, which keeps the tests independent of column order.
    /// </summary>
    static object Cell(DataGridViewRow row, string column) { return row.Cells[row.DataGridView.Columns.Cast<DataGridViewColumn>().Single(x => x.HeaderText == column).Index].Value; }
    /// <summary>
    /// Single throws when no row, or more than one, starts with the given value.
    /// </summary>
    static DataGridViewRow Row(DataGridView g, string first) { return g.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == first); }
    static void Choose(DataGridView g, string first) { g.CurrentCell = Row(g, first).Cells[0]; }
    // The text a user reads in the window: the error box of the "İşlem kaydedilmedi" window, else the message.
    static string Shown(Form f) { var box = Client.All(f).OfType<TextBox>().FirstOrDefault(x => x.Name == "originalError"); return box != null ? box.Text : Client.TextOf(f); }
    /// <summary>
    /// Returns a handler that records the window's title and the text it shows, then closes it with
    /// OK.
    /// </summary>
    static Action<Form> Read(List<string> into) { return f => { into.Add(f.Text + ": " + Shown(f)); Client.Close(f, DialogResult.OK); }; }
    static void Nav(Client c, string page) { c.Invoke("LiveNavigate", page); }

    /// <summary>
    /// A seeded shop with the table item only, so recipes can be made through the page.
    /// </summary>
    static BusinessData Table()
    {
        var d = BusinessData.Seed();
        d.Items.Add(new ItemCard { Id = "ST-010", Name = "Masa (örnek)", Barcode = "8690000000103", Price = 1000, Unit = "Adet" });
        return d;
    }
    // The table of two materials (2 cables, 10 sheets with 10 % waste), published, and work orders for the given quantities.
    static BusinessData Shop(params decimal[] orders)
    {
        var d = Table();
        var recipe = d.CreateRecipe("Masa", "ST-010", 1, new List<RecipeLine> {
            new RecipeLine { Item = "ST-001", Qty = 2, UnitCost = 10 },
            new RecipeLine { Item = "ST-003", Qty = 10, WastePercent = 10, UnitCost = 5 } });
        d.PublishRecipe(recipe.Id);
        // Every work order is due on the same fixed day, the last day of the capacity test's
        // window.
        foreach (var qty in orders) d.PlanProduction(recipe.Id, qty, "Merkez", "Merkez", new DateTime(2030, 1, 11), "Montaj", null);
        d.Validate();
        return d;
    }

    static void Component(Form d, string item, decimal qty, decimal waste, decimal cost)
    {
        Client.Fill(d, "Bileşen / hammadde", item); Client.Click(d, "Bileşen ekle");
        // The newly added component is the last row; its cells 2, 3 and 4 take quantity, waste
        // percent and unit cost.
        var row = Grid(d).Rows[Grid(d).Rows.Count - 1]; row.Cells[2].Value = qty; row.Cells[3].Value = waste; row.Cells[4].Value = cost;
    }

    [Fact]
    public void ARecipeOfTwoMaterialsIsSavedAndPublishedAndAWorkOrderForFiveIsPlanned()
    {
        using (var c = new Client(Table()))
        {
            var shown = new List<string>();
            // Without a name the draft is refused and the editor stays open; with it the draft is saved.
            c.Answer(d =>
            {
                Client.Fill(d, "Üretilecek mamul", "ST-010 | Masa (örnek)");
                Component(d, "ST-001 | USB-C kablo (örnek)", 2, 0, 10); Component(d, "ST-003 | A4 kağıt (örnek)", 10, 10, 5);
                Client.Click(d, "Taslak reçeteyi kaydet");
                Client.Fill(d, "Reçete adı", "Masa"); Client.Click(d, "Taslak reçeteyi kaydet");
            }).Answer(Read(shown)).Answer(Read(shown));
            c.Do(() => { Nav(c, "Reçeteler ve iş emirleri"); Client.Click(c.Page, "Yeni reçete"); });
            // Exactly two windows: the refusal and the saved-draft message.
            Assert.Equal(2, shown.Count);
            Assert.StartsWith("İşlem kaydedilmedi: Reçete: farklı mamul/hammaddeler", shown[0]);
            var recipe = c.Data.Recipes.Single();
            Assert.StartsWith(": Reçete taslağı kaydedildi. Ayrı incelemeden sonra yayınlayın: " + recipe.Id, shown[1]);
            Assert.Equal("Masa", recipe.Name); Assert.Equal("ST-010", recipe.Product); Assert.False(recipe.Published);
            // Each line as item:qty:waste:cost with trailing zeros dropped, e.g. "ST-003:10:10:5".
            Assert.Equal(new[] { "ST-001:2:0:10", "ST-003:10:10:5" }, recipe.Lines.Select(x => x.Item + ":" + x.Qty.ToString("0.##") + ":" + x.WastePercent.ToString("0.##") + ":" + x.UnitCost.ToString("0.##")).ToArray());
            c.Do(() =>
            {
                var recipes = Grid(c.Page); Assert.Equal("Taslak", Cell(Row(recipes, recipe.Id), "Durum"));
                Choose(recipes, recipe.Id); Client.Click(c.Page, "Yayınla");
                Assert.Equal("Yayınlandı", Cell(Row(Grid(c.Page), recipe.Id), "Durum"));
            });
            c.Answer(d => { Client.Fill(d, "Üretilecek mamul miktarı", 5); Client.Fill(d, "İş merkezi / makine", "Montaj"); Client.Click(d, "İş emrini kaydet"); });
            c.Do(() => Client.Click(c.Page, "İş emri planla"));
            var job = c.Data.ProductionJobs.Single();
            Assert.Equal(5m, job.Qty); Assert.Equal(recipe.Id, job.Recipe); Assert.Equal("Montaj", job.Center); Assert.Equal("Merkez", job.From);
            c.Do(() => { var row = Row(Grid(c.Page, 1), job.Id); Assert.Equal("Planlandı", Cell(row, "Durum")); Assert.Equal("Masa (örnek)", Cell(row, "Mamul")); });
            // Publishing reached the data file on disk.
            Assert.True(BusinessData.Load(c.DataFile).Recipes.Single().Published);
        }
    }

    [Fact]
    public void TheNeedsOfTheOrderShowTheShortMaterialAndMakeAPurchaseDraft()
    {
        // One work order for 5 tables; its needs match the library test: 55 sheets, 30 in stock,
        // 25 short.
        var data = Shop(5); var job = data.ProductionJobs.Single().Id;
        using (var c = new Client(data))
        {
            c.Do(() =>
            {
                Nav(c, "Reçeteler ve iş emirleri"); Choose(Grid(c.Page, 1), job); Client.Click(c.Page, "Malzeme ihtiyacı / rezervasyon");
                var needs = Grid(c.Page);
                Assert.Equal(0m, Convert.ToDecimal(Cell(Row(needs, "USB-C kablo (örnek)"), "Eksik miktar")));
                var paper = Row(needs, "A4 kağıt (örnek)");
                Assert.Equal(55m, Convert.ToDecimal(Cell(paper, "Toplam ihtiyaç"))); Assert.Equal(30m, Convert.ToDecimal(Cell(paper, "Depo stoğu"))); Assert.Equal(25m, Convert.ToDecimal(Cell(paper, "Eksik miktar")));
                Client.Click(c.Page, "Çok seviyeli ihtiyaç / satın alma");
                var plan = Named(c.Page, "multiLevelNeeds");
                // The multi-level grid proposes buying the 25 short sheets for ST-003.
                Assert.Equal(25m, Convert.ToDecimal(Cell(plan.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(Cell(r, "Ürün kodu")) == "ST-003"), "Satın alma önerisi")));
            });
            string number = null; List<string> lines = null;
            c.Answer(d =>
            {
                number = ((TextBox)Client.Input(d, "Talep numarası")).Text;
                // Each draft line as item:qty read from the window's first and fourth cells before
                // saving.
                lines = Grid(d).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + ":" + Convert.ToDecimal(r.Cells[3].Value).ToString("0.##")).ToList();
                Client.Fill(d, "Bu talebin tedarikçisi", "CR-002 | Örnek tedarikçi"); Client.Click(d, "Taslak alış talebini kaydet");
            });
            c.Do(() => Client.Click(c.Page, "Eksiklerden alış talebi hazırla"));
            Assert.Equal(new[] { "ST-003:25" }, lines);
            // The saved draft keeps the number shown in the window, stays unapproved at stage
            // "Talep", and names the supplier picked.
            var draft = c.Data.Plans.Single();
            Assert.Equal(number, draft.Number); Assert.Equal("Alış", draft.Kind); Assert.Equal("Talep", draft.Stage); Assert.False(draft.Approved); Assert.Equal("CR-002", draft.Party);
            Assert.Equal(25m, draft.Lines.Single(x => x.Item == "ST-003").Qty);
            Assert.Single(BusinessData.Load(c.DataFile).Plans);
        }
    }

    [Fact]
    public void TheCapacityPlanOfAWeekLeavesTheExceptionDayEmpty()
    {
        // Monday 7 January 2030 to Friday 11 January; on Tuesday the Montaj centre is closed for maintenance.
        var data = Shop(5); var job = data.ProductionJobs.Single().Id;
        using (var c = new Client(data))
        {
            var status = new List<string>();
            c.Answer(d =>
            {
                Assert.Equal("Montaj", ((ComboBox)Client.Input(d, "İş merkezi")).Text);
                // The window has one date picker and a minutes field set to 0, used for both days
                // tried.
                var day = Client.All(d).OfType<DateTimePicker>().Single(); Client.Fill(d, "O gün kullanılabilir dakika", 0);
                // A day after the plan's end is refused with a status text and adds no row.
                day.Value = new DateTime(2030, 1, 12); Client.Click(d, "Günü ekle / güncelle");
                status.Add(Client.All(d).OfType<Label>().Last().Text); Assert.Equal(0, Grid(d).Rows.Count);
                day.Value = new DateTime(2030, 1, 8); Client.Click(d, "Günü ekle / güncelle");
                // The day inside the window adds one row, which is applied to the scenario.
                Assert.Equal(1, Grid(d).Rows.Count); Client.Click(d, "Bu senaryoya uygula");
            });
            c.Do(() =>
            {
                Nav(c, "Reçeteler ve iş emirleri"); Client.Click(c.Page, "Kapasite ve takvim");
                var pickers = Client.All(c.Page).OfType<DateTimePicker>().ToList();
                pickers[1].Value = new DateTime(2030, 1, 11); pickers[0].Value = new DateTime(2030, 1, 7);
                // The first column is a selection check box; the unselected row for the job is
                // found by "False", then selected and given 1500 minutes in its sixth cell.
                var row = Row(Named(c.Page, "capacityInputs"), "False"); Assert.Equal(job, row.Cells[1].Value);
                row.Cells[0].Value = true; row.Cells[5].Value = 1500m;
                // Opens the override window handled above; the day is added before capacity is
                // computed.
                Client.Click(c.Page, "Tatil / bakım / günlük süre ayarla");
                Client.Click(c.Page, "Seçilenlerle kapasiteyi hesapla");
                var days = Named(c.Page, "capacityDays").Rows.Cast<DataGridViewRow>().ToDictionary(r => Convert.ToString(r.Cells[0].Value), r => Convert.ToDecimal(Cell(r, "Kapasite dk")));
                Assert.Equal(new[] { "07.01.2030", "08.01.2030", "09.01.2030", "10.01.2030", "11.01.2030" }, days.Keys.ToArray());
                // The closed day shows 0 capacity, the others the default 480.
                Assert.Equal(0m, days["08.01.2030"]); Assert.Equal(480m, days["07.01.2030"]);
                Assert.Equal(new[] { "07.01.2030", "09.01.2030", "10.01.2030", "11.01.2030" }, Named(c.Page, "capacitySlices").Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[0].Value)).ToArray());
                var planned = Row(Named(c.Page, "capacityJobs"), job);
                Assert.Equal(1500m, Convert.ToDecimal(Cell(planned, "Yerleşen dk"))); Assert.Equal("Hedef içinde", Cell(planned, "Hedef riski"));
            });
            Assert.Equal(new[] { "Planın başlangıç ve bitiş tarihleri arasında bir gün seçin." }, status);
        }
    }

    [Fact]
    public void AnOrderIsCancelledAndAnotherCompletedAfterTheirReviews()
    {
        // Two orders, for 5 and for 1 table; the one for 5 cannot be completed from 30 sheets.
        var data = Shop(5, 1); var five = data.ProductionJobs[0].Id; var one = data.ProductionJobs[1].Id;
        using (var c = new Client(data))
        {
            var shown = new List<string>(); var changes = new List<string>(); string kind = null; int width = 0;
            // The order for 5 needs 55 sheets where 30 are in stock: refused before any review, then cancelled after its review.
            c.Answer(d => { Client.Click(d, "Üretimi ve maliyeti kaydet"); Client.Close(d, DialogResult.Cancel); }).Answer(Read(shown))
             .Answer(d => { kind = Client.All(d).OfType<Label>().Single(x => x.Name == "reviewIdentity").Text; width = d.Width; Client.Click(d, "Onayla ve kaydet"); });
            c.Do(() =>
            {
                Nav(c, "Reçeteler ve iş emirleri"); Choose(Grid(c.Page, 1), five); Client.Click(c.Page, "Üretimi tamamla");
                Choose(Grid(c.Page, 1), five); Client.Click(c.Page, "İş emrini iptal et");
                Assert.Equal("İptal", Cell(Row(Grid(c.Page, 1), five), "Durum"));
            });
            Assert.Equal(1, shown.Count); Assert.StartsWith("Üretim tamamlama: İş emri için ayrılmış yeterli malzeme yok", shown[0]);
            // The review names the job it is for.
            Assert.Contains("İş emri: " + five, kind);
            // Once shown, the review keeps to the screen's width.
            Assert.InRange(width, 900, Screen.PrimaryScreen.WorkingArea.Width);
            Assert.True(c.Data.ProductionJobs.Single(x => x.Id == five).Cancelled);
            // The order for 1 with its labour and overhead: the review shows the stock changes, then it is saved.
            c.Answer(d => { Client.Fill(d, "Toplam işçilik maliyeti", 100); Client.Fill(d, "Toplam genel gider payı", 50); Client.Fill(d, "Gerçekleşen çalışma süresi (dakika)", 90); Client.Click(d, "Üretimi ve maliyeti kaydet"); })
             .Answer(d => { changes.AddRange(Named(d, "reviewStocks").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + ":" + Convert.ToDecimal(r.Cells[6].Value).ToString("0.##"))); Client.Click(d, "Onayla ve kaydet"); });
            c.Do(() =>
            {
                Choose(Grid(c.Page, 1), one); Client.Click(c.Page, "Üretimi tamamla");
                Assert.Equal("Tamamlandı", Cell(Row(Grid(c.Page, 1), one), "Durum"));
            });
            // The review lists -2 cables, -11 sheets and +1 table from the seventh column.
            Assert.Equal(new[] { "ST-001:-2", "ST-003:-11", "ST-010:1" }, changes.OrderBy(x => x).ToArray());
            var d0 = c.Data;
            Assert.Equal(1m, d0.Stock("ST-010", "Merkez")); Assert.Equal(40m, d0.Stock("ST-001", "Merkez")); Assert.Equal(19m, d0.Stock("ST-003", "Merkez"));
            var done = d0.ProductionJobs.Single(x => x.Id == one);
            // Material cost for one table: 2 × 10 + 11 × 5 = 75; labour and overhead are kept as
            // entered.
            Assert.Equal(100m, done.LaborCost); Assert.Equal(50m, done.OverheadCost); Assert.Equal(75m, done.MaterialCost);
            Assert.Equal(1m, BusinessData.Load(c.DataFile).Stock("ST-010", "Merkez"));
            // Its output entry cancelled, the completed order is listed as a cancelled production.
            c.Do(() =>
            {
                // Cancelling the output entry directly, then reopening the page, makes the
                // completed job show as "Üretim iptal".
                d0.Cancel(d0.Entries.First(x => x.Group == done.Group && x.Type == "Üretim girişi").Id); Nav(c, "Reçeteler ve iş emirleri");
                Assert.Equal("Üretim iptal", Cell(Row(Grid(c.Page, 1), one), "Durum"));
            });
        }
    }

    [Fact]
    public void ASubcontractOrderIsSentAndReceivedWithItsFee()
    {
        using (var c = new Client(Shop()))
        {
            var shown = new List<string>(); string number = null;
            c.Answer(d =>
            {
                number = ((TextBox)Client.Input(d, "Fason no")).Text;
                Client.Fill(d, "Tedarikçi", "CR-002 | Örnek tedarikçi"); Client.Fill(d, "Toplam mamul miktarı", 2); Client.Fill(d, "Dış işçilik gider hesabı", "770 Gider");
                // A fee limit of 0 would mean no limit was entered, as the label says; 500 is set
                // here.
                Client.Fill(d, "Toplam dış işçilik bedel sınırı (0: girilmedi)", 500); Client.Fill(d, "Sözleşme notu", "Masa fasonu"); Client.Click(d, "Sözleşmeyi kaydet");
            });
            c.Do(() => { Nav(c, "Fason ve dış işçilik"); Client.Click(c.Page, "Yeni fason sözleşmesi"); });
            var order = c.Data.OutsideOrders.Single();
            Assert.Equal(number, order.Number); Assert.Equal("CR-002", order.Supplier); Assert.Equal(2m, order.Qty); Assert.Equal(500m, order.AgreedFee);
            // The planned materials go out: 4 cables and 22 sheets (2 tables, 10 % waste on the sheets).
            c.Do(() => Assert.Equal(new[] { "ST-001:4", "ST-003:22" }, Grid(c.Page).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + ":" + Convert.ToDecimal(Cell(r, "Plan ihtiyaç")).ToString("0.##")).ToArray()));
            // Each planned material is sent with its planned quantity through the shipment window.
            foreach (var send in new[] { Tuple.Create("ST-001", 4m), Tuple.Create("ST-003", 22m) })
            {
                c.Answer(d => { Client.Fill(d, "Miktar", send.Item2); Client.Click(d, "Depo hareketini kaydet"); });
                c.Do(() => { Choose(Grid(c.Page), send.Item1); Client.Click(c.Page, "Seçili malzemeyi sevk et"); });
            }
            c.Do(() => Assert.Equal(22m, Convert.ToDecimal(Cell(Row(Grid(c.Page), "ST-003"), "Firmada kalan"))));
            // Merkez keeps 42 - 4 = 38 cables and 30 - 22 = 8 sheets.
            Assert.Equal(38m, c.Data.Stock("ST-001", "Merkez")); Assert.Equal(8m, c.Data.Stock("ST-003", "Merkez"));
            // The product comes back with its fee; a fee above the agreed limit is refused first.
            c.Answer(d =>
            {
                // The return window defaults to the quantity still due, 2.
                Assert.Equal(2m, ((NumericUpDown)Client.Input(d, "Dönen mamul miktarı")).Value);
                Client.Fill(d, "Bu partinin dış işçilik bedeli / TL", 600); Client.Fill(d, "Tedarikçi belge / açıklama referansı", "İrsaliye 7");
                // The first save with 600 is refused, as Read records below; the second with 300
                // is saved.
                Client.Click(d, "Mamul ve bedeli birlikte kaydet");
                Client.Fill(d, "Bu partinin dış işçilik bedeli / TL", 300); Client.Click(d, "Mamul ve bedeli birlikte kaydet");
            }).Answer(Read(shown));
            c.Do(() =>
            {
                Client.Click(c.Page, "Kısmi / tam mamul dönüşü");
                // The page's summary shows 2 of 2 tables back and a fee of 300,00 TL, in the
                // client's number format.
                Assert.Contains(Client.All(c.Page).OfType<Label>(), x => x.Text.StartsWith("Mamul: 2 / 2 · dış işçilik: 300,00 TL"));
            });
            Assert.Equal(new[] { "İşlem kaydedilmedi: Mamul dönüşü kalan miktarı veya girilmiş sözleşme bedelini aşamaz." }, shown);
            var data = c.Data;
            Assert.Equal(2m, data.Stock("ST-010", "Merkez")); Assert.Equal(2m, data.OutsideReceived(order.Id)); Assert.Equal(300m, data.OutsideFees(order.Id));
            var job = data.ProductionJobs.Single(x => x.OutsideOrder == order.Id);
            Assert.Equal(300m, job.LaborCost);
            var fee = data.Journals.Single(x => x.OutsideBatch == job.Id);
            // The fee journal's first line debits 300 to "770 Gider", and the saved file holds the
            // same fee.
            Assert.Equal("770 Gider", fee.Lines[0].Account); Assert.Equal(300m, fee.Lines[0].TryDebit);
            Assert.Equal(300m, BusinessData.Load(c.DataFile).OutsideFees(order.Id));
            c.Do(() => { Nav(c, "Fason ve dış işçilik"); Assert.Equal("Mamul tamamlandı", Cell(Row(Grid(c.Page), order.Id), "Durum")); });
        }
    }
}
