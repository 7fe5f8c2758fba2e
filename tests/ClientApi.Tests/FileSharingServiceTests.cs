/*
 * Shares one source path twice with different contents, downloads the first share, then checks
 * that the second share still delivers the newer text under the same file name.
 */
using System;
using System.IO;
using System.Threading;
using Cyleno.EMS.ClientAPI;
using Xunit;

namespace ClientApi.Tests
{
    public class FileSharingServiceTests
    {
        [Fact]
        public void AFileSharedAgainUnderTheSameNameOutlivesTheEarlierShare()
        {
            string root = Path.Combine(Path.GetTempPath(), "clapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var service = new FileSharingService(Path.Combine(root, "share"));
            Func<string, FileDescriptor> share = text =>
            {
                string source = Path.Combine(root, "logs.zip");
                File.WriteAllText(source, text);
                return service.ShareFile(source, new SharedFileOptions(1), true);
            };
            // Both shares are made before any download, so the second write replaces logs.zip and
            // is shared under the same name as the first.
            FileDescriptor first = share("first"), second = share("second");

            new FileDownloader(first).SaveTo(Directory.CreateDirectory(Path.Combine(root, "a")).FullName);
            // The first transfer frees the transfer port just after its download ends.
            Thread.Sleep(1000);
            string folder = Directory.CreateDirectory(Path.Combine(root, "b")).FullName;
            new FileDownloader(second).SaveTo(folder);

            Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "logs.zip")));
            Directory.Delete(root, true);
        }
    }
}
