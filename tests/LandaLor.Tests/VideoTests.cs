/*
 * Builds small MP4 files in memory to check that Mp4FastStart moves the moov box ahead of mdat and
 * adds moov's length to every chunk offset in stco. It also checks that running the tool again on
 * its output leaves the file unchanged. A second test drives the shared live-view recorder through
 * a start, a repeated start and two stops.
 */
using System.Buffers.Binary;
using System.Text;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

public class VideoTests
{
    /// <summary>
    /// Each box is a 4-byte big-endian size that counts the 8-byte header, then the 4-character
    /// type, then the body parts in order. For example, "ftyp" with "isom" and four zero bytes
    /// gives a 16-byte box.
    /// </summary>
    static byte[] Box(string type, params byte[][] body)
    {
        int size = 8 + body.Sum(b => b.Length);
        var box = new byte[size];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)size);
        Encoding.ASCII.GetBytes(type, 0, 4, box, 4);
        int pos = 8;
        foreach (var part in body)
        {
            part.CopyTo(box, pos);
            pos += part.Length;
        }
        return box;
    }

    /// <summary>
    /// stco is a full box: 4 zero bytes for version and flags, a 4-byte entry count, then one
    /// 4-byte offset per entry. With two offsets the body is 16 bytes and the box is 24.
    /// </summary>
    static byte[] Stco(params uint[] offsets)
    {
        var body = new byte[8 + 4 * offsets.Length];
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), (uint)offsets.Length);
        for (int i = 0; i < offsets.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(8 + 4 * i), offsets[i]);
        return Box("stco", body);
    }

    /// <summary>
    /// Each of the five wrapping boxes adds an 8-byte header. With two offsets, stco's 24 bytes
    /// grow to a 64-byte moov.
    /// </summary>
    static byte[] Moov(params uint[] offsets) =>
        Box("moov", Box("trak", Box("mdia", Box("minf", Box("stbl", Stco(offsets))))));

    static uint[] ChunkOffsets(byte[] file, int moovStart)
    {
        int stco = moovStart + 5 * 8; // moov, trak, mdia, minf, stbl headers
        Assert.Equal("stco", Encoding.ASCII.GetString(file, stco + 4, 4));
        // The count sits 12 bytes into stco, after the 8-byte header and the 4 version/flag bytes.
        // The entries start 4 bytes later.
        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(stco + 12));
        return Enumerable.Range(0, count)
            .Select(i => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(stco + 16 + 4 * i)))
            .ToArray();
    }

    [Fact]
    public void FastStartMovesMoovAheadOfMdatAndShiftsChunkOffsets()
    {
        var ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4]);
        var mdat = Box("mdat", Encoding.ASCII.GetBytes("CHUNK-ONE"), Encoding.ASCII.GetBytes("CHUNK-TWO"));
        // The first chunk starts after ftyp (16 bytes) and mdat's 8-byte header, at 24.
        // "CHUNK-ONE" is 9 bytes long, so the second chunk starts at 33.
        uint first = (uint)(ftyp.Length + 8), second = first + 9;
        var moov = Moov(first, second);
        string path = Path.GetTempFileName();
        try
        {
            // moov is placed last, after the media data, which is the layout fast start has to
            // rearrange.
            File.WriteAllBytes(path, ftyp.Concat(mdat).Concat(moov).ToArray());

            Assert.True(Mp4FastStart.Apply(path));

            var result = File.ReadAllBytes(path);
            Assert.Equal(ftyp.Length + mdat.Length + moov.Length, result.Length);
            Assert.Equal("moov", Encoding.ASCII.GetString(result, ftyp.Length + 4, 4));
            Assert.Equal("mdat", Encoding.ASCII.GetString(result, ftyp.Length + moov.Length + 4, 4));
            var offsets = ChunkOffsets(result, ftyp.Length);
            // Once the 64-byte moov sits in front of mdat, the offsets 24 and 33 must become 88
            // and 97. The two string checks confirm they still point at the chunk bytes.
            Assert.Equal(new[] { first + (uint)moov.Length, second + (uint)moov.Length }, offsets);
            Assert.Equal("CHUNK-ONE", Encoding.ASCII.GetString(result, (int)offsets[0], 9));
            Assert.Equal("CHUNK-TWO", Encoding.ASCII.GetString(result, (int)offsets[1], 9));

            // Run again on its own output: moov already leads, so nothing changes.
            Assert.True(Mp4FastStart.Apply(path));
            Assert.Equal(result, File.ReadAllBytes(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task RecorderStartsOnceAndSavesNothingWithoutAUsableFrame()
    {
        // Current is a shared instance, so the handler is removed in finally to keep it from
        // outliving this test.
        var recorder = LiveViewRecorderService.Current;
        var states = new List<bool>();
        EventHandler<bool> onState = (_, recording) => { lock (states) states.Add(recording); };
        recorder.RecordingStateChanged += onState;
        string dir = Directory.CreateTempSubdirectory("landalor-rec-").FullName;
        try
        {
            recorder.StartRecording(dir, "booth:1");
            // A start while a recording is already running is expected to be ignored: only one
            // "true" state change is reported.
            recorder.StartRecording(dir, "other");
            Assert.True(recorder.IsRecording);

            // Six arbitrary bytes are not a usable frame, so stopping returns no file path.
            recorder.AddFrame(new byte[] { 1, 2, 3, 4, 5, 6 });
            Assert.Null(await recorder.StopRecordingAsync());
            // Stopping a second time also returns null and adds no further state change.
            Assert.Null(await recorder.StopRecordingAsync());

            Assert.False(recorder.IsRecording);
            Assert.Equal(new[] { true, false }, states);
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally
        {
            recorder.RecordingStateChanged -= onState;
            Directory.Delete(dir, true);
        }
    }
}
