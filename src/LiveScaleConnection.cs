using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Reads a continuous ASCII stream from a serial port or TCP scale on one background thread and
/// keeps the most recent parsed reading. Each instance can be started only once; after Dispose a
/// new instance is needed.
/// </summary>
public sealed class LiveScaleConnection : IDisposable
{
    readonly object gate = new object();
    volatile bool stopped;
    Thread worker;
    IDisposable resource;
    LiveScaleReading latest;
    public event Action<string> Status;
    public event Action<LiveScaleReading> Reading;
    /// <summary>
    /// Copies the delegate first so an unsubscribe on another thread cannot null it between the
    /// check and the call.
    /// </summary>
    void Message(string s) { var h = Status; if (h != null) h(s); }
    void Invalidate()
    {
        lock (gate) latest = null;
    }
    /// <summary>
    /// Returns the latest reading only if it is stable, no more than 3 seconds old and the
    /// connection is not stopped; otherwise it throws so a caller never books a stale or moving
    /// weight.
    /// </summary>
    public LiveScaleReading Current()
    {
        lock (gate)
        {
            if (stopped || latest == null || !latest.Stable ||
                (Stopwatch.GetTimestamp() - latest.Timestamp) / (double)Stopwatch.Frequency > 3)
                throw new InvalidOperationException("Son 3 saniyede kararlı ölçüm yok. Yeniden tartın.");
            return latest;
        }
    }
    public void Start(LiveScaleSettings settings)
    {
        settings.Validate();
        // Works on a copy, so changes the caller makes to settings after Start do not reach the
        // worker thread.
        LiveScaleSettings c = WireJson.Clone(settings);
        if (worker != null) throw new InvalidOperationException("Yeni bağlantı nesnesi gerekli.");
        worker = new Thread(() => Run(c)) { IsBackground = true };
        worker.Start();
    }
    /// <summary>
    /// Publishes the port or client under the lock so Dispose can close it. If Dispose already ran,
    /// the new resource is closed here, so nothing is left open after stopping.
    /// </summary>
    void Assign(IDisposable value)
    {
        lock (gate)
        {
            if (stopped) { value.Dispose(); throw new OperationCanceledException(); }
            resource = value;
        }
    }
    void Run(LiveScaleSettings c)
    {
        try
        {
            Func<int> read;
            if (c.Transport == "COM")
            {
                var port = new SerialPort(c.Port, c.Baud,
                    (Parity)Enum.Parse(typeof(Parity), c.Parity), c.DataBits,
                    (StopBits)Enum.Parse(typeof(StopBits), c.StopBits))
                { ReadTimeout = 500, WriteTimeout = 500, DtrEnable = false, RtsEnable = false };
                // Assigned before Open so that a Dispose during a blocking open can still close
                // the port.
                Assign(port);
                port.Open();
                read = () => port.ReadByte();
            }
            else
            {
                var tcp = new TcpClient();
                Assign(tcp);
                var handle = tcp.BeginConnect(IPAddress.Parse(c.Address), c.TcpPort, null, null);
                try
                {
                    // Caps the connect at 3 seconds. The TcpClient is already assigned, so Dispose
                    // can end the wait early.
                    if (!handle.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3))) throw new TimeoutException("IP bağlantısı zaman aşımı.");
                    tcp.EndConnect(handle);
                }
                finally { handle.AsyncWaitHandle.Close(); }
                var stream = tcp.GetStream();
                stream.ReadTimeout = 500;
                read = () => stream.ReadByte();
            }
            // Nothing is ever written to the device, so the scale must send on its own.
            Message("Bağlandı; sürekli ASCII verisi bekleniyor (komut gönderilmez).");
            var frame = new StringBuilder();
            bool discarding = false;
            long lastValue = Stopwatch.GetTimestamp();
            while (!stopped)
            {
                int value;
                try { value = read(); }
                catch (TimeoutException)
                {
                    // A read timeout only means no byte arrived within 500 ms. The reading is
                    // cleared only after more than 3 seconds of silence, and the loop keeps
                    // waiting.
                    if ((Stopwatch.GetTimestamp() - lastValue) / (double)Stopwatch.Frequency > 3)
                    {
                        Invalidate();
                        Message("Veri gelmiyor; ölçüm kullanım dışı.");
                    }
                    continue;
                }
                catch (IOException ex)
                {
                    // A network stream reports its read timeout as an IOException wrapping a
                    // TimedOut SocketException. Any other IOException ends the connection.
                    var socket = ex.InnerException as SocketException;
                    if (socket != null && socket.SocketErrorCode == SocketError.TimedOut)
                    {
                        if ((Stopwatch.GetTimestamp() - lastValue) / (double)Stopwatch.Frequency > 3)
                        {
                            Invalidate();
                            Message("Veri gelmiyor; ölçüm kullanım dışı.");
                        }
                        continue;
                    }
                    throw;
                }
                // A negative byte means the remote end closed the stream.
                if (value < 0) throw new IOException("Terazi bağlantısı kapandı.");
                lastValue = Stopwatch.GetTimestamp();
                // CR and LF both end a frame. For a CRLF pair the second byte meets an empty frame
                // and is skipped.
                if (value == 13 || value == 10)
                {
                    // A frame that held a bad byte is dropped whole at its terminator, so a
                    // partial line is never parsed.
                    if (discarding) { discarding = false; frame.Clear(); continue; }
                    if (frame.Length == 0) continue;
                    string line = frame.ToString();
                    frame.Clear();
                    try
                    {
                        LiveScaleReading parsed = LiveScaleParser.Parse(line, c.Profile);
                        // Only ArgumentException from the parser is treated as a bad line: the
                        // reading is cleared and the loop goes on. Other exceptions stop the
                        // connection.
                        lock (gate) latest = parsed;
                        Action<LiveScaleReading> handler = Reading;
                        if (handler != null) handler(parsed);
                    }
                    catch (ArgumentException ex)
                    {
                        Invalidate();
                        Message(ex.Message);
                    }
                    continue;
                }
                // Control or non-ASCII bytes, or a line that reaches 256 characters, spoil the
                // current frame until the next terminator.
                if (value < 32 || value > 126 || frame.Length >= 256)
                {
                    discarding = true;
                    frame.Clear();
                    Invalidate();
                    continue;
                }
                if (!discarding) frame.Append((char)value);
            }
        }
        catch (Exception ex) { if (!stopped) Message("Bağlantı durdu: " + ex.Message); }
        finally
        {
            Invalidate();
            lock (gate)
            {
                if (resource != null)
                {
                    resource.Dispose();
                    resource = null;
                }
            }
        }
    }
    public void Dispose()
    {
        // Set before closing the resource so the worker's loop and Assign see the stop.
        stopped = true;
        Invalidate();
        lock (gate)
        {
            if (resource != null)
            {
                try { resource.Dispose(); }
                catch { }
                resource = null;
            }
        }
    }
}
