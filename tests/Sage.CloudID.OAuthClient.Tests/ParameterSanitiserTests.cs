using System;
using Xunit;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// Rules of <see cref="ParameterSanitiser"/>
    /// </summary>
    public class ParameterSanitiserTests
    {
        /// <summary>
        /// Blank client IDs, scopes and audiences are refused
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("  ")]
        public void BlankValuesAreRefused(string value) {
            var sanitiser = new ParameterSanitiser();
            // Null, empty and whitespace-only values are all refused with ArgumentNullException,
            // not a general ArgumentException.
            Assert.Throws<ArgumentNullException>(() => sanitiser.SanitiseClientID(value));
            Assert.Throws<ArgumentNullException>(() => sanitiser.SanitiseScope(value));
            Assert.Throws<ArgumentNullException>(() => sanitiser.SanitiseAudience(value));
        }

        /// <summary>
        /// Values are trimmed; the partition is also lower-cased, and null becomes empty
        /// </summary>
        [Fact]
        public void ValuesAreTrimmedAndPartitionLowerCased() {
            var sanitiser = new ParameterSanitiser();
            // Only the partition is lower-cased; the client ID keeps its case.
            Assert.Equal("Client", sanitiser.SanitiseClientID(" Client "));
            Assert.Equal("openid offline", sanitiser.SanitiseScope("\topenid offline\n"));
            Assert.Equal("https://api.example.test", sanitiser.SanitiseAudience(" https://api.example.test "));
            Assert.Equal("tenant a", sanitiser.SanitiseStoragePartition("  Tenant A "));
            // A null partition becomes empty rather than throwing, so having no partition is a
            // valid key.
            Assert.Equal(string.Empty, sanitiser.SanitiseStoragePartition(null));
        }
    }
}
