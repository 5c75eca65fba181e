using System;
using System.Drawing.Printing;
using System.Linq;
using System.Text;

/// <summary>
/// A saved label layout in millimetres and points. The defaults match the label screen's own
/// starting values, so a template that only sets Name, Width and Height is still complete.
/// </summary>
public sealed class ProductLabelTemplate
{
    public static readonly string[] BarcodeTypes = { "Otomatik", "EAN-13", "EAN-8", "Code 128" };
    public string Name;
    public decimal Width = 50, Height = 30, Margin = 2, FontSize = 9;
    public string BarcodeType = "Otomatik";
    public string Printer = "";
    public bool ShowBusiness, ShowName = true, ShowPrice = true, ShowBarcode = true, ShowCode = true;
    /// <summary>
    /// The limits are those of the label screen's number boxes, so a stored template that passes
    /// here can always be loaded back into the form.
    /// </summary>
    public void Validate()
    {
        if (Width < 20 || Width > 200 || Height < 15 || Height > 200) throw new ArgumentException("Etiket eni 20–200 mm, boyu 15–200 mm olmalı.");
        if (Margin < 0 || Margin > 10 || Width - 2 * Margin <= 0 || Height - 2 * Margin <= 0) throw new ArgumentException("Kenar boşluğu 0–10 mm olmalı ve etiketin içinde yer bırakmalı.");
        if (FontSize < 6 || FontSize > 24) throw new ArgumentException("Yazı boyutu 6–24 punto olmalı.");
        if (Array.IndexOf(BarcodeTypes, BarcodeType) < 0) throw new ArgumentException("Barkod biçimi seçin: " + string.Join(", ", BarcodeTypes) + ".");
    }
    /// <summary>
    /// A custom paper of the label size, used when the driver has no matching size. PaperSize
    /// counts in hundredths of an inch.
    /// </summary>
    public PaperSize Paper()
    {
        return new PaperSize("Etiket " + Width + " x " + Height + " mm", (int)Math.Round(Width / 25.4m * 100), (int)Math.Round(Height / 25.4m * 100));
    }
}

public sealed class ProductLabelContent
{
    public string Business;
    public string Name;
    public string Barcode;
    public decimal Price;
    public string Unit;
}

/// <summary>
/// Turns a barcode into its module pattern: one character per module, '1' for a bar and '0' for a
/// space, without quiet zones (the label margin leaves the white space around it).
/// </summary>
public static class ProductLabelBarcode
{
    // EAN digit sets: L (odd parity, left half), G (even parity, left half) is R reversed, and R
    // (right half) is L inverted.
    static readonly string[] L = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    // For EAN-13 the first digit is not drawn; it picks which of the next six digits use G.
    static readonly string[] Parity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };
    // Code 128 symbols 0–106 as bar/space widths starting with a bar; 103–105 are the starts A,
    // B and C and 106 is the stop with its closing bar.
    static readonly string[] Code128 = {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112" };

    /// <summary>
    /// "Otomatik" draws EAN-13 or EAN-8 when the code is a valid one of those, and Code 128 for
    /// anything else. A chosen EAN type needs the full code with a correct check digit, because the
    /// number printed under the bars is the stored barcode as it is.
    /// </summary>
    public static string Encode(string code, string type)
    {
        if (string.IsNullOrEmpty(code)) throw new ArgumentException("Ürünün barkodu yok. Barkodu girin veya barkod çizgilerini kapatın.");
        if (type == null || type == "Otomatik") type = ValidEan(code, 13) ? "EAN-13" : ValidEan(code, 8) ? "EAN-8" : "Code 128";
        switch (type)
        {
            case "EAN-13": case "EAN-8":
                int length = type == "EAN-13" ? 13 : 8;
                if (code.Length != length || !code.All(c => c >= '0' && c <= '9')) throw new ArgumentException(type + " barkodu " + length + " rakam olmalı: " + code);
                if (!ValidEan(code, length)) throw new ArgumentException(type + " kontrol basamağı hatalı: " + code);
                return Ean(code);
            case "Code 128": return Code128Pattern(code);
            default: throw new ArgumentException("Desteklenmeyen barkod biçimi: " + type);
        }
    }

    /// <summary>
    /// The check digit weights the data digits 3,1,3,… from the right, for EAN-13 and EAN-8 alike.
    /// </summary>
    static bool ValidEan(string code, int length)
    {
        if (code.Length != length || !code.All(c => c >= '0' && c <= '9')) return false;
        int sum = 0;
        for (int i = 0; i < length - 1; i++) sum += (code[length - 2 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10 == code[length - 1] - '0';
    }

    /// <summary>
    /// Start guard 101, the left half, centre guard 01010, the right half in R, end guard 101:
    /// 95 modules for EAN-13 and 67 for EAN-8.
    /// </summary>
    static string Ean(string code)
    {
        bool ean13 = code.Length == 13;
        string digits = ean13 ? code.Substring(1) : code, parity = ean13 ? Parity[code[0] - '0'] : "LLLL";
        int half = digits.Length / 2;
        var s = new StringBuilder("101");
        for (int i = 0; i < half; i++)
        {
            var l = L[digits[i] - '0'];
            s.Append(parity[i] == 'L' ? l : new string(Invert(l).Reverse().ToArray()));
        }
        s.Append("01010");
        for (int i = half; i < digits.Length; i++) s.Append(Invert(L[digits[i] - '0']));
        return s.Append("101").ToString();
    }
    static string Invert(string bits) { return new string(bits.Select(c => c == '1' ? '0' : '1').ToArray()); }

    /// <summary>
    /// All-digit codes of four or more digits use set C (two digits per symbol) and switch to set B
    /// for an odd last digit; everything else is set B, which holds printable ASCII 32–126.
    /// </summary>
    static string Code128Pattern(string code)
    {
        if (code.Any(c => c < 32 || c > 126)) throw new ArgumentException("Code 128 barkodunda Türkçe harf veya denetim karakteri olamaz: " + code);
        var values = new System.Collections.Generic.List<int>();
        if (code.Length >= 4 && code.All(c => c >= '0' && c <= '9'))
        {
            values.Add(105);
            int i = 0;
            for (; i + 1 < code.Length; i += 2) values.Add((code[i] - '0') * 10 + code[i + 1] - '0');
            // 100 is "Code B" in set C.
            if (i < code.Length) { values.Add(100); values.Add(code[i] - 32); }
        }
        else
        {
            values.Add(104);
            foreach (var c in code) values.Add(c - 32);
        }
        // The check symbol is the start value plus each symbol value times its position, mod 103.
        int check = values[0];
        for (int i = 1; i < values.Count; i++) check += values[i] * i;
        values.Add(check % 103);
        values.Add(106);
        var s = new StringBuilder();
        foreach (var v in values)
        {
            var widths = Code128[v];
            for (int i = 0; i < widths.Length; i++) s.Append(i % 2 == 0 ? '1' : '0', widths[i] - '0');
        }
        return s.ToString();
    }
}
