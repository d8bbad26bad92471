/*
 * Keeps three components current against a remote store. For each component, a hashtag file in its
 * remote folder names the latest build, and a hashtag file at the matching local path names the
 * installed one. CheckUpdate compares the two. UpdateComponent downloads latest.zip next to the
 * program, unpacks it with the matching Release method and writes the new hash locally. Outcomes
 * are reported in the public status field, so callers read it after each call. A loader install
 * renames the files it replaces to .old, restarts the program and exits, and the next Updater
 * constructor deletes those .old files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Ionic.Zip;


namespace MLoaderNF;

class Updater
{
    public bool bLoadWebshellRule;
    public bool bForceUpdate = false;
    public Error.Status status;
    public string LatestRuleHash = "";
    public string LatestBinHash = "";
    public string LatestLoaderHash = "";
    public string LocalRuleHash = "";
    public string LocalBinHash = "";
    public string LocalLoaderHash = "";
    public string ImagePath = "";
    /// <summary>
    /// Root of the remote store, taken from the MLOADER_BUCKET environment variable when it is set.
    /// Component folders are appended after a slash.
    /// </summary>
    private readonly string OSBucketPath = Environment.GetEnvironmentVariable("MLOADER_BUCKET") ?? "https://updates-bucket.example";
    public string error = "";
    
    public Updater()
    {
        // Every local path below is built by appending directly to ImagePath with no separator, so
        // ImagePath must end with one.
        ImagePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        GetLocalHash();
        FinishUpdate();
    }
    
    /// <summary>
    /// Deletes top-level .old files left by a loader install. The one-second pause runs only when
    /// there is something to delete, giving the process that just exited a moment to release those
    /// files.
    /// </summary>
    public void FinishUpdate()
    {
        string[] files = Directory.GetFiles(ImagePath, "*.old", SearchOption.TopDirectoryOnly);
        if (files.Length == 0)
        {
            return;
        }
        Thread.Sleep(1000);
        foreach (string file in files)
        {
            File.Delete(file);
        }
    }
    /// <summary>
    /// After this returns, status is NEED_UPDATE, LATEST or the fetch's error. The remote hash is
    /// stored in its Latest field even when empty, and the labels show that as missing. Equals
    /// compares ordinally, so a local "abc" plus a newline against a remote "abc" counts as needing
    /// an update.
    /// </summary>
    public void CheckUpdate(string component)
    {
        string LocalHash = GetLocalHashByComponentName(component);
        string LatestHash = GetLatestHashByComponentName(component);
        switch (component)
        {
            case "rules":
                LatestRuleHash = LatestHash;
                break;
            case "mrh":
                LatestBinHash = LatestHash;
                break;
            case "loader35":
            // Both loader names share a single latest hash and a single local hash file.
            case "loader45":
                LatestLoaderHash = LatestHash;
                break;
        }

        if (LatestHash.Length  == 0)
        {
            // A network failure set by the fetch is kept, so callers can tell it apart.
            if (status != Error.Status.ERROR_NET_FAILURE)
            {
                status = Error.Status.ERROR_EMPTY_REMOTE_HASH;
            }
            return;
        }
        if (!LocalHash.Equals(LatestHash)) {
            status = Error.Status.ERROR_NEED_UPDATE;
        }
        else
        {
            status = Error.Status.ERROR_LATEST;
        }
    }

    /// <summary>
    /// Re-reads all three hash files on every call, so a hash just written by a Release method is
    /// picked up. An unknown name returns an empty string.
    /// </summary>
    public string GetLocalHashByComponentName(string component)
    {
        GetLocalHash();
        switch (component)
        {
            case "rules":
                return LocalRuleHash;
            case "mrh":
                return LocalBinHash;
            case "loader35":
                return LocalLoaderHash;
            case "loader45":
                return LocalLoaderHash;
            default:
                return "";
        }
    }
    
    /// <summary>
    /// Downloads the hashtag text from the component's remote folder. An exception sets NET_FAILURE
    /// and keeps its message in error, and an empty body sets EMPTY_REMOTE_HASH; otherwise status
    /// becomes SUCCESS. The text is returned untrimmed.
    /// </summary>
    public string GetLatestHashByComponentName(string component)
    {
        string latestUri = OSBucketPath + "/" + component + "/";
        string hash;
        try
        {
            WebClient webClient = new WebClient();
            hash = webClient.DownloadString(latestUri + "hashtag");
        }
        catch (Exception e)
        {
            error = e.Message;
            status = Error.Status.ERROR_NET_FAILURE;
            return "";
        }

        if (hash.Length == 0)
        {
            status = Error.Status.ERROR_EMPTY_REMOTE_HASH;
            return "";
        }
            
        status = Error.Status.ERROR_SUCCESS;
        return hash;
    }

    /// <summary>
    /// An empty ImagePath stops before any network use. CheckUpdate runs first, so the Latest hash
    /// written afterward is the one fetched now. The download proceeds on NEED_UPDATE, or whenever
    /// bForceUpdate is set even if the check failed. With LATEST and no force nothing happens, and
    /// status stays LATEST, on which the page's install loops stop.
    /// </summary>
    public void UpdateComponent(string component)
    {
        WebResponse? response;
        ManualResetEvent manualResetEvent;
        string latestUri = OSBucketPath + "/" + component + "/";
        if (ImagePath.Length == 0)
        {
            status = Error.Status.ERROR_INVAILD_BASE_DIR;
            return;
        }
        CheckUpdate(component);
        if (status == Error.Status.ERROR_NEED_UPDATE || bForceUpdate == true)
        {
            try
            {
                response = null;
                WebRequest? req = WebRequest.Create(latestUri+"latest.zip");
                response = req.GetResponse();
                if (response == null)
                {
                    status = Error.Status.ERROR_GET_LATEST_FAILURE;
                    return;
                }
                // The copy runs on a pool thread while this thread blocks on the event, so the
                // method stays synchronous for its caller.
                manualResetEvent = new ManualResetEvent(false);
                Exception? copyError = null;
                ThreadPool.QueueUserWorkItem(delegate(object obj)
                {
                    // A failure here is handed back to this thread's catch, and the event is set
                    // whatever happens, so the wait below always ends.
                    try
                    {
                        using Stream? responseStream = response.GetResponseStream();
                        using Stream? fileStream = new FileStream(ImagePath + component + ".zip", FileMode.Create);
                        // Copies in 1024-byte chunks until Read returns 0, writing to ImagePath
                        // plus the component name plus .zip, the name the Release methods open.
                        byte[] buffer = new byte[1024];
                        int size = responseStream.Read(buffer, 0, buffer.Length);
                        while (size > 0)
                        {
                            fileStream.Write(buffer, 0, size);
                            size = responseStream.Read(buffer, 0, buffer.Length);
                        }
                        responseStream.Close();
                        fileStream.Close();
                    }
                    catch (Exception e)
                    {
                        copyError = e;
                    }
                    finally
                    {
                        manualResetEvent.Set();
                    }
                }, null);
                manualResetEvent.WaitOne();
                if (copyError != null)
                {
                    throw copyError;
                }
            }
            catch (Exception e)
            {
                status = Error.Status.ERROR_NET_FAILURE;
                return;
            }
            
            // The loader cases do not come back here, because ReleaseLoader exits the process. An
            // unknown component is downloaded, nothing is unpacked, and status still ends as
            // SUCCESS.
            switch (component)
            {
                case "mrh":
                    ReleaseMRH();
                    break;
                case "rules":
                    ReleaseRules();
                    break;
                case "loader35":
                    ReleaseLoader(component);
                    break;
                case "loader45":
                    ReleaseLoader(component);
                    break;
            }
            status = Error.Status.ERROR_SUCCESS;
        }
    }

    /// <summary>
    /// Unpacks rules.zip into bin/rules, skipping entries with an empty file name such as folder
    /// entries. When bLoadWebshellRule is false, each entry whose name contains "webshell" becomes
    /// an empty file of the same name, so the file exists but holds no rules. The new hash is
    /// written and the zip removed only after every entry is handled.
    /// </summary>
    public void ReleaseRules()
    {
        using (var rules = ZipFile.Read(ImagePath+"rules.zip"))
        {
            foreach (ZipEntry e in rules)
            {
                var entryFileName = e.FileName;
                string fileFullPath = Path.GetFullPath(Path.Combine(ImagePath + "bin/rules", entryFileName));
                // An entry whose name climbs out of bin/rules is skipped.
                if (Path.GetFileName(fileFullPath).Length != 0 && fileFullPath.StartsWith(Path.GetFullPath(ImagePath + "bin/rules/")))
                {
                    var fileDirName = Path.GetDirectoryName(fileFullPath);
                    Directory.CreateDirectory(fileDirName);
                    if (bLoadWebshellRule == false && entryFileName.Contains("webshell")) {
                        File.Create(fileFullPath).Close();
                        continue;
                    }
                    e.Extract(ImagePath + "bin/rules", ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }
        File.WriteAllText(ImagePath + "bin/rules/hashtag", LatestRuleHash);
        File.Delete(ImagePath+"rules.zip");
        status = Error.Status.ERROR_SUCCESS;
    }

    /// <summary>
    /// Unpacks the loader zip into the install folder itself. A file about to be replaced is first
    /// renamed with an .old suffix, because a running program's own files can be renamed but not
    /// overwritten; FinishUpdate deletes them on the next start.
    /// </summary>
    public void ReleaseLoader(String component)
    {
        using (var zip = ZipFile.Read(ImagePath + component + ".zip"))
        {
            foreach (ZipEntry e in zip)
            {
                var entryFileName = e.FileName;
                string fileFullPath = Path.GetFullPath(Path.Combine(ImagePath, entryFileName));
                // An entry whose name climbs out of the install folder is skipped, and nothing
                // outside it is renamed.
                if (Path.GetFileName(fileFullPath).Length != 0 && fileFullPath.StartsWith(Path.GetFullPath(ImagePath)))
                {
                    if (File.Exists(ImagePath+e.FileName))
                    {
                        File.Move(ImagePath+e.FileName, ImagePath+e.FileName+".old");
                    }
                    var fileDirName = Path.GetDirectoryName(fileFullPath);
                    Directory.CreateDirectory(fileDirName);
                    e.Extract(ImagePath, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }
        File.WriteAllText(ImagePath+"hashtag", LatestLoaderHash);
        File.Delete(ImagePath+ component + ".zip");
        status = Error.Status.ERROR_SUCCESS;
        // Starts a fresh copy of the current executable with the install folder as its working
        // directory, then exits at once, so control never returns to UpdateComponent or the page.
        Process process = new Process {StartInfo = {FileName = Process.GetCurrentProcess().MainModule.FileName, WorkingDirectory = ImagePath}};
        process.Start();
        Environment.Exit(0);

        status = Error.Status.ERROR_SUCCESS;
    }

    /// <summary>
    /// Unpacks mrh.zip into bin, decoding entry names as GB2312. Unlike the other Release methods
    /// it leaves status unchanged, and UpdateComponent sets SUCCESS after it returns.
    /// </summary>
    public void ReleaseMRH()
    {
        ReadOptions readOptions = new ReadOptions();
        readOptions.Encoding = Encoding.GetEncoding("GB2312");
        using (var bin = ZipFile.Read(ImagePath + "mrh.zip", readOptions))
        {
            bin.AlternateEncodingUsage = ZipOption.AsNecessary;

            foreach (ZipEntry e in bin)
            {
                var entryFileName = e.FileName;
                string fileFullPath = Path.GetFullPath(Path.Combine(ImagePath + "bin", entryFileName));
                // An entry whose name climbs out of bin is skipped.
                if (Path.GetFileName(fileFullPath).Length != 0 && fileFullPath.StartsWith(Path.GetFullPath(ImagePath + "bin/")))
                {
                    var fileDirName = Path.GetDirectoryName(fileFullPath);
                    Directory.CreateDirectory(fileDirName);
                    e.Extract(ImagePath + "bin", ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }

        File.WriteAllText(ImagePath + "bin/hashtag", LatestBinHash);
        File.Delete(ImagePath + "mrh.zip");
    }

    /// <summary>
    /// Reads each installed hash file whole, keeping any trailing newline, and sets the field to
    /// empty when the file is absent. These paths use backslashes while the Release methods write
    /// with forward slashes, and on Windows both name the same files.
    /// </summary>
    public void GetLocalHash()
    {
        if (File.Exists(ImagePath + "bin\\rules\\hashtag"))
        {
            using (StreamReader streamReader = File.OpenText(ImagePath + "bin\\rules\\hashtag"))
            {
                LocalRuleHash = streamReader.ReadToEnd();
            }
        }
        else
        {
            LocalRuleHash = "";
        }

        if (File.Exists(ImagePath + "bin\\hashtag"))
        {
            using (StreamReader streamReader = File.OpenText(ImagePath + "bin\\hashtag"))
            {
                LocalBinHash = streamReader.ReadToEnd();
            }
        }
        else
        {
            LocalBinHash = "";
        }

        if (File.Exists(ImagePath + "hashtag"))
        {
            using (StreamReader streamReader = File.OpenText(ImagePath + "hashtag"))
            {
                LocalLoaderHash = streamReader.ReadToEnd();
            }
        }
        else
        {
            LocalLoaderHash = "";
        }
    }
}
