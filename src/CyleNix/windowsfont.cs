/*
 * Renders a string in a Windows font to a one-bit image and wraps it as a TSPL BITMAP command. The
 * numeric arguments pick the font style flags, and the text is measured on a 1×1 probe bitmap. It
 * is then drawn black on white without anti-aliasing, turned by the given rotation and packed
 * eight dots per byte, row by row. The result is the ASCII header, the packed rows and a closing
 * CRLF.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Text;

namespace CyleNix
{
    /// <summary>
    /// 以 Windows 字型畫出文字, 轉成 TSPL 的 BITMAP 指令
    /// </summary>
    public class windowsfont
    {
        /// <summary>
        /// fontstyle 0 normal, 1 italic, 2 bold, 3 bold italic; rotation 0, 90, 180 or 270 degrees.
        /// In the bitmap a 0 bit prints a dot and a 1 bit leaves it white.
        /// </summary>
        public static byte[] windowsfont_data(int x, int y, int fontheight, int rotation, int fontstyle, int fontunderline, string facename, string content)
        {
            FontStyle style = FontStyle.Regular;
            // Style 3 sets both Italic and Bold, and any value outside 1 to 3 gives Regular.
            if (fontstyle == 1 || fontstyle == 3) style |= FontStyle.Italic;
            if (fontstyle == 2 || fontstyle == 3) style |= FontStyle.Bold;
            if (fontunderline == 1) style |= FontStyle.Underline;

            Bitmap image;
            // GraphicsUnit.Pixel makes fontheight a height in dots rather than points.
            using (Font font = new Font(facename, fontheight, style, GraphicsUnit.Pixel))
            {
                Size size;
                using (Bitmap probe = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(probe))
                {
                    size = Size.Ceiling(g.MeasureString(content, font));
                }
                // The size is at least 1×1, since an empty string can measure to zero width and
                // Bitmap rejects a zero size.
                image = new Bitmap(Math.Max(size.Width, 1), Math.Max(size.Height, 1));
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.White);
                    g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                    g.DrawString(content, font, Brushes.Black, 0, 0);
                }
            }
            //旋轉
            switch (rotation)
            {
                // Any other rotation value leaves the image as drawn; 90 and 270 swap its width
                // and height before packing.
                case 90: image.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                case 180: image.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                case 270: image.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
            }

            //每列由最高位元開始, 不足一個 byte 的部分補 1 (白)
            int widthBytes = (image.Width + 7) / 8;
            // Example: an 83-dot-wide image gives (83+7)/8 = 11 bytes per row, and the last 5 bits
            // of each row are padding.
            byte[] data = new byte[widthBytes * image.Height];
            for (int row = 0; row < image.Height; row++)
            {
                for (int col = 0; col < widthBytes * 8; col++)
                {
                    bool white = col >= image.Width || image.GetPixel(col, row).GetBrightness() >= 0.5f;
                    if (white) data[row * widthBytes + col / 8] |= (byte)(0x80 >> (col % 8));
                }
            }
            string header = string.Format("BITMAP {0},{1},{2},{3},0,", x, y, widthBytes, image.Height);
            image.Dispose();
            return Encoding.ASCII.GetBytes(header).Concat(data).Concat(Encoding.ASCII.GetBytes("\r\n")).ToArray();
        }
    }
}
