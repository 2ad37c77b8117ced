/*
 * Rewrites an MP4 so its moov box sits right after ftyp, ahead of the media data. Apply scans the
 * top-level boxes and reads moov into memory once it turns up after mdat. It has PatchChunkOffsets
 * add moov's size to every chunk offset, then writes ftyp, the patched moov, the bytes that lay
 * between ftyp and moov, and any tail into a temp file that replaces the original. All multi-byte
 * box fields are big-endian and go through the helpers at the end. Any exception deletes the temp
 * file and reports false.
 */
using System;
using System.IO;

namespace LandaLor.Services;

/// <summary>
/// Post-processes an MP4 file so the <c>moov</c> atom (the sample index /
/// "table of contents") is written BEFORE the <c>mdat</c> atom (the raw
/// frame data). A player reading the file over the network then knows
/// every sample offset as soon as the start of the file has arrived,
/// instead of only after the whole file has been downloaded.
///
/// FastStart (the same trick ffmpeg's <c>-movflags +faststart</c> applies)
/// moves <c>moov</c> directly behind <c>ftyp</c> and shifts every
/// <c>stco</c>/<c>co64</c> chunk offset by the size of <c>moov</c>.
/// </summary>
public static class Mp4FastStart
{
    /// <summary>
    /// Box types are matched as their four ASCII bytes read as one big-endian integer, the same
    /// form ReadUInt32BE returns for a header's type field.
    /// </summary>
    private const uint AtomFtyp = 0x66747970; // 'ftyp'
    private const uint AtomMoov = 0x6D6F6F76; // 'moov'
    private const uint AtomMdat = 0x6D646174; // 'mdat'

    /// <summary>
    /// Rewrites <paramref name="filePath"/> in place via a same-directory
    /// temp file + atomic replace. Returns true if the file was rewritten or
    /// needs no change; false (leaving the file untouched) if it is missing,
    /// too short, or could not be rewritten.
    /// </summary>
    public static bool Apply(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        // The temp file sits beside the target, and FileMode.Create overwrites any leftover from
        // an earlier failed run.
        string tempPath = filePath + ".faststart.tmp";
        try
        {
            using var input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            long fileLength = input.Length;
            // 16 bytes is the room for two 8-byte box headers; anything shorter is rejected and
            // left as is.
            if (fileLength < 16)
            {
                return false;
            }

            // Locate the three top-level boxes we care about, stopping at moov.
            long moovOffset = -1;
            long moovSize = 0;
            long mdatOffset = -1;
            long ftypEnd = 0;
            var header = new byte[8];
            long pos = 0;
            // Each pass reads only the header at pos and jumps by the box size, never touching
            // payloads. The loop ends at moov, so when moov comes first, mdatOffset is still -1
            // and the file is left alone below.
            while (pos < fileLength)
            {
                input.Position = pos;
                if (input.Read(header, 0, 8) < 8) break;

                uint size32 = ReadUInt32BE(header, 0);
                uint boxType = ReadUInt32BE(header, 4);
                long boxSize = size32;
                int headerSize = 8;
                // A 32-bit size of 1 means the real size is the 64-bit field after the type,
                // giving a 16-byte header; 0 means the box runs to end of file.
                if (size32 == 1)
                {
                    var largeSize = new byte[8];
                    if (input.Read(largeSize, 0, 8) < 8) break;
                    boxSize = (long)ReadUInt64BE(largeSize, 0);
                    headerSize = 16;
                }
                else if (size32 == 0)
                {
                    boxSize = fileLength - pos;
                }

                // A size smaller than its own header would leave pos still or move it backwards,
                // so the scan stops instead.
                if (boxSize < headerSize) break;
                if (boxType == AtomFtyp)
                {
                    ftypEnd = pos + boxSize;
                }
                else if (boxType == AtomMdat && mdatOffset < 0)
                {
                    mdatOffset = pos;
                }
                else if (boxType == AtomMoov)
                {
                    moovOffset = pos;
                    moovSize = boxSize;
                    break;
                }

                pos += boxSize;
            }

            // Nothing to do when moov or mdat is missing, or when moov
            // already precedes mdat; the file is returned untouched.
            if (moovOffset < 0 || moovSize <= 0 || mdatOffset < 0) return true;
            if (moovOffset < mdatOffset) return true;

            input.Position = moovOffset;
            var moovBytes = new byte[moovSize];
            int read = 0;
            // Read may return fewer bytes than asked, so it is repeated until moov is complete;
            // hitting EOF first returns false before any output is written.
            while (read < moovSize)
            {
                int chunk = input.Read(moovBytes, read, (int)(moovSize - read));
                if (chunk <= 0) break;
                read += chunk;
            }
            if (read != moovSize) return false;

            // Every chunk-offset absolute value is relative to byte 0 of the
            // file. Putting moov (which is ~moovSize bytes) in front of mdat
            // pushes all of mdat's payload that much further along, so every
            // 'stco'/'co64' entry has to move by the same amount. 'stsc'/'stts'
            // and everything else inside moov are payload-layout-relative and
            // don't change.
            PatchChunkOffsets(moovBytes, (ulong)moovSize);

            // Example: ftyp spans 0 to 32, mdat starts at 32 with size 1,000,000, moov starts at
            // 1,000,032 with size 5,000. The output holds ftyp at 0 to 32, moov at 32 to 5,032 and
            // mdat from 5,032; an stco entry of 40 was patched to 5,040, where those bytes now
            // sit.
            using (var tempOutput = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Piece 1: everything up to the end of 'ftyp'.
                if (ftypEnd > 0)
                {
                    input.Position = 0;
                    CopyBytes(input, tempOutput, ftypEnd);
                }

                // Piece 2: 'moov' with its chunk-offset tables already patched.
                tempOutput.Write(moovBytes, 0, moovBytes.Length);

                // Piece 3 + 4: everything from where 'ftyp' ended up to the
                // start of 'moov' (mdat included), then whatever followed moov
                // through EOF.
                long ptsStart = ftypEnd;          // 0 when ftyp is absent
                // Every byte between ftyp and moov, mdat or not, moves up by exactly moovSize, so
                // the one shift applied to the offsets holds for all of them.
                long mdatToMoovDistance = moovOffset - ptsStart;
                if (mdatToMoovDistance > 0)
                {
                    input.Position = ptsStart;
                    CopyBytes(input, tempOutput, mdatToMoovDistance);
                }

                // mdatEnd is the first byte after moov; the file keeps its total length, so
                // whatever follows moov stays at its old absolute offset.
                long mdatEnd = moovOffset + moovSize;
                if (mdatEnd < fileLength)
                {
                    input.Position = mdatEnd;
                    CopyBytes(input, tempOutput, fileLength - mdatEnd);
                }
            }

            // The reader's handle on filePath is released before File.Move replaces that file.
            input.Close();
            File.Move(tempPath, filePath, overwrite: true);
            return true;
        }
        catch
        {
            // Before the move only the temp file has been written, so deleting it leaves the
            // original unchanged; a failed delete is ignored and false is still returned.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Walks <paramref name="moov"/>'s box tree (moov, trak, edts, mdia, minf,
    /// stbl) and adds <paramref name="offsetShift"/> to every <c>stco</c>
    /// (32-bit) and <c>co64</c> (64-bit) chunk offset entry. Other box types
    /// are skipped, and the walk stops at the first size that doesn't fit
    /// rather than scanning past it.
    /// </summary>
    private static void PatchChunkOffsets(byte[] moov, ulong offsetShift)
    {
        PatchBoxes(moov, 0, moov.Length, offsetShift);
    }

    /// <summary>
    /// Walks boxes laid end to end in data between start and end, recursing into the listed
    /// container types with the box body as the new range.
    /// </summary>
    private static void PatchBoxes(byte[] data, int start, int end, ulong offsetShift)
    {
        int offset = start;
        while (offset + 8 <= end)
        {
            uint size32 = ReadUInt32BE(data, offset);
            uint type = ReadUInt32BE(data, offset + 4);
            long boxSize = size32;
            int headerSize = 8;
            if (size32 == 1)
            {
                if (offset + 16 > end) break;
                boxSize = (long)ReadUInt64BE(data, offset + 8);
                headerSize = 16;
            }
            else if (size32 == 0)
            {
                boxSize = end - offset;
            }

            // A box smaller than its header or reaching past its parent ends the walk at this
            // level only; the caller's loop goes on with the parent's next sibling.
            if (boxSize < headerSize || offset + boxSize > end) break;

            int bodyStart = offset + headerSize;
            int bodyEnd = (int)(offset + boxSize);

            switch (type)
            {
                case 0x6D6F6F76 /* moov */:
                case 0x7472616B /* trak */:
                case 0x6D646961 /* mdia */:
                case 0x6D696E66 /* minf */:
                case 0x7374626C /* stbl */:
                case 0x65647473 /* edts */:
                    PatchBoxes(data, bodyStart, bodyEnd, offsetShift);
                    break;

                case 0x7374636F /* stco */:
                {
                    // stco body: 1 byte version, 3 bytes flags, a 32-bit entry count, then one
                    // 32-bit absolute file offset per chunk. The loop stops at the stated count or
                    // the box end, whichever comes first; co64 below has the same layout with
                    // 64-bit entries.
                    if (bodyStart + 8 <= bodyEnd)
                    {
                        int entryCount = (int)ReadUInt32BE(data, bodyStart + 4);
                        int p = bodyStart + 8;
                        for (int i = 0; i < entryCount && p + 4 <= bodyEnd; i++, p += 4)
                        {
                            uint oldOffset = ReadUInt32BE(data, p);
                            WriteUInt32BE(data, p, oldOffset + (uint)offsetShift);
                        }
                    }
                    break;
                }

                case 0x636F3634 /* co64 */:
                {
                    if (bodyStart + 8 <= bodyEnd)
                    {
                        int entryCount = (int)ReadUInt32BE(data, bodyStart + 4);
                        int p = bodyStart + 8;
                        for (int i = 0; i < entryCount && p + 8 <= bodyEnd; i++, p += 8)
                        {
                            ulong oldOffset = ReadUInt64BE(data, p);
                            WriteUInt64BE(data, p, oldOffset + offsetShift);
                        }
                    }
                    break;
                }
            }

            offset += (int)boxSize;
        }
    }

    /// <summary>
    /// Copies up to count bytes in 64 KiB pieces; if src ends first it stops without error and dst
    /// gets fewer bytes.
    /// </summary>
    private static void CopyBytes(Stream src, Stream dst, long count)
    {
        const int bufferSize = 64 * 1024;
        var buffer = new byte[bufferSize];
        long remaining = count;
        while (remaining > 0)
        {
            int chunk = (int)Math.Min(bufferSize, remaining);
            int read = src.Read(buffer, 0, chunk);
            if (read <= 0) break;
            dst.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    private static uint ReadUInt32BE(byte[] data, int offset) =>
        ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];

    private static void WriteUInt32BE(byte[] data, int offset, uint val)
    {
        data[offset] = (byte)(val >> 24);
        data[offset + 1] = (byte)(val >> 16);
        data[offset + 2] = (byte)(val >> 8);
        data[offset + 3] = (byte)val;
    }

    private static ulong ReadUInt64BE(byte[] data, int offset) =>
        ((ulong)ReadUInt32BE(data, offset) << 32) | ReadUInt32BE(data, offset + 4);

    private static void WriteUInt64BE(byte[] data, int offset, ulong val)
    {
        WriteUInt32BE(data, offset, (uint)(val >> 32));
        WriteUInt32BE(data, offset + 4, (uint)val);
    }
}
