/*
 * Tests the Updater's local file handling: reading each component's stored hashtag and removing
 * what a loader update leaves behind. NewImagePath also gives BucketTests its fresh folders.
 */
using System;
using System.IO;
using Xunit;

namespace MLoaderNF.Tests;

public class LocalFileTests
{
    internal static string NewImagePath()
    {
        // A GUID keeps each folder unique, and the trailing '/' lets callers append relative paths
        // like "bin/hashtag" directly.
        string folder = Path.Combine(Path.GetTempPath(), "mloader-" + Guid.NewGuid()) + "/";
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void ReadsEachComponentsHashtagAndGivesEmptyWhenMissing()
    {
        string folder = NewImagePath();
        Directory.CreateDirectory(folder + "bin/rules");
        var updater = new Updater { ImagePath = folder };
        // bin/rules exists but no hashtag file does, so the read gives an empty string.
        Assert.Equal("", updater.GetLocalHashByComponentName("mrh"));

        File.WriteAllText(folder + "bin/hashtag", "binhash");
        File.WriteAllText(folder + "bin/rules/hashtag", "rulehash");
        // mrh reads bin/hashtag, rules reads bin/rules/hashtag, and both loader components read
        // this root hashtag.
        File.WriteAllText(folder + "hashtag", "loaderhash");
        Assert.Equal("binhash", updater.GetLocalHashByComponentName("mrh"));
        Assert.Equal("rulehash", updater.GetLocalHashByComponentName("rules"));
        Assert.Equal("loaderhash", updater.GetLocalHashByComponentName("loader35"));
        Assert.Equal("loaderhash", updater.GetLocalHashByComponentName("loader45"));
    }

    [Fact]
    public void FinishUpdateRemovesWhatALoaderUpdateLeft()
    {
        string folder = NewImagePath();
        File.WriteAllText(folder + "MLoaderNF.exe.old", "old");
        File.WriteAllText(folder + "MLoaderNF.exe", "new");
        new Updater { ImagePath = folder }.FinishUpdate();
        Assert.False(File.Exists(folder + "MLoaderNF.exe.old"));
        Assert.True(File.Exists(folder + "MLoaderNF.exe"));
    }
}
