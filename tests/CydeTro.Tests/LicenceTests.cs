using System.Linq;
using Http;
using Licensing;
using Xunit;

namespace CydeTro.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void StoredSecretsRoundTripThroughTheEncoding()
        {
            string encoded = JsonEncoder.EncodeString("p4ss wörd");
            Assert.NotEqual("p4ss wörd", encoded);
            Assert.Equal("p4ss wörd", JsonEncoder.DecodeString(encoded));
        }

        [Fact]
        public void ActivationWithAnyKeyIsRefusedAndProStaysOff()
        {
            Sandbox.Ensure();
            Assert.NotEqual("OK", LicenseManager.Activate("ANY-KEY-1234"));
            Assert.False(LicenseManager.IsActivated());
            Assert.Contains(Sandbox.Web.Received.ToList(), r => r.Key.EndsWith("/store/activate.php") && r.Value.Contains("key=ANY-KEY-1234"));
        }
    }
}
