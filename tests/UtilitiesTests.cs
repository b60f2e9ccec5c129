using System;
using System.Text;
using Utilities;
using Xunit;

namespace Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void PasswordHasher_StoresPbkdf2InIterationsSaltHashForm()
        {
            var stored = PasswordHasher.Hash("s3cret");
            var fields = stored.Split(':');
            Assert.Equal(new[] { 4, 32, 32 }, new[] { fields[0].Length, fields[1].Length, fields[2].Length });
            Assert.Equal("1000", fields[0]);
            Assert.True(PasswordHasher.Verify("s3cret", stored));
            Assert.False(PasswordHasher.Verify("s3cret ", stored));
        }

        [Fact]
        public void PasswordHasher_VerifiesPbkdf2HmacSha1Vector()
        {
            // RFC 6070: P = "password", S = "salt", c = 1, dkLen = 20
            var hash = new byte[] { 0x0c, 0x60, 0xc8, 0x0f, 0x96, 0x1f, 0x0e, 0x71, 0xf3, 0xa9, 0xb5, 0x24, 0xaf, 0x60, 0x12, 0x06, 0x2f, 0xe0, 0x37, 0xa6 };
            var stored = "1:" + Convert.ToBase64String(Encoding.ASCII.GetBytes("salt")) + ":" + Convert.ToBase64String(hash);
            Assert.True(PasswordHasher.Verify("password", stored));
            Assert.Throws<FormatException>(() => PasswordHasher.Verify("password", "x:salt"));
        }
    }
}
