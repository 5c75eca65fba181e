public class OutsideOrder
{
    public string Id,Number,Supplier,Recipe,SourceDepot,WorkDepot,TargetDepot,ExpenseAccount,Center,SalesOrder,Note,CreatedBy;
    public decimal Qty,AgreedFee;
    public System.DateTime CreatedUtc;
    public bool Cancelled;
}
public class OutsideMaterial
{
    public string Item;
    /// <summary>
    /// Per-item quantities for an outsourced order, from planned through the amounts sent, returned
    /// and used.
    /// </summary>
    public decimal Planned,Sent,Returned,Used,AtVendor,Suggested;
}
