/*
 * Checks that the caller's Windows identity changes inside a using block of ImpersonateAccount and
 * comes back once that object is disposed.
 */
using System.Security.Principal;
using Xunit;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Tests
{
    public class ImpersonateAccountTests
    {
        [Fact]
        public void TheBlockRunsAsAnotherUserAndTheFirstUserComesBackAfter()
        {
            string user = WindowsIdentity.GetCurrent().Name;
            using (new ImpersonateAccount())
            {
                Assert.NotEqual(user, WindowsIdentity.GetCurrent().Name);
            }
            Assert.Equal(user, WindowsIdentity.GetCurrent().Name);
        }
    }
}
