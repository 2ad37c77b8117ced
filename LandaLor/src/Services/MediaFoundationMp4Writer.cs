/*
 * Encodes NV12 frames into an H.264 MP4 with Media Foundation's sink writer (Windows). The
 * constructor starts Media Foundation, opens a sink writer on the path (its .mp4 extension picks
 * the MPEG-4 container), declares an H.264 output stream with the given size, frame rate and
 * bitrate, feeds it NV12 of the same size, passes the quality percent to the encoder as its
 * quality-versus-speed setting, and begins writing. WriteNv12Frame copies one frame into a memory
 * buffer, wraps it in a sample stamped with its time and duration in 100 ns units and writes it.
 * Complete finalizes the file; Dispose releases the writer and shuts Media Foundation down. The COM
 * objects are called through their vtables, with the slot numbers of mfobjects.h and
 * mfreadwrite.h (IUnknown takes slots 0 to 2).
 */
using System;
using System.Runtime.InteropServices;

namespace LandaLor.Services;

internal sealed unsafe class MediaFoundationMp4Writer : IDisposable
{
    private const uint MF_VERSION = 0x00020070;
    private const uint MFVideoInterlace_Progressive = 2;

    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    private static readonly Guid CODECAPI_AVEncCommonQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");

    private IntPtr _writer;
    private readonly uint _stream;
    private bool _started;

    /// <summary>
    /// Counts the samples handed to the sink writer, held frames included.
    /// </summary>
    public int WrittenFrames { get; private set; }

    public MediaFoundationMp4Writer(string path, int width, int height, int fps, uint bitrate, uint quality)
    {
        IntPtr attributes = IntPtr.Zero, output = IntPtr.Zero, input = IntPtr.Zero, encoding = IntPtr.Zero;
        try
        {
            Check(MFStartup(MF_VERSION, 0));
            _started = true;

            Check(MFCreateAttributes(out attributes, 1));
            SetUInt32(attributes, MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
            Check(MFCreateSinkWriterFromURL(path, IntPtr.Zero, attributes, out _writer));

            // Sizes and rates are packed as two 32-bit halves: width/height, numerator/denominator.
            ulong frameSize = ((ulong)(uint)width << 32) | (uint)height;
            ulong frameRate = ((ulong)(uint)fps << 32) | 1u;
            const ulong squarePixels = (1UL << 32) | 1u;

            Check(MFCreateMediaType(out output));
            SetGuid(output, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(output, MF_MT_SUBTYPE, MFVideoFormat_H264);
            SetUInt32(output, MF_MT_AVG_BITRATE, bitrate);
            SetUInt32(output, MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
            SetUInt64(output, MF_MT_FRAME_SIZE, frameSize);
            SetUInt64(output, MF_MT_FRAME_RATE, frameRate);
            SetUInt64(output, MF_MT_PIXEL_ASPECT_RATIO, squarePixels);
            uint stream;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint*, int>)Slot(_writer, 3))(_writer, output, &stream)); // AddStream
            _stream = stream;

            // NV12 rows are packed, so the stride equals the width.
            Check(MFCreateMediaType(out input));
            SetGuid(input, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(input, MF_MT_SUBTYPE, MFVideoFormat_NV12);
            SetUInt32(input, MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
            SetUInt32(input, MF_MT_DEFAULT_STRIDE, (uint)width);
            SetUInt64(input, MF_MT_FRAME_SIZE, frameSize);
            SetUInt64(input, MF_MT_FRAME_RATE, frameRate);
            SetUInt64(input, MF_MT_PIXEL_ASPECT_RATIO, squarePixels);

            Check(MFCreateAttributes(out encoding, 1));
            SetUInt32(encoding, CODECAPI_AVEncCommonQualityVsSpeed, Math.Min(quality, 100u));
            Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, IntPtr, int>)Slot(_writer, 4))(_writer, _stream, input, encoding)); // SetInputMediaType
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(_writer, 5))(_writer)); // BeginWriting
        }
        catch
        {
            // The caller never gets the instance, so a failed start releases everything here.
            Dispose();
            throw;
        }
        finally
        {
            Release(attributes);
            Release(output);
            Release(input);
            Release(encoding);
        }
    }

    /// <summary>
    /// Writes the first <paramref name="length"/> bytes of <paramref name="nv12"/> as one sample
    /// at <paramref name="sampleTime"/> lasting <paramref name="duration"/> (100 ns units).
    /// </summary>
    public void WriteNv12Frame(byte[] nv12, int length, long sampleTime, long duration)
    {
        IntPtr buffer = IntPtr.Zero, sample = IntPtr.Zero;
        try
        {
            Check(MFCreateMemoryBuffer((uint)length, out buffer));
            byte* data;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, byte**, uint*, uint*, int>)Slot(buffer, 3))(buffer, &data, null, null)); // Lock
            Marshal.Copy(nv12, 0, (IntPtr)data, length);
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(buffer, 4))(buffer)); // Unlock
            Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)Slot(buffer, 6))(buffer, (uint)length)); // SetCurrentLength

            Check(MFCreateSample(out sample));
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(sample, 42))(sample, buffer)); // AddBuffer
            Check(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)Slot(sample, 36))(sample, sampleTime)); // SetSampleTime
            Check(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)Slot(sample, 38))(sample, duration)); // SetSampleDuration
            Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, int>)Slot(_writer, 6))(_writer, _stream, sample)); // WriteSample
            WrittenFrames++;
        }
        finally
        {
            Release(sample);
            Release(buffer);
        }
    }

    /// <summary>
    /// Finalizes the MP4 (writes its index); false when the sink writer reports a failure.
    /// </summary>
    public bool Complete()
    {
        if (_writer == IntPtr.Zero) return false;
        return ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(_writer, 11))(_writer) >= 0; // Finalize
    }

    public void Dispose()
    {
        Release(_writer);
        _writer = IntPtr.Zero;
        if (_started)
        {
            _started = false;
            MFShutdown();
        }
    }

    private static void* Slot(IntPtr comObject, int index) => (*(void***)comObject)[index];

    private static void Release(IntPtr comObject)
    {
        if (comObject != IntPtr.Zero)
            ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(comObject, 2))(comObject);
    }

    // IMFAttributes::SetUINT32 (21), SetUINT64 (22) and SetGUID (24); media types share these slots.
    private static void SetUInt32(IntPtr attributes, Guid key, uint value) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)Slot(attributes, 21))(attributes, &key, value));

    private static void SetUInt64(IntPtr attributes, Guid key, ulong value) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)Slot(attributes, 22))(attributes, &key, value));

    private static void SetGuid(IntPtr attributes, Guid key, Guid value) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)Slot(attributes, 24))(attributes, &key, &value));

    private static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    private static extern int MFCreateAttributes(out IntPtr attributes, uint initialSize);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IntPtr mediaType);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMemoryBuffer(uint maxLength, out IntPtr buffer);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateSample(out IntPtr sample);

    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attributes, out IntPtr sinkWriter);
}
