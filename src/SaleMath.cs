using System;

public static class SaleMath
{
    public static decimal Total(decimal subtotal, decimal discount)
    {
        // The discount is a percentage from 0 to 100; a negative subtotal or discount is rejected.
        if (subtotal < 0 || discount < 0 || discount > 100) throw new ArgumentException();
        // The subtotal is rounded first and the discount is rounded separately, e.g. 10.005
        // becomes 10.01, and a 15% discount of 1.5015 becomes 1.50, giving 8.51.
        subtotal = Math.Round(subtotal, 2, MidpointRounding.AwayFromZero);
        return subtotal - Math.Round(subtotal * discount / 100, 2, MidpointRounding.AwayFromZero);
    }
    public static decimal Change(decimal due, decimal paid)
    {
        // A short payment throws instead of returning negative change; an exact payment gives
        // zero.
        if (paid < due) throw new ArgumentException("Ödeme yetersiz.");
        return paid - due;
    }
}
class Product
{
    public string Id, Code, Name;
    public decimal Price;
    public decimal VatRate;
    public bool TaxIncluded;
    public decimal Stock;
    public Product(string c, string n, decimal p, decimal s) { Code = c; Name = n; Price = p; Stock = s; }
}
class BasketRow { public Product Product; public TraceSelection Tracking; public decimal Qty; }
