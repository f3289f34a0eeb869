using NODE.Core.Entities.Communication;

namespace NODE.Infrastructure.DeviceCommunication;

/// <summary>
/// Reads and writes whole device frames (PackageType byte plus 32-byte payload) over a stream: a
/// HidSharp HidStream, or the NetworkStream of a stand-in device. When the report length equals the
/// frame length, the frame is the report itself, its PackageType byte doubling as report id. A
/// longer report starts with report id 0, followed by the frame and zero padding.
/// </summary>
public class HidStreamWrapper : IDisposable
{
    public const int FrameLength = 1 + PackageConstans.PAYLOAD_SIZE;

    private readonly Stream _stream;
    private readonly int _inputReportLength;
    private readonly int _outputReportLength;

    public HidStreamWrapper(Stream stream, int inputReportLength = FrameLength, int outputReportLength = FrameLength)
    {
        _stream = stream;
        _inputReportLength = Math.Max(inputReportLength, FrameLength);
        _outputReportLength = Math.Max(outputReportLength, FrameLength);
    }

    /// <summary>
    /// Waits for the next frame. Throws EndOfStreamException when the other side has closed the
    /// stream, and IOException or ObjectDisposedException when the device has gone away.
    /// </summary>
    public async Task<byte[]> ReadFrameAsync(CancellationToken cancellationToken = default)
    {
        byte[] report = new byte[_inputReportLength];
        await _stream.ReadExactlyAsync(report, cancellationToken);
        int offset = _inputReportLength > FrameLength ? 1 : 0;
        return report[offset..(offset + FrameLength)];
    }

    public async Task WriteFrameAsync(byte[] frame, CancellationToken cancellationToken = default)
    {
        byte[] report = new byte[_outputReportLength];
        frame.CopyTo(report, _outputReportLength > FrameLength ? 1 : 0);
        await _stream.WriteAsync(report, cancellationToken);
        await _stream.FlushAsync(cancellationToken);
    }

    public void Dispose()
    {
        _stream.Dispose();
    }
}
