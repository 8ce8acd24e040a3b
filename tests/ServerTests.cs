/*
 * xUnit tests of the host itself. They check the about answer and that a new Form1 listens on the
 * port stored through Registry. They also check that the BITMAP header from windowsfont_data
 * matches its data and that rotation swaps its sides.
 */
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace CyleNix.Tests
{
    public class ServerTests
    {
        [Fact]
        public void About_is_answered_on_the_default_port()
        {
            Assert.Equal(new[] { "{\"about\":\"1.0.0.8\"}", "Finished" }, TestHost.Ask("{\"about\":\"\"}"));
        }

        [Fact]
        public void The_stored_port_is_the_one_listened_on()
        {
            Assert.NotNull(TestHost.Form);
            var reg = new Registry();
            // The finally puts 8888 back so the stored port does not stay 18890 for later tests.
            reg.set_registry(Registry._reg_Port, "18890");
            try
            {
                new Form1();
                Assert.Equal(new[] { "{\"about\":\"1.0.0.8\"}", "Finished" }, TestHost.Ask("{\"about\":\"\"}", 18890));
            }
            finally
            {
                reg.set_registry(Registry._reg_Port, "8888");
            }
        }

        [Fact]
        public void Windowsfont_bitmap_header_fits_its_data_and_rotation_swaps_the_sides()
        {
            int[] upright = Bitmap(windowsfont.windowsfont_data(10, 20, 24, 0, 0, 0, "Arial", "Label 123"), "10,20");
            int[] turned = Bitmap(windowsfont.windowsfont_data(10, 20, 24, 90, 0, 0, "Arial", "Label 123"), "10,20");
            // upright: widthInBytes, height; turned: its height is the upright width in dots
            Assert.Equal((upright[1] + 7) / 8, turned[0]);
            Assert.InRange(turned[1], upright[0] * 8 - 7, upright[0] * 8);
            Assert.True(upright[0] * 8 > upright[1], "the text runs along the width");
        }

        private static int[] Bitmap(byte[] command, string position)
        {
            // Latin-1 maps each byte to one char, so string lengths equal byte counts.
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(command);
            var header = Regex.Match(text, @"^BITMAP (\d+,\d+),(\d+),(\d+),0,");
            Assert.True(header.Success);
            Assert.Equal(position, header.Groups[1].Value);
            int widthBytes = int.Parse(header.Groups[2].Value), height = int.Parse(header.Groups[3].Value);
            Assert.Equal(header.Length + widthBytes * height + 2, command.Length);
            Assert.EndsWith("\r\n", text);
            // Some data byte must differ from 0xFF, which means at least one dot is printed, since
            // 1 bits stay white.
            Assert.Contains(text.Substring(header.Length, widthBytes * height), c => c != '\xff');
            return new[] { widthBytes, height };
        }
    }
}
