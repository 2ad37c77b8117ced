/*
 * Stand-in for FlashCap, the webcam capture library that LandaLor's Services/WebcamCameraAdapter.cs
 * uses; the package registry here does not serve it. It holds only the members that adapter calls.
 * A webcam is a device, and this machine has none and no capture backend to ask: CaptureDevices
 * lists the devices there are, which is none, so nothing is ever opened and the adapter takes its
 * own "no webcam" path. The types a device would hand back keep their shape: a descriptor opens a
 * device in one video format and sends each frame to a handler as a PixelBufferScope, whose buffer
 * gives the frame's image bytes.
 */
namespace FlashCap;

public sealed class CaptureDevices
{
    /// <summary>
    /// The capture devices of this machine. There is no camera and no capture backend here, so
    /// the list is empty.
    /// </summary>
    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => [];
}

/// <summary>
/// One capture device as listed: its name, the video formats it offers, and the way to open it.
/// Each capture backend supplies its own kind; this machine has none.
/// </summary>
public abstract class CaptureDeviceDescriptor(string name, VideoCharacteristics[] characteristics)
{
    public string Name { get; } = name;

    public VideoCharacteristics[] Characteristics { get; } = characteristics;

    /// <summary>
    /// Opens the device in the given format; once started, every frame goes to pixelBufferArrived.
    /// </summary>
    public abstract Task<CaptureDevice> OpenAsync(
        VideoCharacteristics characteristics,
        Func<PixelBufferScope, Task> pixelBufferArrived,
        CancellationToken ct = default);
}

/// <summary>
/// An opened device: frames flow between StartAsync and StopAsync; Dispose closes it.
/// </summary>
public abstract class CaptureDevice : IDisposable
{
    public abstract Task StartAsync(CancellationToken ct = default);

    public abstract Task StopAsync(CancellationToken ct = default);

    public abstract void Dispose();
}

/// <summary>
/// One video format a device offers: frame size, pixel format and frame rate.
/// </summary>
public sealed class VideoCharacteristics(string pixelFormat, int width, int height, Fraction framesPerSecond)
{
    public string PixelFormat { get; } = pixelFormat;

    public int Width { get; } = width;

    public int Height { get; } = height;

    public Fraction FramesPerSecond { get; } = framesPerSecond;
}

/// <summary>
/// A frame rate as a ratio, for example 30000/1001.
/// </summary>
public readonly record struct Fraction(int Numerator, int Denominator);

/// <summary>
/// The frame handed to the handler while it runs.
/// </summary>
public sealed class PixelBufferScope(PixelBuffer buffer)
{
    public PixelBuffer Buffer { get; } = buffer;
}

/// <summary>
/// One captured frame as an encoded image.
/// </summary>
public sealed class PixelBuffer(byte[] image)
{
    /// <summary>
    /// A copy of the frame's image bytes, which the caller may keep after the handler returns.
    /// </summary>
    public byte[] ExtractImage() => (byte[])image.Clone();
}
