using System;

/// <summary>
/// MFA enrolment that is still waiting: its secret, expiry time and count of wrong codes.
/// </summary>
internal class PendingMfa
{
    public byte[] Secret;
    public DateTime Expires;
    public int Failures;
}
public class MultiLevelMaterialRow
{
    public string Item, Name, Unit, Recipe;
    public int Level, RecipeVersion;
    public bool Root;
    /// <summary>
    /// Quantities for one row of the plan. Level gives its depth in the bill of materials, and Root
    /// marks the top product.
    /// </summary>
    public decimal Normal, Waste, Required, OnHand, Blocked, OtherReserved, Available, UseStock, Produce, Purchase;
}
public class MultiLevelMaterialPlan
{
    public string Job, Product, Depot, Fingerprint;
    public long Revision;
    public DateTime Due;
    public System.Collections.Generic.List<MultiLevelMaterialRow> Rows = new System.Collections.Generic.List<MultiLevelMaterialRow>();
}
public class MaterialPlanningPageReference
{
    public string Job;
}
