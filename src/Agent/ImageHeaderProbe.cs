namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Reads an image's pixel size from its header, before anything decodes it, so an oversized
    /// image can be refused without being loaded. PNG and JPEG only; anything else is Unknown.
    /// </summary>
    internal static class ImageHeaderProbe
    {
        /// <summary>
        /// True with a positive width and height when the header could be read. PNG: the IHDR
        /// chunk; JPEG: the first start-of-frame segment.
        /// </summary>
        internal static bool TryReadSize(byte[] data, out int width, out int height, out ImageHeaderFormat format)
        {
            width = 0;
            height = 0;
            format = ImageHeaderFormat.Unknown;
            if (data == null) return false;
            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47
                && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
            {
                format = ImageHeaderFormat.Png;
                return TryReadPng(data, out width, out height);
            }
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                format = ImageHeaderFormat.Jpeg;
                return TryReadJpeg(data, out width, out height);
            }
            return false;
        }

        // Signature (8), then the IHDR chunk: length (4), "IHDR" (4), width (4), height (4), big-endian.
        private static bool TryReadPng(byte[] d, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (d.Length < 24 || d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            long w = ((long)d[16] << 24) | ((long)d[17] << 16) | ((long)d[18] << 8) | d[19];
            long h = ((long)d[20] << 24) | ((long)d[21] << 16) | ((long)d[22] << 8) | d[23];
            if (w <= 0 || h <= 0 || w > int.MaxValue || h > int.MaxValue) return false;
            width = (int)w;
            height = (int)h;
            return true;
        }

        // Walks the marker segments after SOI up to the first SOFn (C0-CF except DHT C4, JPG C8 and
        // DAC CC), whose payload is precision (1), height (2), width (2), big-endian.
        private static bool TryReadJpeg(byte[] d, out int width, out int height)
        {
            width = 0;
            height = 0;
            int i = 2;
            while (i + 1 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                // Fill bytes before a marker.
                if (marker == 0xFF) { i++; continue; }
                i += 2;
                // Markers without a length: TEM and the restart markers.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                // End of image or start of scan before any frame header: no size.
                if (marker == 0xD9 || marker == 0xDA) return false;
                if (i + 1 >= d.Length) return false;
                int length = (d[i] << 8) | d[i + 1];
                if (length < 2) return false;
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (length < 7 || i + 6 >= d.Length) return false;
                    int h = (d[i + 3] << 8) | d[i + 4];
                    int w = (d[i + 5] << 8) | d[i + 6];
                    if (w <= 0 || h <= 0) return false;
                    width = w;
                    height = h;
                    return true;
                }
                i += length;
            }
            return false;
        }
    }
}
