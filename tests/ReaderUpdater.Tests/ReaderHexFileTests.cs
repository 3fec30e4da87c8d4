/*
 * Checks that a ReaderHexFile built without arguments exposes the expected header values and
 * returns the expected first row.
 */
using Xunit;

namespace ReaderUpdater.Tests
{
    public class ReaderHexFileTests
    {
        [Fact]
        public void ReadsHeaderAndCodeOfShippedImage()
        {
            var hexFile = new ReaderHexFile();

            Assert.Equal("PGM0487", hexFile.Pgm);
            Assert.Equal("V1.4", hexFile.Ver);
            Assert.Equal("19200", hexFile.Bud);
            // GetNextRow is called once, so only the first row is checked.
            Assert.Equal(":10000000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00", hexFile.GetNextRow());
        }
    }
}
