/*
 * Cuts a continuous byte stream into JPEG frames by scanning for the FF D8 start marker and the FF
 * D9 end marker, and passes each finished frame, markers included, to the callback. The stream is
 * read in 16 KB chunks, and the scan state carries over between chunks, so a marker split across
 * two reads is still found. When the stream ends, the method returns and any unfinished frame is
 * dropped.
 */
using System.IO;

namespace StreamLive;

internal static class MjpegFrameReader
{
    public static async Task ReadAsync(Stream input, Action<byte[]> frameReceived)
    {
        byte[] buffer = new byte[16 * 1024];
        using var frame = new MemoryStream(256 * 1024);
        int previous = -1;
        bool insideFrame = false;

        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
            if (read == 0)
                return;

            for (int i = 0; i < read; i++)
            {
                byte current = buffer[i];

                if (!insideFrame)
                {
                    if (previous == 0xFF && current == 0xD8)
                    {
                        // Starting a frame writes the start marker back in, because both of its
                        // bytes were seen before capture began.
                        frame.SetLength(0);
                        frame.WriteByte(0xFF);
                        frame.WriteByte(0xD8);
                        insideFrame = true;
                    }

                    previous = current;
                    continue;
                }

                frame.WriteByte(current);
                // A frame over 4 MiB is thrown away, and the scan goes back to looking for a new
                // start marker.
                if (frame.Length > 4 * 1024 * 1024)
                {
                    frame.SetLength(0);
                    insideFrame = false;
                    // Clearing previous keeps the last dropped byte from pairing with the next
                    // byte as a marker.
                    previous = -1;
                    continue;
                }

                // The end check comes after the write, so the emitted frame ends with FF D9.
                if (previous == 0xFF && current == 0xD9)
                {
                    frameReceived(frame.ToArray());
                    frame.SetLength(0);
                    insideFrame = false;
                }

                previous = current;
            }
        }
    }
}
