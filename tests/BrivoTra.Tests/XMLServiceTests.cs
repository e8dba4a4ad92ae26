using BrivoTra.Services;
using System;
using Xunit;

namespace BrivoTra.Tests
{
    public class XMLServiceTests
    {
        /// <summary>
        /// A layout width or height is taken only when IsNumeric passes it; otherwise it falls back.
        /// </summary>
        [Fact]
        public void IsNumeric_PassesNumbersOnly()
        {
            Assert.True(XMLService.IsNumeric("12"));
            Assert.True(XMLService.IsNumeric("12.5"));
            Assert.False(XMLService.IsNumeric("abc"));
            Assert.False(XMLService.IsNumeric(null));
            Assert.False(XMLService.IsNumeric(DateTime.Now));
        }
    }
}
