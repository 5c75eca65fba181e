using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>
/// Connection settings of the live scale, kept per terminal and user under "live-scale:v1". The
/// defaults are the usual 9600 8-N-1 serial line and the ST profile.
/// </summary>
public sealed class LiveScaleSettings
{
    public string Transport = "COM";
    public string Port = "";
    public string Address = "";
    public int TcpPort = 4001;
    public int Baud = 9600;
    public int DataBits = 8;
    public string Parity = "None";
    public string StopBits = "One";
    public string Profile = "ST";
    public bool AutoConnect;
    /// <summary>
    /// Only the fields of the chosen transport are checked; the values allowed are those the scale
    /// dialog offers, and Parity and StopBits are the enum names LiveScaleConnection parses.
    /// </summary>
    public void Validate()
    {
        if (Profile != "ST" && Profile != "SICS") throw new ArgumentException("Veri profili ST veya SICS olmalı.");
        if (Transport == "COM")
        {
            if (string.IsNullOrWhiteSpace(Port)) throw new ArgumentException("COM portu seçin. Port yoksa USB sanal COM sürücüsünü kontrol edin.");
            if (Array.IndexOf(new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }, Baud) < 0) throw new ArgumentException("Baud hızı listeden seçilmeli.");
            if (DataBits != 7 && DataBits != 8) throw new ArgumentException("Veri biti 7 veya 8 olmalı.");
            if (Parity != "None" && Parity != "Even" && Parity != "Odd") throw new ArgumentException("Parite None, Even veya Odd olmalı.");
            if (StopBits != "One" && StopBits != "Two") throw new ArgumentException("Dur biti One veya Two olmalı.");
        }
        else if (Transport == "TCP")
        {
            IPAddress ip;
            if (string.IsNullOrWhiteSpace(Address) || !IPAddress.TryParse(Address, out ip)) throw new ArgumentException("Terazinin IP adresini girin (ör. 192.168.1.50).");
            if (TcpPort < 1 || TcpPort > 65535) throw new ArgumentException("TCP portu 1–65535 arasında olmalı.");
        }
        else throw new ArgumentException("Bağlantı türü COM veya TCP olmalı.");
    }
}

/// <summary>
/// One parsed line from the scale. Timestamp is a Stopwatch tick count, taken when the line was
/// parsed, so the connection can tell a fresh reading from a stale one.
/// </summary>
public sealed class LiveScaleReading
{
    public decimal Value;
    public string Unit;
    public bool Stable;
    public long Timestamp;
    public string Raw;
    /// <summary>
    /// Converts the weight to the item's unit (kg or gram). The result is not rounded: a zero or
    /// negative weight, or one with more than two decimals in that unit, is refused.
    /// </summary>
    public decimal Quantity(string itemUnit)
    {
        var u = (itemUnit ?? "").Trim().ToLowerInvariant();
        decimal kg = Unit == "g" ? Value / 1000 : Value, q;
        if (u == "kg" || u == "kilogram" || u == "kilo") q = kg;
        else if (u == "g" || u == "gr" || u == "gram") q = kg * 1000;
        else throw new ArgumentException("Ürünün birimi kg veya gram değil; terazi miktarı uygulanamaz.");
        if (q <= 0) throw new ArgumentException("Terazide sıfır veya eksi ağırlık var.");
        if (q != Math.Round(q, 2)) throw new ArgumentException(q.ToString("0.######", CultureInfo.InvariantCulture) + " " + itemUnit + " iki ondalığı aşıyor; yuvarlanmadan uygulanamaz.");
        return q;
    }
}

/// <summary>
/// Parses one line of the scale's continuous output. Any line that is not a weight in the chosen
/// profile throws ArgumentException, which the connection treats as a bad line.
/// </summary>
public static class LiveScaleParser
{
    // ST: "ST,GS,+  1.234kg". ST is stable and US unstable; GS is gross and NT net weight. The
    // sign is optional and may be followed by padding spaces or leading zeros.
    static readonly Regex St = new Regex(@"^(ST|US),(GS|NT),\s*([+-]?)\s*(\d+(?:\.\d*)?|\.\d+)\s*(kg|g)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // SICS: "S S      1.234 kg". The second letter is S for stable and D for dynamic (moving).
    static readonly Regex Sics = new Regex(@"^\s*S\s+([SD])\s+([+-]?)\s*(\d+(?:\.\d*)?|\.\d+)\s*(kg|g)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static LiveScaleReading Parse(string line, string profile)
    {
        if (string.IsNullOrWhiteSpace(line)) throw new ArgumentException("Terazi boş satır gönderdi.");
        string status, sign, number, unit; bool stable;
        if (profile == "ST")
        {
            var m = St.Match(line);
            if (!m.Success)
            {
                if (line.StartsWith("OL", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Terazi aşırı yük bildiriyor (OL).");
                throw new ArgumentException("ST biçiminde ağırlık satırı değil: " + line);
            }
            status = m.Groups[1].Value.ToUpperInvariant(); sign = m.Groups[3].Value; number = m.Groups[4].Value; unit = m.Groups[5].Value;
            stable = status == "ST";
        }
        else if (profile == "SICS")
        {
            var m = Sics.Match(line);
            if (!m.Success)
            {
                // Error answers: "S I" the scale cannot give a weight now, "S +" overload,
                // "S -" underload.
                var t = line.Trim().ToUpperInvariant();
                if (t == "S I") throw new ArgumentException("Terazi şu an ağırlık veremiyor (S I).");
                if (t == "S +") throw new ArgumentException("Terazi aşırı yük bildiriyor (S +).");
                if (t == "S -") throw new ArgumentException("Terazi eksik yük bildiriyor (S -).");
                throw new ArgumentException("SICS biçiminde ağırlık satırı değil: " + line);
            }
            sign = m.Groups[2].Value; number = m.Groups[3].Value; unit = m.Groups[4].Value;
            stable = m.Groups[1].Value.ToUpperInvariant() == "S";
        }
        else throw new ArgumentException("Bilinmeyen terazi profili: " + profile);
        decimal value = decimal.Parse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        return new LiveScaleReading { Value = sign == "-" ? -value : value, Unit = unit.ToLowerInvariant(), Stable = stable, Timestamp = Stopwatch.GetTimestamp(), Raw = line };
    }
}
