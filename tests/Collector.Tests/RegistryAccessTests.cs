using System;
using ixtaNex;
using Xunit;

namespace Collector.Tests
{
    public class RegistryAccessTests
    {
        [Fact]
        public void ReadsBackWhatItWritesAndDefaultsWhatIsMissing()
        {
            RegistryAccess reg = RegistryAccess.getInstance();
            // A unique key per run, removed in finally together with its subkeys.
            string path = "Tests-" + Guid.NewGuid().ToString("N");
            try
            {
                reg.setString(path + "/config", "Host", "vc1");
                // '/' and '\\' address the same key, as the mixed reads below show.
                reg.setInt(path + "\\config", "Port", 443);
                reg.setBoolean(path + "/config", "Collection", false);
                reg.setString(path + "/config", "Flag", "true");

                Assert.Equal("vc1", reg.getString(path + "\\config", "Host", "x"));
                Assert.Equal(443, reg.getInt(path + "/config", "Port", 0));
                Assert.False(reg.getBoolean(path + "/config", "Collection", true));
                // The string "true" reads back as boolean true.
                Assert.True(reg.getBoolean(path + "/config", "Flag", false));
                // ".." steps up one key, as RegistrySettings reads the product key.
                Assert.Equal("vc1", reg.getString(path + "/config/sub/..", "Host", "x"));
                Assert.Equal(new[] { "config" }, reg.getKeys(path));

                Assert.Equal("d", reg.getString(path + "/config", "Missing", "d"));
                // getStringQuietly returns the given default for a missing key.
                Assert.Null(reg.getStringQuietly(path + "/Nowhere", "Host", null));
                // A value that is not a number gives the default.
                Assert.Equal(7, reg.getInt(path + "/config", "Host", 7));
                Assert.True(reg.getBoolean(path + "/Nowhere", "Collection", true));
                Assert.Empty(reg.getKeys(path + "/Nowhere"));

                reg.removeValue(path + "/config", "Port");
                Assert.Equal(-1, reg.getInt(path + "/config", "Port", -1));
            }
            finally
            {
                reg.removeKey(path);
            }
            // getKeys of a missing key is empty rather than an error.
            Assert.Empty(reg.getKeys(path));
        }
    }
}
