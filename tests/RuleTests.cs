using System;
using System.Text;
using Xunit;

namespace LanleNo.Tests
{
    // Règles sur lesquelles reposent les jobs.
    public class RuleTests
    {
        [Fact]
        public void SignatureRefusals()
        {
            byte[] data = Encoding.UTF8.GetBytes("{\"format\":1}");
            Assert.False(Sig.Verify(data, Convert.ToBase64String(new byte[63])));
            Assert.False(Sig.Verify(data, "pas du base64 !"));
            byte[] wrong = new byte[64];
            for (int i = 0; i < wrong.Length; i++) wrong[i] = 1;
            Assert.False(Sig.Verify(data, Convert.ToBase64String(wrong)));
        }
    }
}
