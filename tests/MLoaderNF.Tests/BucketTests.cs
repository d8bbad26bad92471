/*
 * Tests the Updater against a local bucket served by a Python script that is started once for the
 * whole class. The fixture builds mrh, rules and loader45 content in a temp folder, starts the
 * script, reads its address from the first output line and publishes it in MLOADER_BUCKET. Each
 * test gives its Updater a fresh empty ImagePath, so nothing is installed beforehand. It then
 * drives CheckUpdate and UpdateComponent and inspects status, the stored hashes and the files left
 * on disk. MLOADER_BUCKET is process-wide, so a test that changes it must restore the fixture
 * address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MLoaderNF.Tests;

// Starts the stand-in update bucket (stubs/update-bucket) on content made here, and points
// the program at it through MLOADER_BUCKET.
public class BucketFixture : IDisposable
{
    private readonly Process bucket;
    public readonly string Address;

    public BucketFixture()
    {
        // The content root ends in '/', so the component folders below are built by plain
        // concatenation.
        string content = LocalFileTests.NewImagePath();
        Directory.CreateDirectory(content + "mrh/sub");
        File.WriteAllText(content + "mrh/MRH32.exe", "scanner");
        File.WriteAllText(content + "mrh/sub/a.txt", "in a sub-folder");
        // A non-ASCII file name, checked after extraction in ChecksAndUpdatesMrh.
        File.WriteAllText(content + "mrh/中文.txt", "chinese name");
        Directory.CreateDirectory(content + "rules");
        File.WriteAllText(content + "rules/webshell.yara", "rule webshell { condition: true }");
        File.WriteAllText(content + "rules/base.yara", "rule base { condition: true }");
        Directory.CreateDirectory(content + "loader45");
        File.WriteAllText(content + "loader45/MLoaderNF.exe", "loader");

        // Climbs from the test output folder until one of its parents holds the script. Trimming
        // the trailing '/' makes GetDirectoryName return the parent instead of the same folder. If
        // no parent holds the script, the loop reaches the root, where GetDirectoryName gives null
        // and Path.Combine throws.
        string script = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(script, "stubs/update-bucket/bucket.py")))
        {
            script = Path.GetDirectoryName(script.TrimEnd('/'));
        }
        bucket = Process.Start(new ProcessStartInfo("python3")
        {
            Arguments = "\"" + Path.Combine(script, "stubs/update-bucket/bucket.py") + "\" \"" + content + "\" 0",
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // ReadLine waits for the script's first output line, which must start with "serving ". The
        // rest of that line is the base address that the tests append component paths to.
        Address = bucket.StandardOutput.ReadLine().Substring("serving ".Length);
        Environment.SetEnvironmentVariable("MLOADER_BUCKET", Address);
    }

    public void Dispose()
    {
        bucket.Kill();
    }
}

public class BucketTests : IClassFixture<BucketFixture>
{
    private readonly BucketFixture fixture;

    public BucketTests(BucketFixture fixture)
    {
        this.fixture = fixture;
    }

    [Fact]
    public void ChecksAndUpdatesMrh()
    {
        string folder = LocalFileTests.NewImagePath();
        var updater = new Updater { ImagePath = folder };
        // The folder has no bin/hashtag, so the local hash is empty and cannot match the served
        // one.
        updater.CheckUpdate("mrh");
        Assert.Equal(Error.Status.ERROR_NEED_UPDATE, updater.status);
        // No hashtag file is written into the content, so this value is one the bucket produces
        // itself.
        string served = new WebClient().DownloadString(fixture.Address + "/mrh/hashtag");
        Assert.Equal(served, updater.LatestBinHash);

        updater.UpdateComponent("mrh");
        Assert.Equal(Error.Status.ERROR_SUCCESS, updater.status);
        Assert.Equal("in a sub-folder", File.ReadAllText(folder + "bin/sub/a.txt"));
        Assert.Equal("chinese name", File.ReadAllText(folder + "bin/中文.txt"));
        Assert.Equal(served, File.ReadAllText(folder + "bin/hashtag"));
        Assert.False(File.Exists(folder + "mrh.zip"));
        // The hashtag saved by the update now equals the served one, so a second check reports the
        // latest version.
        updater.CheckUpdate("mrh");
        Assert.Equal(Error.Status.ERROR_LATEST, updater.status);
    }

    [Fact]
    public void ChecksLoader45IntoTheLoaderHash()
    {
        var updater = new Updater { ImagePath = LocalFileTests.NewImagePath() };
        // loader45 stores its served hash in LatestLoaderHash rather than LatestBinHash.
        updater.CheckUpdate("loader45");
        Assert.Equal(Error.Status.ERROR_NEED_UPDATE, updater.status);
        Assert.Equal(new WebClient().DownloadString(fixture.Address + "/loader45/hashtag"), updater.LatestLoaderHash);
    }

    [Fact]
    public void UpdatesRulesWithAnEmptyWebshellFileUnlessWantedAndForces()
    {
        string folder = LocalFileTests.NewImagePath();
        var updater = new Updater { ImagePath = folder, bLoadWebshellRule = false };
        // With bLoadWebshellRule false, webshell.yara is written empty while base.yara keeps its
        // content. The check that follows still reports the latest version.
        updater.UpdateComponent("rules");
        Assert.Equal("", File.ReadAllText(folder + "bin/rules/webshell.yara"));
        Assert.Equal("rule base { condition: true }", File.ReadAllText(folder + "bin/rules/base.yara"));
        updater.CheckUpdate("rules");
        Assert.Equal(Error.Status.ERROR_LATEST, updater.status);

        updater.bLoadWebshellRule = true;
        // bForceUpdate is set because the rules already count as latest; with it the update writes
        // the webshell rule's real text.
        updater.bForceUpdate = true;
        updater.UpdateComponent("rules");
        Assert.Equal(Error.Status.ERROR_SUCCESS, updater.status);
        Assert.Equal("rule webshell { condition: true }", File.ReadAllText(folder + "bin/rules/webshell.yara"));
    }

    [Fact]
    public void AMissingComponentOrNoBucketIsANetFailureAndWritesNothing()
    {
        string folder = LocalFileTests.NewImagePath();
        var updater = new Updater { ImagePath = folder, bForceUpdate = true };
        // The content has no loader35 folder, so the download fails and reports a net failure.
        updater.UpdateComponent("loader35");
        Assert.Equal(Error.Status.ERROR_NET_FAILURE, updater.status);

        // Binding port 0 gets a free port from the system. Stopping the listener leaves nothing on
        // that port, so connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("MLOADER_BUCKET", "http://127.0.0.1:" + closedPort);
        // The offline Updater still fails after the variable is restored, so the bucket address is
        // taken when the Updater is constructed. Restoring it before the call keeps the other
        // tests on the fixture's bucket.
        var offline = new Updater { ImagePath = folder, bForceUpdate = true };
        Environment.SetEnvironmentVariable("MLOADER_BUCKET", fixture.Address);
        offline.UpdateComponent("mrh");
        Assert.Equal(Error.Status.ERROR_NET_FAILURE, offline.status);
        // Both failures leave the shared folder empty: no zip and no bin folder.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void ADiskErrorWhileSavingTheDownloadIsAFailure()
    {
        string folder = LocalFileTests.NewImagePath();
        // A directory named mrh.zip blocks saving the download. This disk error is reported as
        // ERROR_NET_FAILURE, and no bin folder is created.
        Directory.CreateDirectory(folder + "mrh.zip");
        var updater = new Updater { ImagePath = folder };
        updater.UpdateComponent("mrh");
        Assert.Equal(Error.Status.ERROR_NET_FAILURE, updater.status);
        Assert.False(Directory.Exists(folder + "bin"));
    }
}
