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
            // RFC 6070: P = "passwordPASSWORDpassword", S = "saltSALTsaltSALTsaltSALTsaltSALTsalt", c = 4096, dkLen = 25
            var hex = "3d2eec4fe41c849b80c8d83662c0e44a8b291a964cf2f07038";
            var hash = new byte[hex.Length / 2];
            for (var i = 0; i < hash.Length; i++) hash[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            var stored = "4096:" + Convert.ToBase64String(Encoding.ASCII.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt")) + ":" + Convert.ToBase64String(hash);
            Assert.True(PasswordHasher.Verify("passwordPASSWORDpassword", stored));
            Assert.Throws<FormatException>(() => PasswordHasher.Verify("password", "x:salt"));
        }
    }
}
