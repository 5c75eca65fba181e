using System;
using System.Collections.Generic;

public class FixedAssetCard {
    public string Id;
    public string Name;
    public string AssetAccount;
    public string AccumulatedAccount;
    public string ExpenseAccount;
    public string OffsetAccount;
    public string Party;
    public string Center;
    public string AcquisitionVoucher;
    public DateTime Acquired;
    public DateTime StartMonth;
    public decimal Cost;
    public int Months;
    public bool Cancelled;
}
public class LedgerAccount {
    public string Id;
    public string Name;
    public string Class;
}
public class JournalLine {
    public string Account;
    public string Party;
    public string Center;
    public decimal Debit;
    public decimal Credit;
    /// <summary>
    /// Each line is converted and rounded on its own, to 2 places with halves away from zero. For
    /// example, 100 at rate 1.23456 gives 123.456, which becomes 123.46. Summing these rounded
    /// amounts can differ from rounding the summed foreign amount.
    /// </summary>
    public decimal TryDebit => Math.Round(Debit * Rate, 2, MidpointRounding.AwayFromZero);
    public decimal TryCredit => Math.Round(Credit * Rate, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// With the defaults TRY and rate 1, TryDebit and TryCredit equal Debit and Credit rounded to 2
    /// places.
    /// </summary>
    public string Currency = "TRY";
    public decimal Rate = 1m;
}
public class JournalVoucher {
    public string Id;
    public string Number;
    public string Note;
    public string CreatedBy;
    public string CashShift;
    public string Asset;
    public DateTime Date;
    public DateTime CreatedUtc;
    public bool Cancelled;
    public string OutsideOrder;
    public string OutsideBatch;
    public string SupplierReference;
    /// <summary>
    /// Starts at -1, so an unset period can be told apart from period 0.
    /// </summary>
    public int AssetPeriod = -1;
    public System.Collections.Generic.List<JournalLine> Lines = new System.Collections.Generic.List<JournalLine>();
}
public class BookRow {
    public string Source;
    public string Number;
    public string Account;
    public string Party;
    public string Center;
    public string Currency;
    public string Note;
    public DateTime Date;
    public decimal Debit;
    public decimal Credit;
    public decimal NativeDebit;
    public decimal NativeCredit;
    public decimal Rate;
}
public class CartLine {
    public TraceSelection Tracking;
    private string item;
    private decimal qty;
    private decimal price;
    private decimal vatRate;
    private bool taxIncluded;

    public string Item {
        get => item;
        set => item = value;
    }

    public decimal Qty {
        get => qty;
        set => qty = value;
    }

    public decimal Price {
        get => price;
        set => price = value;
    }

    public decimal VatRate {
        get => vatRate;
        set => vatRate = value;
    }

    public bool TaxIncluded {
        get => taxIncluded;
        set => taxIncluded = value;
    }
}
public class CartDraft {
    private string id;
    private DateTime date;
    private decimal discount;
    /// <summary>
    /// No list is created here, so Lines stays null until it is assigned.
    /// </summary>
    private System.Collections.Generic.List<CartLine> lines;

    public string Id {
        get => id;
        set => id = value;
    }

    public DateTime Date {
        get => date;
        set => date = value;
    }

    public decimal Discount {
        get => discount;
        set => discount = value;
    }

    public System.Collections.Generic.List<CartLine> Lines {
        get => lines;
        set => lines = value;
    }
}
