using System;
using System.Collections.Generic;
using System.Linq;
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
        recipe = d.CreateRecipe("Masa", "ST-010", 1, new List<RecipeLine> {
            new RecipeLine { Item = "ST-001", Qty = 2, UnitCost = 10 },
            new RecipeLine { Item = "ST-003", Qty = 10, WastePercent = 10, UnitCost = 5 } });
        d.PublishRecipe(recipe.Id);
        d.Validate();
        return d;
    }

    static void Buy(BusinessData d, string item, decimal qty)
    {
        d.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Alış", Date = DateTime.Now, Party = "Örnek tedarikçi", Item = item, Qty = qty, Price = 5, To = "Merkez" });
    }

    // As CommitProductionReview applies a reviewed completion to the live data.
    static void Commit(BusinessData d, ProductionReview review)
    {
        Assert.True(review.Matches(d));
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
        Assert.Throws<ArgumentException>(() => d.PlanProduction(first.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null));
        d.PublishRecipe(first.Id);
        Assert.Throws<ArgumentException>(() => d.PublishRecipe(first.Id));
        Assert.Equal(2, d.CreateRecipe("Masa", "ST-010", 1, lines).Version);
        Assert.Throws<ArgumentException>(() => d.CreateRecipe("Masa", "ST-010", 1, new List<RecipeLine> { new RecipeLine { Item = "ST-010", Qty = 1 } }));
        Assert.Throws<ArgumentException>(() => d.CreateRecipe("Masa", "ST-010", 1, new List<RecipeLine> { new RecipeLine { Item = "ST-001", Qty = 0 } }));
    }

    [Fact]
    public void WorkOrderForFiveShowsTheMaterialThatIsShort()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var job = d.PlanProduction(recipe.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        d.Validate();
        var needs = d.MaterialPlan(job.Id);
        var cable = needs.Single(x => x.Item == "ST-001");
        var paper = needs.Single(x => x.Item == "ST-003");
        Assert.Equal(10m, cable.Required);
        Assert.Equal(0m, cable.Shortage);
        Assert.Equal(50m, paper.Normal);
        Assert.Equal(5m, paper.Waste);
        Assert.Equal(30m, paper.OnHand);
        Assert.Equal(25m, paper.Shortage);
        Assert.Equal(275m, paper.Value);
        Assert.Throws<ArgumentException>(() => d.PlanProduction(recipe.Id, 0, "Merkez", "Merkez", DateTime.Today, "Montaj", null));
        Assert.Throws<ArgumentException>(() => d.CompleteProduction(job.Id, DateTime.Now, 0, 0, 0));
    }

    [Fact]
    public void PurchaseDraftIsMadeFromTheShortMaterial()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var job = d.PlanProduction(recipe.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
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
        BusinessData.ValidateMaterialRequestChanges(before, d);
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
        request.JobMinutes[job.Id] = 1500;
        request.Overrides.Add(new CapacityOverride { Center = "Montaj", Day = "2030-01-08", Minutes = 0 });
        var report = d.PlanCapacity(request);
        Assert.Equal(5, report.Days.Count);
        Assert.Equal(0m, report.Days.Single(x => x.Day == "2030-01-08").Capacity);
        Assert.Equal(new[] { "2030-01-07", "2030-01-09", "2030-01-10", "2030-01-11" }, report.Slices.Select(x => x.Day).ToArray());
        Assert.Equal(60m, report.Slices.Last().Minutes);
        var planned = Assert.Single(report.Jobs);
        Assert.Equal("Masa (örnek)", planned.Product);
        Assert.Equal(1500m, planned.Scheduled);
        Assert.False(planned.Late);
        request.Overrides.Add(new CapacityOverride { Center = "Montaj", Day = "2030-01-12", Minutes = 0 });
        Assert.Throws<ArgumentException>(() => d.PlanCapacity(request));
        request.Overrides.RemoveAt(1);
        request.JobMinutes["yok"] = 10;
        Assert.Throws<ArgumentException>(() => d.PlanCapacity(request));
    }

    [Fact]
    public void CompletingAnOrderRaisesTheProductAndLowersTheMaterials()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var job = d.PlanProduction(recipe.Id, 5, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        Buy(d, "ST-003", 30);
        var review = ProductionReview.Complete(d, job.Id, DateTime.Now, 100, 50, 90, null);
        Assert.False(review.Cancellation);
        Assert.Equal(0m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(5m, review.Stocks.Single(x => x.Item == "ST-010").Delta);
        Assert.Equal(-55m, review.Stocks.Single(x => x.Item == "ST-003").Delta);
        Commit(d, review);
        Assert.Equal(5m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(32m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(5m, d.Stock("ST-003", "Merkez"));
        var done = d.ProductionJobs.Single(x => x.Id == job.Id);
        Assert.Equal(375m, done.MaterialCost);
        Assert.Equal(105m, d.ProductionUnitCost(done));
        Assert.Throws<ArgumentException>(() => d.CompleteProduction(job.Id, DateTime.Now, 0, 0, 0));
    }

    [Fact]
    public void AnotherOrderIsCancelledAndACompletedOneIsReversed()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var open = d.PlanProduction(recipe.Id, 1, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        var review = ProductionReview.Cancel(d, open.Id);
        Assert.True(review.Cancellation);
        Assert.Empty(review.Stocks);
        d.CancelProduction(open.Id);
        d.Validate();
        Assert.True(d.ProductionJobs.Single(x => x.Id == open.Id).Cancelled);
        Assert.Throws<ArgumentException>(() => d.CancelProduction(open.Id));
        var made = d.PlanProduction(recipe.Id, 1, "Merkez", "Merkez", DateTime.Today, "Montaj", null);
        Commit(d, ProductionReview.Complete(d, made.Id, DateTime.Now, 0, 0, 0, null));
        Assert.Equal(1m, d.Stock("ST-010", "Merkez"));
        d.CancelProduction(made.Id);
        d.Validate();
        Assert.Equal(0m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(42m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(30m, d.Stock("ST-003", "Merkez"));
    }

    [Fact]
    public void SubcontractOrderSentAndReceivedWithAFee()
    {
        ProductRecipe recipe; var d = Shop(out recipe);
        var order = d.CreateOutsideOrder("FSN-1", "CR-002", recipe.Id, 2, "Merkez", "Merkez", "770 Gider", null, 500, null, "Masa fasonu");
        d.Validate();
        Assert.Contains(d.Warehouses, x => x.Id == order.WorkDepot);
        var planned = d.OutsideMaterials(order.Id);
        Assert.Equal(4m, planned.Single(x => x.Item == "ST-001").Planned);
        Assert.Equal(22m, planned.Single(x => x.Item == "ST-003").Planned);
        d.SendOutsideMaterial(order.Id, "ST-001", 4, DateTime.Now, null, false);
        d.SendOutsideMaterial(order.Id, "ST-003", 22, DateTime.Now, null, false);
        d.Validate();
        Assert.Equal(38m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(22m, d.OutsideMaterials(order.Id).Single(x => x.Item == "ST-003").AtVendor);
        Assert.Throws<ArgumentException>(() => d.SendOutsideMaterial(order.Id, "ST-002", 1, DateTime.Now, null, false));
        Assert.Throws<ArgumentException>(() => d.ReceiveOutside(order.Id, 2, DateTime.Now, 600, "İrsaliye 7", null));
        var job = d.ReceiveOutside(order.Id, 2, DateTime.Now, 300, "İrsaliye 7", null);
        d.Validate();
        Assert.Equal(2m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(0m, d.Stock("ST-003", order.WorkDepot));
        Assert.Equal(2m, d.OutsideReceived(order.Id));
        Assert.Equal(300m, d.OutsideFees(order.Id));
        Assert.Equal(300m, job.LaborCost);
        var fee = d.Journals.Single(x => x.OutsideBatch == job.Id);
        Assert.Equal("770 Gider", fee.Lines[0].Account);
        Assert.Equal(300m, fee.Lines[1].Credit);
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
        Assert.Throws<ArgumentException>(() => d.CancelProduction(job.Id));
        d.CancelOutsideReceipt(job.Id);
        d.Validate();
        Assert.Equal(0m, d.Stock("ST-010", "Merkez"));
        Assert.Equal(0m, d.OutsideFees(order.Id));
        Assert.Equal(11m, d.Stock("ST-003", order.WorkDepot));
        Assert.Throws<ArgumentException>(() => d.CancelOutsideReceipt(job.Id));
        d.SendOutsideMaterial(order.Id, "ST-003", 11, DateTime.Now, null, true);
        d.Validate();
        Assert.Equal(30m, d.Stock("ST-003", "Merkez"));
        var unused = d.CreateOutsideOrder("FSN-3", "CR-002", recipe.Id, 1, "Merkez", "Merkez", "770 Gider", null, 0, null, null);
        d.CancelOutsideOrder(unused.Id);
        d.Validate();
        Assert.True(d.OutsideOrders.Single(x => x.Id == unused.Id).Cancelled);
        Assert.Throws<ArgumentException>(() => d.CancelOutsideOrder(unused.Id));
        Assert.Throws<ArgumentException>(() => d.SendOutsideMaterial(unused.Id, "ST-001", 1, DateTime.Now, null, false));
    }
}
