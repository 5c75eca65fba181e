using System;
using System.Collections.Generic;

/// <summary>
/// One recorded movement of BusinessData.Entries: sale, purchase, payment, stock move, return,
/// production or advance line. Debit and Credit hold the account codes the movement posts to.
/// </summary>
public class Entry
{
    public string Id, Group, Type, Party, Item, Material, From, To, Note, CancelReason, Currency, Actor, Reversal, Debit, Credit;
    public string FinanceAccount, CashAccount, BankAccount, AdvanceOf, SettlementDocument, SettledEntry, SettlementId, ReturnOf, Document, DocumentNo, Reference, CashShift;
    public string ProductionJob, Production, OutsideOrder, OutsideKind, OutsideBatch, OrderId, OrderLineId, ServiceId, ServiceQuoteId, Target;
    public DateTime Date, CreatedUtc;
    public decimal Qty, Price, Discount, VatRate, Amount, NetAmount, VatAmount, MaterialQty, JournalDelta;
    public bool TaxIncluded, Cancelled, IsServisAvans;
    public TraceSelection Tracking, MaterialTracking;
}
/// <summary>A priced line of a plan or document; Total and Tax follow TaxMath.</summary>
public class DocumentLine
{
    public string Item, Unit;
    public decimal Qty, Price, Discount, VatRate;
    public bool TaxIncluded;
    public TraceSelection Tracking;
    public TaxResult Tax { get { return TaxMath.Calculate(Price * Qty, Discount, VatRate, TaxIncluded); } }
    public decimal Total { get { return Tax.Gross; } }
}
public class BranchCard { public string Id, Name; }
/// <summary>Kind is "Normal" or "Fason"; RouteStep names the production step the depot serves.</summary>
public class WarehouseCard { public string Id, Code, Name, Branch, Kind = "Normal", RouteStep; public bool TradeEnabled = true; }
/// <summary>Kind is "Kasa", "Banka" or "POS"; Id is the ledger code the card posts to.</summary>
public class FinanceCard { public string Id, Code, Name, Kind, Detail; }
public class CashShift
{
    public string Id, Name, CashAccount, Owner, Source;
    public decimal Opening, Expected, Counted;
    public bool Closed;
    public DateTime OpenUtc, CloseUtc;
}
public class DocumentHistoryEvent { public string Id, Source, Kind, Actor, Detail; public DateTime Date; public decimal Amount, AppliedToDocument; public bool Cancelled; }
public class DocumentHistoryResult
{
    public string Key, Number, Kind, Party, PartyName;
    public DateTime Date;
    public decimal OriginalGross, ActiveGross, Returned, Refunded, Allocated, Open;
    public bool Cancelled;
    public List<DocumentHistoryEvent> Events = new List<DocumentHistoryEvent>();
    public static DateTime Local(DateTime value) { return value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value; }
}
public class DailyCashAccount
{
    public string Id, Name, ShiftName;
    public decimal Opening, In, Out, Balance;
    public decimal? ShiftExpected, Counted, Difference;
    public bool ShiftClosed;
}
public class DailyOverviewReport
{
    public string Business;
    public DateTime Day, CalculatedUtc;
    public decimal Sales, Returns, NetSales, OtherIncome, Expenses, Credit, AdvanceApplied, EarlierFunds, CashSales, CardSales, UnlinkedReceipts, OlderDebtReceipts;
    public decimal CashIn, CashOut, CashOpening, CashBalance, BankBalance, PosBalance, RefundCash;
    public List<DailyCashAccount> CashAccounts = new List<DailyCashAccount>();
    public List<string> Notes = new List<string>();
}
/// <summary>A sheet read for import: the header row and the data rows as text.</summary>
public class ImportTable { public string[] Headers = new string[0]; public List<string[]> Rows = new List<string[]>(); }
/// <summary>One row of a CSV report export.</summary>
public class ReportRow { public DateTime Date; public string Kind, Number, Party, Item, Unit, Status; public decimal Quantity, Price, Total; }
