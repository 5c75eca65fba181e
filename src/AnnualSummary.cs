using System;
using System.Collections.Generic;

/// <summary>
/// One stock line for the yearly summary and zakat estimate; Include lets a line be left out of the
/// valuation without deleting it.
/// </summary>
public sealed class AnnualStock
{
    public string Item;
    public string Name;
    public decimal Quantity;
    public decimal UnitPrice;
    public bool Include = true;
}

public sealed class AnnualSummary
{
    public string Business;
    public DateTime GeneratedUtc;
    public int Year;
    public DateTime Through;
    public DateTime ValuationDay;
    public bool Partial;
    public decimal Sales;
    public decimal Returns;
    public decimal Purchases;
    public decimal PurchaseReturns;
    public decimal Income;
    public decimal Expense;
    public decimal RecordedDifference;
    public decimal MoneyIn;
    public decimal MoneyOut;
    public decimal Cash;
    public decimal Bank;
    public decimal Pos;
    public decimal Receivables;
    public decimal TradeDebts;
    public decimal AdditionalCost;
    public bool CostsReviewed;
    /// <summary>
    /// Nullable so a missing profit figure stays distinct from a profit of zero.
    /// </summary>
    public decimal? ProfitEstimate;
    public List<AnnualStock> Stocks = new List<AnnualStock>();
    public List<string> Warnings = new List<string>();
}

/// <summary>
/// Inputs to the zakat estimate. OwnershipPercent and RatePercent are percentages, so 100 means the
/// whole base and 2.5 means 2.5 per cent.
/// </summary>
public sealed class ZakatOptions
{
    public decimal GoldGramPrice;
    public decimal PersonalAssets;
    public decimal PersonalDebts;
    public decimal OwnershipPercent = 100m;
    public decimal RatePercent = 2.5m;
    public decimal EligibleDebts;
    public decimal ExcludedReceivables;
    public bool Reviewed;
    public List<AnnualStock> Stocks;
    public bool LunarYearCompleted;
}

public sealed class ZakatEstimate
{
    public decimal StockValue;
    public decimal Assets;
    public decimal Debts;
    public decimal Base;
    public decimal OwnedBase;
    public decimal Nisab;
    public decimal RatePercent;
    public decimal OwnershipPercent;
    public decimal PersonalAssets;
    public decimal PersonalDebts;
    public decimal ExcludedReceivables;
    public decimal GoldGramPrice;
    public List<AnnualStock> Stocks;
    /// <summary>
    /// Nullable so an estimate can be returned with no amount, with Status giving the reason.
    /// </summary>
    public decimal? Amount;
    public string Status;
}
