using System;
using System.Linq;
using System.Text;

public partial class BusinessData
{
    /// <summary>
    /// The scale barcode rules and their product mappings as a ';' separated table (Excel in
    /// Turkish reads it so); a rule with no mapping is one row with empty product columns.
    /// </summary>
    public string ScaleBarcodeCsv()
    {
        Func<object, string> cell = v => { var t = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""; return t.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t; };
        var s = new StringBuilder("Önek;Ad;Miktar böleni;Ürün kodu;Stok kodu;Ürün\r\n");
        foreach (var r in ScaleRules.OrderBy(x => x.Prefix, StringComparer.Ordinal))
        {
            if (r.Products.Count == 0) { s.Append(string.Join(";", new object[] { r.Prefix, r.Name, r.Divisor, "", "", "" }.Select(cell))).Append("\r\n"); continue; }
            foreach (var x in r.Products.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                var item = Items.FirstOrDefault(i => i.Id == x.Value);
                s.Append(string.Join(";", new object[] { r.Prefix, r.Name, r.Divisor, x.Key, x.Value, item == null ? "" : item.Name }.Select(cell))).Append("\r\n");
            }
        }
        return s.ToString();
    }
}
