using System.Collections.Generic;

public class ScaleBarcodeRule
{
    public string Prefix;
    public string Name;
    /// <summary>
    /// Defaults to 100 when a rule sets no divisor.
    /// </summary>
    public int Divisor = 100;
    public Dictionary<string, string> Products = new Dictionary<string, string>();
}
