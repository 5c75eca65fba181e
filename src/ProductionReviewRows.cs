public sealed class ProductionReviewMovement
{
    public string Kind,Item,Name,Unit,From,To,Trace;
    public decimal Qty;
}
public sealed class ProductionReviewStock
{
    public string Item,Name,Unit,Depot;
    public decimal Before,After;
    /// <summary>
    /// Positive means stock increases in that depot.
    /// </summary>
    public decimal Delta{get{return After-Before;}}
}
