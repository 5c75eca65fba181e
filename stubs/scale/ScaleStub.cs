// SysaNix live scale STAND-IN, for tests and trials on one machine. It is NOT a real scale.
//
// A real Ethernet scale sends its weight on its own as a continuous ASCII stream. This small
// program listens on 127.0.0.1 and sends each client the same kind of lines in the profile the
// live scale dialog offers (LiveScaleParser):
//   ST   "US,GS,+  0.750kg" while the weight changes, then "ST,GS,+  1.250kg" once it is stable
//   SICS "S D      0.750 kg" while the weight changes, then "S S      1.250 kg"
// For about two seconds the load settles towards the weight (unstable lines), then the stable
// weight is repeated five times a second until the client disconnects. Nothing sent to it is read.
//
// Build: mcs -out:ScaleStub.exe ScaleStub.cs
// Start: mono ScaleStub.exe [--port 4001] [--profile ST|SICS] [--weight 1.250] [--unit kg|g]
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class ScaleStub
{
    static string Line(string profile, bool stable, decimal value, string unit)
    {
        string number = value.ToString(unit == "g" ? "0" : "0.000", CultureInfo.InvariantCulture);
        return profile == "SICS"
            ? "S " + (stable ? "S" : "D") + " " + number.PadLeft(10) + " " + unit
            : (stable ? "ST" : "US") + ",GS,+" + number.PadLeft(8) + unit;
    }

    static void Serve(TcpClient client, string profile, decimal weight, string unit)
    {
        try
        {
            using (client)
            using (var stream = client.GetStream())
            {
                Action<string> send = text => { var bytes = Encoding.ASCII.GetBytes(text + "\r\n"); stream.Write(bytes, 0, bytes.Length); };
                foreach (var part in new[] { .3m, .6m, .8m, .9m, .95m, .98m, 1.02m, .99m, 1.01m, 1m })
                {
                    send(Line(profile, false, Math.Round(weight * part, unit == "g" ? 0 : 3), unit));
                    Thread.Sleep(200);
                }
                while (true) { send(Line(profile, true, weight, unit)); Thread.Sleep(200); }
            }
        }
        catch (Exception) { }
        Console.WriteLine("İstemci ayrıldı.");
    }

    public static void Main(string[] args)
    {
        int port = 4001; string profile = "ST", unit = "kg"; decimal weight = 1.25m;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            else if (args[i] == "--profile") profile = args[i + 1].ToUpperInvariant();
            else if (args[i] == "--weight") weight = decimal.Parse(args[i + 1], CultureInfo.InvariantCulture);
            else if (args[i] == "--unit") unit = args[i + 1];
            else { Console.Error.WriteLine("Bilinmeyen seçenek: " + args[i]); Environment.Exit(2); }
        }
        if ((profile != "ST" && profile != "SICS") || (unit != "kg" && unit != "g") || weight <= 0) { Console.Error.WriteLine("Profil ST/SICS, birim kg/g ve pozitif ağırlık olmalı."); Environment.Exit(2); }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Terazi benzeri " + profile + " satırları 127.0.0.1:" + port + " üzerinden gönderiliyor; ağırlık " + weight.ToString(CultureInfo.InvariantCulture) + " " + unit + ".");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, profile, weight, unit)) { IsBackground = true }.Start();
        }
    }
}
