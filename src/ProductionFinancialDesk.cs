using System;
using System.Collections.Generic;

public class ProductionJob
{
    public string OutsideOrder,Id,Recipe,Order,From,To,Center,Group,CreatedBy;
    public DateTime CreatedUtc,Due;
    public decimal Qty,LaborCost,OverheadCost,MaterialCost,Minutes;
    public bool Cancelled;
    /// <summary>
    /// Trace selections keyed by string, held with the job.
    /// </summary>
    public Dictionary<string,TraceSelection> TraceChoices=new Dictionary<string,TraceSelection>();
}
public class PartyLedgerRow{public Entry Entry;public decimal Debit,Credit,Balance;}
public class PartyLedgerResult
{
    /// <summary>
    /// Closing is expected to follow from opening plus debit minus credit.
    /// </summary>
    public decimal Opening,Debit,Credit,Closing;
    public List<PartyLedgerRow> Rows=new List<PartyLedgerRow>();
}
public class PeriodLockEvent
{
    public string Id,Action,Reason,Actor;
    public DateTime Through,Utc;
}
