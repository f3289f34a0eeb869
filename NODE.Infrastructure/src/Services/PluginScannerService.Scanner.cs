using System.Net.Sockets;
using System.Text;

namespace NODE.Infrastructure.Services;

public partial class PluginScannerService
{
    /// <summary>
    /// Reads the messages of one connected scanner process until it disconnects or the token is
    /// cancelled. The scanner ends every message with a NUL byte; reads come in chunks of
    /// NETWORK_CHUNK_SIZE and a message may span several chunks. Each complete message goes to
    /// HandleScannerPayload, which answers on the same stream. A message that grows past
    /// MAX_MESSAGE_LENGTH without its terminator is dropped. Data left over when the scanner closes
    /// the connection is handled as a last message.
    /// </summary>
    private async Task HandleScannerClient(TcpClient client, CancellationTokenSource cancellationTokenSource)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            byte[] chunk = new byte[NETWORK_CHUNK_SIZE];
            using MemoryStream pending = new MemoryStream();

            try
            {
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    int bytesRead = await stream.ReadAsync(chunk, 0, chunk.Length, cancellationTokenSource.Token);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    int start = 0;
                    for (int i = 0; i < bytesRead; i++)
                    {
                        if (chunk[i] != 0)
                        {
                            continue;
                        }

                        pending.Write(chunk, start, i - start);
                        start = i + 1;
                        if (pending.Length > 0)
                        {
                            string message = Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length);
                            pending.SetLength(0);
                            await HandleScannerMessage(stream, message);
                        }
                    }
                    pending.Write(chunk, start, bytesRead - start);

                    if (pending.Length > MAX_MESSAGE_LENGTH)
                    {
                        _logger.LogError($"Scanner message exceeds {MAX_MESSAGE_LENGTH} bytes, dropping it", _loggerPrefix);
                        pending.SetLength(0);
                    }
                }

                if (pending.Length > 0)
                {
                    await HandleScannerMessage(stream, Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException ex) when (IsSockedDisconnected(ex))
            {
                _logger.Log("Scanner disconnected", _loggerPrefix);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error reading from scanner: " + ex.Message, _loggerPrefix);
                return;
            }

            _logger.Log("Scanner disconnected", _loggerPrefix);
        }
    }

    /// <summary>
    /// A message that fails to parse (for example a non-numeric identity) is logged and skipped, so
    /// the connection stays open for the next one.
    /// </summary>
    private async Task HandleScannerMessage(NetworkStream stream, string message)
    {
        try
        {
            await HandleScannerPayload(stream, message);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error handling scanner message: " + ex.Message, _loggerPrefix);
        }
    }
}
