/*
 * Holds one 24-bit pixel as blue, green, then red bytes.
 */
namespace Monitor
{
    public struct PixelData {
        public byte blue;
        public byte green;
        public byte red;
    }
}
