using System;
using System.IO;
using Xunit;

namespace MLoaderNF.Tests;

public class LocalHashTests
{
    [Fact]
    public void ReadsEachComponentsHashtagAndGivesEmptyWhenMissing()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mloader-" + Guid.NewGuid()) + "/";
        Directory.CreateDirectory(folder + "bin/rules");
        var updater = new Updater { ImagePath = folder };
        Assert.Equal("", updater.GetLocalHashByComponentName("mrh"));

        File.WriteAllText(folder + "bin/hashtag", "binhash");
        File.WriteAllText(folder + "bin/rules/hashtag", "rulehash");
        File.WriteAllText(folder + "hashtag", "loaderhash");
        Assert.Equal("binhash", updater.GetLocalHashByComponentName("mrh"));
        Assert.Equal("rulehash", updater.GetLocalHashByComponentName("rules"));
        Assert.Equal("loaderhash", updater.GetLocalHashByComponentName("loader35"));
        Assert.Equal("loaderhash", updater.GetLocalHashByComponentName("loader45"));
        Directory.Delete(folder, true);
    }
}
