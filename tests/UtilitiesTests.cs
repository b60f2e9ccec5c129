/*
 * Checks the PBKDF2 password hasher's stored format and verification, then drives Utilities.exe
 * under a pseudo-terminal and reads the viewadmin row straight from Firebird. This confirms the
 * typed password is stored hashed, that two different verifiers accept it, and that a mismatched
 * confirmation leaves the row unchanged.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Utilities;
using Xunit;

namespace Tests
{
    [Collection("Database")]
    public class UtilitiesTests
    {
        [Fact]
        public void PasswordHasher_StoresPbkdf2InIterationsSaltHashForm()
        {
            var stored = PasswordHasher.Hash("s3cret");
            var fields = stored.Split(':');
            // "100000" is six characters, and 32 Base64 characters with no padding encode 24
            // bytes, so salt and hash are 24 bytes each.
            Assert.Equal(new[] { 6, 32, 32 }, new[] { fields[0].Length, fields[1].Length, fields[2].Length });
            Assert.Equal("100000", fields[0]);
            Assert.True(PasswordHasher.Verify("s3cret", stored));
            Assert.False(PasswordHasher.Verify("s3cret ", stored));
        }

        [Fact]
        public void PasswordHasher_VerifiesPbkdf2HmacSha1Vector()
        {
            // RFC 6070: P = "passwordPASSWORDpassword", S = "saltSALTsaltSALTsaltSALTsaltSALTsalt", c = 4096, dkLen = 25
            var hex = "3d2eec4fe41c849b80c8d83662c0e44a8b291a964cf2f07038";
            // Two hex digits per byte, so the 50-digit string gives the 25-byte key the comment's
            // dkLen names.
            var hash = new byte[hex.Length / 2];
            for (var i = 0; i < hash.Length; i++) hash[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            var stored = "4096:" + Convert.ToBase64String(Encoding.ASCII.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt")) + ":" + Convert.ToBase64String(hash);
            Assert.True(PasswordHasher.Verify("passwordPASSWORDpassword", stored));
            // A malformed stored value must raise FormatException rather than return false.
            Assert.Throws<FormatException>(() => PasswordHasher.Verify("password", "x:salt"));
        }
    
        /// <summary>
        /// Runs Utilities.exe as its user does, under a terminal (script gives it one), typing the
        /// password twice at its prompt.
        /// </summary>
        private static string RunPasswordTool(string first, string second)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Utilities.exe");
            // script runs the command on a pseudo-terminal, and its transcript is written to
            // /dev/null.
            var start = new ProcessStartInfo("script", "-qc \"mono " + exe + "\" /dev/null")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (var tool = Process.Start(start))
            {
                // Both answers are written before the tool reads, so it finds them queued at each
                // prompt.
                tool.StandardInput.Write(first + "\n" + second + "\n");
                tool.StandardInput.Flush();
                // Reading starts before the wait so the output pipe is drained and the tool cannot
                // block on a full buffer.
                var output = tool.StandardOutput.ReadToEndAsync();
                // After 30 seconds the tool is killed so a hung prompt fails the test instead of
                // stalling it.
                var ended = tool.WaitForExit(30000);
                if (!ended) tool.Kill();
                Assert.True(ended, "the tool did not end at Enter");
                return output.Result;
            }
        }

        private static string ViewAdminPassword()
        {
            var entity = ConfigurationManager.ConnectionStrings["FBEntities"].ConnectionString;
            // The EF connection string wraps the Firebird one, which is extracted here for a plain
            // FbConnection.
            var provider = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(entity).ProviderConnectionString;
            using (var connection = new FbConnection(provider))
            using (var command = new FbCommand("SELECT PASSWORD FROM FENSATIX_USER WHERE USER_NAME = @NAME", connection))
            {
                connection.Open();
                command.Parameters.Add("@NAME", "viewadmin");
                // The as cast yields null when no viewadmin row exists.
                return command.ExecuteScalar() as string;
            }
        }

        [Fact]
        public void PasswordTool_StoresTheTypedPasswordHashed_AndKeepsItOnMismatch()
        {
            var output = RunPasswordTool("Adm1n!", "Adm1n!");
            Assert.Contains("ViewAdmin password successfully changed", output);
            var stored = ViewAdminPassword();
            Assert.True(PasswordHasher.Verify("Adm1n!", stored));
            // The stored value must be accepted by both hash checkers, not only PasswordHasher.
            Assert.True(PasswordHash.PasswordHash.ValidatePassword("Adm1n!", stored));

            output = RunPasswordTool("first", "second");
            Assert.Contains("Passwords did not match", output);
            // After the mismatch the row still holds the hash stored by the first run.
            Assert.Equal(stored, ViewAdminPassword());
        }
    }
}
