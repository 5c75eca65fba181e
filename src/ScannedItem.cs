public class ScannedItem
{
    public string Item;
    public decimal Qty;
    /// <summary>
    /// Marks a quantity that came from the barcode itself.
    /// </summary>
    public bool Encoded;
}
