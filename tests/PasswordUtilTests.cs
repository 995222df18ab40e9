using System;
using LogicaDeNegocio;
using Xunit;

namespace Security.Tests
{
    public class PasswordUtilTests
    {
        [Fact]
        public void GetHash_ValidatesOnlyItsOwnPassword()
        {
            string hash = PasswordUtil.GetHash("123456789");

            Assert.True(PasswordUtil.ValidatePass("123456789", hash));
            Assert.False(PasswordUtil.ValidatePass("123456780", hash));
        }

        [Fact]
        public void ValidatePass_AcceptsHashWhosePlusSignsCameBackAsSpaces()
        {
            string hash;
            // Each call gives a different hash, so the loop repeats until one contains '+'. This
            // makes the test actually cover a '+' that URL decoding would turn into a space.
            do
            {
                hash = PasswordUtil.GetHash("123456789");
            } while (!hash.Contains("+"));

            Assert.True(PasswordUtil.ValidatePass("123456789", hash.Replace("+", " ")));
        }

        [Fact]
        public void ValidatePass_RefusesHashShorterThanSha512()
        {
            // 63 bytes, one short of a SHA-512 digest's 64.
            string shortHash = Convert.ToBase64String(new byte[63]);

            Assert.False(PasswordUtil.ValidatePass("", shortHash));
        }
    }
}
