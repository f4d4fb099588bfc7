/*
 * Tests the password hasher and the config.ini reader and writer. Hashing the same password twice
 * must give different hashes that both verify, while a stored plain-text password is treated as
 * legacy and compared directly. The config test rewrites the real config.ini next to the test
 * assembly and puts the saved text back in finally, so later tests see the original file.
 */
using System;
using System.IO;
using IXVONOR.Services.Auth;
using IXVONOR.Services.Config;
using Xunit;

namespace IXVONOR.Tests
{
    public class PasswordHasherTests
    {
        [Fact]
        public void Hash_DogruParolaylaDogrulanir_YanlisParolaylaDogrulanmaz()
        {
            var ozet = PasswordHasher.Hash("gizli123");
            Assert.False(PasswordHasher.IsLegacyHash(ozet));
            Assert.True(PasswordHasher.Verify("gizli123", ozet));
            Assert.False(PasswordHasher.Verify("gizli124", ozet));
            Assert.NotEqual(ozet, PasswordHasher.Hash("gizli123"));
        }

        [Fact]
        public void DuzMetinEskiParola_TaninirVeDogrulanir()
        {
            Assert.True(PasswordHasher.IsLegacyHash("1234"));
            Assert.True(PasswordHasher.Verify("1234", "1234"));
            Assert.False(PasswordHasher.Verify("12345", "1234"));
            Assert.False(PasswordHasher.Verify("", "1234"));
            // A malformed stored value such as "a:b" must not verify.
            Assert.False(PasswordHasher.Verify("1234", "a:b"));
        }
    }

    /// <summary>ConfigHelper reads config.ini beside the running assembly (the test ships one on localhost).</summary>
    public class ConfigHelperTests
    {
        [Fact]
        public void DegerYazilirVeOkunur_BilinmeyenAnahtarNull_VarsayilanlarGecerli()
        {
            var yol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
            var eski = File.ReadAllText(yol);
            try
            {
                ConfigHelper.SetValue("KIOSKNO", "5");
                ConfigHelper.SetValue("YENIANAHTAR", "deger");
                Assert.Equal(5, ConfigHelper.GetKioskNo());
                // The key is read back in a different case than it was written, so lookups must
                // ignore case.
                Assert.Equal("deger", ConfigHelper.GetValue("yenianahtar"));
                Assert.Null(ConfigHelper.GetValue("OLMAYAN"));

                // With an unparsable kiosk number and no COM entry left in the file, the getters
                // fall back to kiosk 1 and COM1.
                File.WriteAllText(yol, "KIOSKNO:abc\r\n");
                Assert.Equal(1, ConfigHelper.GetKioskNo());
                Assert.Equal("COM1", ConfigHelper.GetComPortNumarasi());
            }
            finally
            {
                File.WriteAllText(yol, eski);
            }
        }
    }
}
