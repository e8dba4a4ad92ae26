using BrivoTra.Classes;
using Ionic.Zlib;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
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

        /// <summary>
        /// A data part that ends before an entry does is refused at once, instead of being read
        /// for ever. The constructor needs WPF, so the test reads through an uninitialized object.
        /// </summary>
        [Fact]
        public void ReadExact_RefusesDataThatEndsEarly()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 0x36, 0x31 });
            GASystem gas = (GASystem)FormatterServices.GetUninitializedObject(typeof(GASystem));
            FileStream stream = File.OpenRead(path);
            byte[] magic = new byte[4];
            try
            {
                Task read = Task.Run(() => gas.ReadExact(ref stream, ref magic, 4));
                AggregateException error = Assert.Throws<AggregateException>(() => read.Wait(10000));
                Assert.IsType<EndOfStreamException>(error.InnerException);
            }
            finally
            {
                stream.Close();
                File.Delete(path);
            }
        }
    }
}
