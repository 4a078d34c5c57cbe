/*
 * Drives an AT-command modem over a serial port. ConnectAsync opens the port, scanning for one
 * that answers "AT" with "OK" when no name is given. Every later exchange goes through
 * SendCommandAsync, which writes a line, waits a fixed delay and returns whatever bytes have
 * arrived. RotateIPAsync, ProbeModelAsync and PingAsync all build on SendCommandAsync, so
 * ConnectAsync must succeed first.
 */
using System.IO.Ports;

namespace PrireVel.Services.StickRequest;

/// <summary>
/// SmsRouter AT komut yürütücüsü.
/// Seri port üzerinden AT komutları gönderir ve yanıtları okur.
/// </summary>
public class AtCommandExecutor : IDisposable
{
    /// <summary>
    /// Null until ConnectAsync opens it. Once it is open, ConnectAsync returns at once and ignores
    /// any new name or baud rate.
    /// </summary>
    private SerialPort? _port;

    // Lock serileştirme — eş zamanlı AT komutları çakışmasın
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// Belirtilen seri porta bağlanır. portName boşsa AutoDetect yapılır.
    /// </summary>
    public async Task ConnectAsync(string portName, int baudRate = 115200)
    {
        if (_port != null && _port.IsOpen) return;

        if (string.IsNullOrWhiteSpace(portName))
        {
            portName = await AutoDetectPortAsync(baudRate).ConfigureAwait(false);
            if (portName == null)
                throw new InvalidOperationException(
                    "[AT] AT komut modemi bulunamadı. Lütfen cihazı USB ile bağlayın ve COM port adını yapılandırın.");
        }

        // The CRLF NewLine makes WriteLine end each command with carriage return and line feed.
        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout  = 5000,
            WriteTimeout = 3000,
            NewLine = "\r\n"
        };
        _port.Open();
    }

    /// <summary>
    /// Seri portları tarar, "AT" için "OK" veren portu bulur.
    /// </summary>
    public async Task<string?> AutoDetectPortAsync(int baudRate = 115200)
    {
        // Candidates are tried in the order GetPortNames returns them, and the first reply
        // containing "OK" wins. Any open or I/O error moves on to the next port.
        var ports = SerialPort.GetPortNames();
        foreach (var candidate in ports)
        {
            SerialPort? test = null;
            try
            {
                test = new SerialPort(candidate, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 1500,
                    WriteTimeout = 1000,
                    NewLine = "\r\n"
                };
                test.Open();
                test.DiscardInBuffer();
                test.WriteLine("AT");
                // The reply is read by time, not by line: after 600 ms, ReadExisting takes
                // whatever has arrived.
                await Task.Delay(600).ConfigureAwait(false);
                var resp = test.ReadExisting();
                test.Close();
                if (resp.Contains("OK", StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            catch { }
            finally
            {
                try
                {
                    if (test?.IsOpen == true) test.Close();
                    test?.Dispose();
                }
                catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Bir AT komutu gönderir, yanıtı döndürür.
    /// </summary>
    public async Task<string> SendCommandAsync(string command, int readDelayMs = 500)
    {
        // Holding the semaphore across write, delay and read keeps a second command's
        // DiscardInBuffer from wiping the first command's reply.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            _port!.DiscardInBuffer();
            _port.WriteLine(command);
            // The result is only what arrived within readDelayMs. Later bytes are dropped by the
            // next command's DiscardInBuffer.
            await Task.Delay(readDelayMs).ConfigureAwait(false);
            return _port.ReadExisting();
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// IP değiştirme adımlarını sırasıyla çalıştırır.
    /// ExecutorType=="at-command" veya AtCommand alan adımlar için.
    /// </summary>
    public async Task RotateIPAsync(List<UsbDeviceHttpStep> steps)
    {
        // A step qualifies by its executor type or by carrying an AtCommand, and steps run in
        // ascending Order. Qualifying steps that have no command are skipped below.
        var atSteps = steps
            .Where(s => string.Equals(s.ExecutorType, "at-command", StringComparison.OrdinalIgnoreCase)
                     || !string.IsNullOrEmpty(s.AtCommand))
            .OrderBy(s => s.Order)
            .ToList();

        foreach (var step in atSteps)
        {
            if (string.IsNullOrWhiteSpace(step.AtCommand)) continue;

            int attempt = 0;
            bool success = false;
            // At least one attempt is made even when MaxRetries is zero or negative. With
            // MaxRetries 3 and RetryDelayMs 0, a reply missing the expected text is resent three
            // times with 1000 ms pauses, and the third mismatch throws.
            while (attempt < Math.Max(1, step.MaxRetries) && !success)
            {
                attempt++;
                try
                {
                    var resp = await SendCommandAsync(step.AtCommand, 600).ConfigureAwait(false);

                    if (!string.IsNullOrEmpty(step.AtExpectedResponse)
                        && !resp.Contains(step.AtExpectedResponse, StringComparison.OrdinalIgnoreCase))
                    {
                        // The mismatch is thrown as InvalidOperationException, which the catch
                        // below rethrows, so it ends the whole rotation. Other exceptions are
                        // retried until attempt reaches MaxRetries.
                        if (attempt >= step.MaxRetries)
                            throw new InvalidOperationException(
                                $"AT komutu başarısız — beklenen: '{step.AtExpectedResponse}', alınan: '{resp.Trim()}'");
                        await Task.Delay(step.RetryDelayMs > 0 ? step.RetryDelayMs : 1000).ConfigureAwait(false);
                        continue;
                    }

                    success = true;
                    if (step.DelayAfterMs > 0)
                        await Task.Delay(step.DelayAfterMs).ConfigureAwait(false);
                }
                catch (InvalidOperationException) { throw; }
                catch (Exception ex)
                {
                    _ = ex;
                    if (attempt >= step.MaxRetries) throw;
                    await Task.Delay(step.RetryDelayMs > 0 ? step.RetryDelayMs : 1000).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Seri portun çalışan SmsRouter olduğunu teyit etmek için AT+GMM gönderir.
    /// Model adı döndürür (örn. "SIM7600X-H").
    /// </summary>
    public async Task<string> ProbeModelAsync()
    {
        try
        {
            // Any exception yields an empty string, as does a reply holding only the echo and OK.
            var resp = await SendCommandAsync("AT+GMM", 500).ConfigureAwait(false);
            // The model is the reply's line that is neither the command's echo nor the final OK.
            return resp.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(line => !line.Equals("OK", StringComparison.OrdinalIgnoreCase) && !line.Equals("AT+GMM", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>Bağlantının açık ve AT komutlarına yanıt verdiğini kontrol eder.</summary>
    public async Task<bool> PingAsync()
    {
        try
        {
            // Success means the reply contains "OK" within 300 ms; any exception reports false.
            var resp = await SendCommandAsync("AT", 300).ConfigureAwait(false);
            return resp.Contains("OK", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public void Dispose()
    {
        // Repeat calls return at once. Errors while closing the port are swallowed, so the
        // semaphore is still disposed.
        if (_disposed) return;
        _disposed = true;
        try { if (_port?.IsOpen == true) _port.Close(); _port?.Dispose(); } catch { }
        _lock.Dispose();
    }
}
