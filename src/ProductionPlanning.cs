using System;
using System.Collections.Generic;

public class RecipeLine { public string Item; public decimal Qty, WastePercent, UnitCost; }
public class ProductRecipe
{
    /// <summary>
    /// Version and Published allow several versions of a recipe to coexist.
    /// </summary>
    public string Id, Name, Product, ShopRoute; public int Version;
    public decimal BaseQty;
    public bool Published;
    public List<RecipeLine> Lines=new List<RecipeLine>();
}
/// <summary>
/// Shortage is compared against Available, which is what remains of on-hand stock after other
/// reservations.
/// </summary>
public class MaterialRequirement { public string Item; public decimal Normal, Waste, Required, OnHand, OtherReserved, Available, Shortage, Value; }
