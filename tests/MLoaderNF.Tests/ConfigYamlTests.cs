/*
 * Checks that every setter on MRHConfig reaches the YAML written by YamlDotNet's default
 * serializer. Some keys differ from the setter names: SetSpecPids writes SpecificPids and
 * SetDeleteFileFlag writes DeleteFile.
 */
using System.Collections;
using Xunit;
using YamlDotNet.Serialization;

namespace MLoaderNF.Tests;

public class ConfigYamlTests
{
    // The setup page fills an MRHConfig from its boxes and serializes it this way into bin/config.yml.
    [Fact]
    public void EveryOptionReachesTheYaml()
    {
        var config = new MRHConfig();
        config.SetScanPaths(new ArrayList { @"C:\web" });
        config.SetSpecPids(new ArrayList { 1234UL });
        config.SetHKLM(new ArrayList { @"SOFTWARE\Run" });
        config.SetHKCU(new ArrayList { @"Software\Run" });
        config.SetDeleteFileFlag(true);
        config.SetThreads(100);

        // Line endings become \n so the expected fragments also match on Windows.
        string yaml = new SerializerBuilder().Build().Serialize(config).Replace("\r\n", "\n");
        Assert.Contains("ScanPaths:\n- C:\\web\n", yaml);
        Assert.Contains("SpecificPids:\n- 1234\n", yaml);
        Assert.Contains("RegScanPaths_HKEY_LOCAL_MACHINE:\n- SOFTWARE\\Run\n", yaml);
        Assert.Contains("RegScanPaths_HKEY_CURRENT_USER:\n- Software\\Run\n", yaml);
        Assert.Contains("DeleteFile: true\n", yaml);
        Assert.Contains("Threads: 100\n", yaml);
    }
}
