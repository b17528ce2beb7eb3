/*
 * Listens on a TCP port for MLLP-framed HL7 messages, acknowledges each one and passes its payload
 * to subscribers through events. Start binds the listener and launches AcceptLoopAsync, which
 * spawns one HandleClientAsync task per connection. Stop cancels the shared token and stops the
 * listener, which ends both loops. Each connection reads frames through ReadMllpMessageAsync and
 * TryConsumeMllp, strips picture and histogram NTE segments, writes an AA acknowledgement echoing
 * MSH-10, and only then raises MessageReceived. _activeClients is shared by all handlers, so the
 * connection events fire only on the first open and the last close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace InMorph.Communication
{
    /// <summary>
    /// Входящий TCP-сервер для приёма HL7 сообщений от InMorph.
    /// Полученные MLLP-сообщения передаются подписчикам через события.
    /// </summary>
    public class InMorphTcpServer : IDisposable
    {
        /// <summary>
        /// MLLP framing bytes: a frame is START, the HL7 payload, then END followed by CR. The
        /// payload handed to subscribers excludes all three.
        /// </summary>
        private const byte MLLP_START = 0x0B;
        private const byte MLLP_END = 0x1C;
        private const byte MLLP_CR = 0x0D;

        /// <summary>
        /// _listener, _cts and _isRunning are written only under _lock in Start and Stop. The
        /// accept loop and the client handlers read them without the lock.
        /// </summary>
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private Task _acceptTask;
        private readonly object _lock = new object();
        private bool _isRunning;
        /// <summary>
        /// Number of connections currently inside HandleClientAsync. It changes only through
        /// Interlocked, so concurrent handlers keep it exact, and HasActiveClient reads it through
        /// Volatile.
        /// </summary>
        private int _activeClients;

        /// <summary>
        /// Событие: получено HL7 сообщение
        /// </summary>
        public event EventHandler<byte[]> MessageReceived;

        /// <summary>
        /// Событие: произошла ошибка
        /// </summary>
        public event EventHandler<string> ErrorOccurred;

        /// <summary>
        /// Событие: клиент подключился
        /// </summary>
        public event EventHandler ConnectionAccepted;

        /// <summary>
        /// Событие: клиент отключился
        /// </summary>
        public event EventHandler ConnectionClosed;

        /// <summary>
        /// Сервер запущен?
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Есть ли подключённый клиент?
        /// </summary>
        public bool HasActiveClient => Volatile.Read(ref _activeClients) > 0;

        /// <summary>
        /// Запустить сервер
        /// </summary>
        public void Start(int port)
        {
            // The port is checked before the lock is taken, so an invalid port throws even while
            // the server is already running.
            if (port <= 0 || port > 65535)
            {
                throw new ArgumentException("Port must be between 1 and 65535", nameof(port));
            }

            lock (_lock)
            {
                // A second Start while running is ignored, even with a different port; the server
                // keeps the port it first bound.
                if (_isRunning)
                    return;

                // Binds on all local IPv4 interfaces. If Start on the listener throws, for example
                // because the port is taken, the exception leaves Start before _isRunning is set.
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                _cts = new CancellationTokenSource();
                _isRunning = true;

                // The accept loop runs without being awaited and continues until Stop cancels the
                // token or stops the listener.
                _acceptTask = AcceptLoopAsync(_cts.Token);
            }
        }

        /// <summary>
        /// Остановить сервер
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning)
                    return;

                // The flag is cleared first so both loops see it when they wake. Stopping the
                // listener makes the pending accept throw, which ends AcceptLoopAsync, while
                // client handlers exit on the flag, the token or a disposed stream.
                _isRunning = false;
                _cts?.Cancel();
                _listener?.Stop();
                _listener = null;
            }
        }

        /// <summary>
        /// Цикл приёма подключений
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // Exceptions other than cancellation and disposal are reported through ErrorOccurred,
            // and the loop accepts again as long as the server is still running.
            while (_isRunning && !ct.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    // Each client runs on its own task that is not awaited, so a slow analyzer
                    // does not hold up new connections. All handlers share the same token.
                    _ = Task.Run(() => HandleClientAsync(client, ct), ct);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, ex.Message);
                }
            }
        }

        /// <summary>
        /// Обработка подключившегося анализатора
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // Records that the increment happened, so the finally block decrements only for
            // connections that were counted.
            bool counted = false;
            try
            {
                client.NoDelay = true;

                using (client)
                using (var stream = client.GetStream())
                {
                    // ConnectionAccepted fires only when the count goes from zero to one; with two
                    // analyzers connected, the second connect raises no event.
                    if (Interlocked.Increment(ref _activeClients) == 1)
                        ConnectionAccepted?.Invoke(this, EventArgs.Empty);
                    counted = true;

                    // Holds bytes read past the end of one frame, so the next ReadMllpMessageAsync
                    // call starts with them. It belongs to this connection only.
                    var leftover = new List<byte>();

                    while (_isRunning && !ct.IsCancellationRequested && client.Connected)
                    {
                        // null means a read returned zero bytes, i.e. the peer closed the stream.
                        // An empty array means a frame with no payload.
                        var message = await ReadMllpMessageAsync(stream, leftover, ct);
                        if (message == null)
                        {
                            // Анализатор закрыл соединение — выходим.
                            break;
                        }

                        if (message.Length == 0)
                        {
                            // Пустой кадр — пропускаем
                            continue;
                        }

                        // Убираем тяжёлые NTE-сегменты (NTE|1|Pictures|...) до ACK и передачи дальше.
                        message = StripHeavyNteSegments(message);

                        // The ACK is built from the stripped message and is always non-empty, so
                        // every non-empty frame is acknowledged before subscribers see it.
                        var ackBytes = BuildAckMessage(message);
                        if (ackBytes != null && ackBytes.Length > 0)
                        {
                            await stream.WriteAsync(ackBytes, 0, ackBytes.Length, ct);
                            await stream.FlushAsync();
                        }

                        // Subscribers run on this connection's task after the ACK is written. An
                        // exception they throw reaches the general catch below, is reported
                        // through ErrorOccurred and closes this connection.
                        MessageReceived?.Invoke(this, message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Нормально, сервер остановлен
            }
            catch (IOException)
            {
                // Соединение закрыто клиентом
            }
            catch (ObjectDisposedException)
            {
                // Сервер остановлен во время обработки
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
            finally
            {
                // ConnectionClosed fires only when the last counted connection ends.
                if (counted && Interlocked.Decrement(ref _activeClients) == 0)
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Собрать ACK-ответ на входящее HL7-сообщение (в кадре MLLP).
        /// MSA-2 = MSH-10 входящего сообщения без изменений.
        /// </summary>
        private static byte[] BuildAckMessage(byte[] receivedMessage)
        {
            // The payload is decoded as UTF-8 only to find MSH-10. When none is found, the local
            // time in yyyyMMddHHmmss form serves as the control ID in both MSH-10 and MSA-2 of the
            // reply.
            string hl7Content = System.Text.Encoding.UTF8.GetString(receivedMessage);
            string messageControlId = ExtractMessageControlId(hl7Content);
            if (string.IsNullOrEmpty(messageControlId))
                messageControlId = DateTime.Now.ToString("yyyyMMddHHmmss");

            // Формат MSH для ACK
            var ackHl7 = new System.Text.StringBuilder();
            // The reply carries MSH-9 ACK^R01^ACK, processing ID P, version 2.3.1 and MSA-1 AA, so
            // every frame is acknowledged as accepted whatever its content. Segments end with CR.
            ackHl7.AppendFormat("MSH|^~\\&|Gateway|InMorph|hl7hc|Adapter|{0}||ACK^R01^ACK|{1}|P|2.3.1",
                DateTime.Now.ToString("yyyyMMddHHmmss"), messageControlId);
            ackHl7.Append('\r');
            ackHl7.AppendFormat("MSA|AA|{0}", messageControlId);
            ackHl7.Append('\r');

            // Оборачиваем в MLLP
            var ackBytes = System.Text.Encoding.UTF8.GetBytes(ackHl7.ToString());

            // Frames the reply as START, payload, END, CR, the same layout TryConsumeMllp expects
            // from the peer.
            var result = new List<byte>();
            result.Add(MLLP_START);
            result.AddRange(ackBytes);
            result.Add(MLLP_END);
            result.Add(MLLP_CR);

            return result.ToArray();
        }

        /// <summary>
        /// Извлечь MSH-10 из HL7-сообщения для корреляции с ACK (MSA-2).
        /// </summary>
        private static string ExtractMessageControlId(string hl7Content)
        {
            var lines = hl7Content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.StartsWith("MSH|", StringComparison.OrdinalIgnoreCase))
                {
                    // Splitting on '|' puts the segment name in fields[0] and the encoding
                    // characters in fields[1], because MSH-1 is the separator itself, so fields[9]
                    // is MSH-10. Only the first MSH is examined: if it has ten fields or fewer,
                    // the search ends with null.
                    var fields = line.Split('|');
                    if (fields.Length > 9)
                        return fields[9].Trim();
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Удалить NTE-сегменты, в которых InMorph передаёт картинки/гистограммы
        /// (NTE-2 = Pictures или Hist). Парсер их не использует.
        /// </summary>
        private static byte[] StripHeavyNteSegments(byte[] message)
        {
            if (message == null || message.Length == 0)
                return message;

            // Lines are split on CR and LF with empty entries dropped. So when a segment is
            // removed, the rest is rejoined with single CRs and no trailing CR. Example: MSH,
            // NTE|1|Pictures|..., OBX separated by CRLF become MSH CR OBX. When nothing is
            // removed, the original bytes are returned untouched.
            string raw = System.Text.Encoding.UTF8.GetString(message);
            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var kept = new List<string>(lines.Length);
            bool removed = false;

            foreach (var line in lines)
            {
                if (IsHeavyNteSegment(line))
                {
                    removed = true;
                    continue;
                }

                kept.Add(line);
            }

            if (!removed)
                return message;

            return System.Text.Encoding.UTF8.GetBytes(string.Join("\r", kept));
        }

        private static bool IsHeavyNteSegment(string segment)
        {
            // A segment qualifies only when it starts with NTE| and NTE-2 (fields[2]), ignoring
            // surrounding spaces, is Pictures or Hist in any letter case. Other NTE segments stay.
            if (!segment.StartsWith("NTE|", StringComparison.OrdinalIgnoreCase))
                return false;

            var fields = segment.Split('|');
            if (fields.Length <= 2)
                return false;

            string comment = fields[2].Trim();
            return string.Equals(comment, "Pictures", StringComparison.OrdinalIgnoreCase)
                || string.Equals(comment, "Hist", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Чтение полного MLLP-сообщения с байтовым буфером.
        /// Одно чтение из потока может содержать несколько кадров; байты после
        /// конца кадра сохраняются в `leftover` и разбираются при следующем вызове.
        /// </summary>
        private static async Task<byte[]> ReadMllpMessageAsync(NetworkStream stream, List<byte> leftover, CancellationToken ct)
        {
            using (var ms = new MemoryStream())
            {
                // Per-call state: ms collects the payload, foundStart records that a START byte
                // was seen, and prevWasFs records that the last byte was an END whose meaning
                // depends on the next byte. All three carry over from the leftover pass into the
                // stream reads of this call.
                byte[] buffer = new byte[4096];
                bool foundStart = false;
                bool prevWasFs = false;

                // Сначала разбираем байты, оставшиеся от прошлого чтения.
                int consumeFrom = 0;
                if (leftover.Count > 0)
                {
                    // Leftover bytes are processed before the stream is touched, because they may
                    // already hold a whole second frame from the previous read.
                    if (!TryConsumeMllp(leftover.ToArray(), 0, leftover.Count, ms, ref foundStart, ref prevWasFs, out consumeFrom, out bool complete))
                    {
                        leftover.Clear();
                        return null;
                    }
                    if (complete)
                    {
                        // Bytes after the CR may begin another frame and are kept for the next
                        // call. Example: leftover START A END CR START B returns A and keeps START
                        // B.
                        if (consumeFrom < leftover.Count)
                        {
                            var rest = leftover.GetRange(consumeFrom, leftover.Count - consumeFrom);
                            leftover.Clear();
                            leftover.AddRange(rest);
                        }
                        else
                        {
                            leftover.Clear();
                        }
                        return ms.ToArray();
                    }
                    // The leftover held only part of a frame. Its payload is already in ms and its
                    // flags carry into the reads below, so the buffer can be emptied.
                    leftover.Clear();
                }

                while (true)
                {
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                    // The peer closed the connection; a partly received frame is dropped.
                    if (bytesRead == 0) return null;

                    if (!TryConsumeMllp(buffer, 0, bytesRead, ms, ref foundStart, ref prevWasFs, out consumeFrom, out bool complete))
                        return null;

                    if (complete)
                    {
                        // Only the unconsumed tail of this read goes into leftover. Example: a
                        // 4096-byte read whose frame ends at index 99 keeps indexes 100 to 4095.
                        if (consumeFrom < bytesRead)
                        {
                            for (int i = consumeFrom; i < bytesRead; i++)
                                leftover.Add(buffer[i]);
                        }
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Feeds one chunk through the framing state machine and stops at the first complete frame.
        /// Bytes before a START are discarded, and after it a further START is ordinary payload. An
        /// END is held back in prevWasFs: followed by CR it closes the frame, followed by anything
        /// else it is written out together with that byte, so START A END B END CR yields A END B.
        /// Because the flags are passed by ref, an END that ends one chunk and a CR that opens the
        /// next still close the frame. nextOffset is the index after the CR, or the chunk end when
        /// no frame closed.
        /// </summary>
        private static bool TryConsumeMllp(byte[] data, int offset, int count, MemoryStream ms,
            ref bool foundStart, ref bool prevWasFs, out int nextOffset, out bool complete)
        {
            complete = false;
            nextOffset = offset + count;

            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];
                if (!foundStart)
                {
                    if (b == MLLP_START) foundStart = true;
                    continue;
                }

                if (prevWasFs && b == MLLP_CR)
                {
                    complete = true;
                    nextOffset = i + 1;
                    return true;
                }

                if (b == MLLP_END)
                {
                    prevWasFs = true;
                }
                else
                {
                    if (prevWasFs)
                    {
                        ms.WriteByte(MLLP_END);
                        prevWasFs = false;
                    }
                    ms.WriteByte(b);
                }
            }

            return true;
        }

        /// <summary>
        /// Stop runs first, so the token is cancelled before it is disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _cts?.Dispose();
        }
    }
}
