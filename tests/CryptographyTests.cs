using LCLib;
using Xunit;

namespace Tests
{
    public class CryptographyTests
    {
        [Fact]
        public void Hashes_AreTheDocumentedForms()
        {
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Cryptography.Sha256Hash("abc"));
            Assert.Equal("", Cryptography.Sha256Hash(""));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Cryptography.MD5Hash("abc"));
        }
    }
}
