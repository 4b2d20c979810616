using System.Threading.Tasks;
using System.Windows.Forms;
using PstSearch.Addin.Licensing.UI;
using PstSearch.Core;
using PstSearch.Core.Licensing;
using Xunit;

namespace PstSearch.Tests
{
    public class ActivationFormTests
    {
        // A malformed or empty key comes back INVALID_KEY before any server call: the dialog
        // shows the invalid-key text and the licence service is never started.
        [Fact]
        public async Task BadKey_ShowsInvalidKey_WithoutServerCall()
        {
            // No message loop here: the form must not install its own context on the test thread.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            try
            {
                using (var f = new ActivationForm())
                {
                    foreach (var key in new[] { "PSTS-12345", "" })
                    {
                        f.ResultLabel.Text = "";
                        await f.ActivateAsync(key);
                        Assert.Equal(Loc.L("lic.err.invalid_key"), f.ResultLabel.Text);
                    }
                }
            }
            finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
            Assert.Equal(LicenseState.Unknown, LicenseService.Instance.State);
            Assert.False(LicenseService.Instance.WaitReady(0));
        }
    }
}
