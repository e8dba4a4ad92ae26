using BrivoTra.Classes;
using Ionic.Zlib;
using System;
using System.Text;
using Xunit;

namespace BrivoTra.Tests
{
    public class GASystemTests
    {
        /// <summary>
        /// A compressed archive entry inflates to its real bytes; data that ends before the zlib
        /// stream does is refused.
        /// </summary>
        [Fact]
        public void DecompressInflate_InflatesWholeEntriesOnly()
        {
            byte[] real = Encoding.ASCII.GetBytes("Sample game of the sample config.\r\n");
            byte[] compressed = ZlibStream.CompressBuffer(real);
            byte[] output = new byte[real.Length];

            GASystem.DecompressInflate(compressed, compressed.Length, real.Length, output);
            Assert.Equal(real, output);

            Assert.Throws<Exception>(() => GASystem.DecompressInflate(compressed, compressed.Length - 6, real.Length, new byte[real.Length]));
        }
    }
}
