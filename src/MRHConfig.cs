/*
 * Holds scan settings in public fields with defaults: scan and delete switches, size limits in
 * megabytes, a thread count, and lists of file paths, process ids and registry paths. Each list
 * setter clears its own list before copying into it. So a setter replaces the list rather than
 * appending to it, and later changes to the caller's list do not reach this object.
 */
using System;
using System.Collections;

namespace MLoaderNF;

class MRHConfig
{
    public ArrayList SpecialFiles = new ArrayList();
    public bool DeleteFile = false;
    public bool DeleteReg = false;
    public bool TerminateProcess = false;
    public bool ScanProcess = false;
    public bool ScanFile = false;
    public bool ScanReg = false;
    public bool KernelMode = false;
    public ArrayList ScanPaths = new ArrayList();
    /// <summary>
    /// Defaults are 50 MB per file, 500 MB of process memory and one thread; the setters store any
    /// value as given.
    /// </summary>
    public ulong MaxFileSizeMB = 50;
    public ulong MaxProcMemMB = 500;
    public ulong Threads = 1;
    public ArrayList SpecificPids = new ArrayList();
    public ArrayList RegScanPaths_HKEY_LOCAL_MACHINE = new ArrayList();
    public ArrayList RegScanPaths_HKEY_CURRENT_USER = new ArrayList();

    /// <summary>
    /// A null argument leaves ScanPaths empty and then throws. A non-string element throws partway
    /// through, leaving only the strings before it.
    /// </summary>
    public void SetScanPaths(ArrayList paths)
    {
        ScanPaths.Clear();
        foreach (String p in paths)
        {
            ScanPaths.Add(p);
        }
    }
    
    /// <summary>
    /// Elements must be boxed ulong. Unboxing a boxed int such as 1234 to ulong throws
    /// InvalidCastException, even though the value fits.
    /// </summary>
    public void SetSpecPids(ArrayList pids)
    {
        SpecificPids.Clear();
        foreach (ulong i in pids)
        {
            SpecificPids.Add(i);
        }
    }

    public void SetHKLM(ArrayList paths)
    {
        RegScanPaths_HKEY_LOCAL_MACHINE.Clear();
        foreach (String p in paths)
        {
            RegScanPaths_HKEY_LOCAL_MACHINE.Add(p);
        }
    }
    
    public void SetHKCU(ArrayList paths)
    {
        RegScanPaths_HKEY_CURRENT_USER.Clear();
        foreach (String p in paths)
        {
            RegScanPaths_HKEY_CURRENT_USER.Add(p);
        }
    }

    public void SetMaxFileSize(ulong size)
    {
        MaxFileSizeMB = size;
    }
    
    public void SetThreads(ulong threads)
    {
        Threads = threads;
    }
    
    public void SetMaxProcSize(ulong size)
    {
        MaxProcMemMB = size;
    }
    
    public void SetDeleteFileFlag(bool flag)
    {
        DeleteFile = flag;
    }
    
    public void SetDeleteRegFlag(bool flag)
    {
        DeleteReg = flag;
    }
    
    public void SetKernelModeFlag(bool flag)
    {
        KernelMode = flag;
    }
    
    public void SetTerminateProc(bool flag)
    {
        TerminateProcess = flag;
    }
    
    public void SetScanFile(bool flag)
    {
        ScanFile = flag;
    }
    
    public void SetScanReg(bool flag)
    {
        ScanReg = flag;
    }
    
    public void SetScanProcess(bool flag)
    {
        ScanProcess = flag;
    }
}
