using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>Microphones, through winmm's wave-in devices, and a meter on one of them.</summary>
internal static class Audio
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WAVEINCAPS { public ushort wMid, wPid; public uint vDriverVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwFormats; public ushort wChannels, wReserved1; }

    [DllImport("winmm.dll")] static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "waveInGetDevCapsW")] static extern uint waveInGetDevCaps(UIntPtr id, ref WAVEINCAPS caps, uint size);

    /// <summary>The microphones Windows lists; the first is the default one.</summary>
    public static List<Mic> List()
    {
        var mics = new List<Mic>();
        try
        {
            uint n = waveInGetNumDevs();
            for (uint i = 0; i < n; i++)
            {
                var caps = new WAVEINCAPS();
                if (waveInGetDevCaps((UIntPtr)i, ref caps, (uint)Marshal.SizeOf(typeof(WAVEINCAPS))) == 0)
                    mics.Add(new Mic { Id = i.ToString(), Name = caps.szPname, IsDefault = i == 0 });
            }
        }
        catch (Exception e) { Sys.Note("mics: couldn't list them (" + e.GetType().Name + ")"); }
        return mics;
    }

    /// <summary>Listens to one microphone so the window can show how loud it hears the person.</summary>
    public sealed class Listener : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        struct WAVEHDR { public IntPtr lpData; public uint dwBufferLength, dwBytesRecorded; public IntPtr dwUser; public uint dwFlags, dwLoops; public IntPtr lpNext, reserved; }
        [DllImport("winmm.dll")] static extern uint waveInOpen(out IntPtr handle, UIntPtr id, byte[] format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] static extern uint waveInClose(IntPtr handle);
        [DllImport("winmm.dll")] static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] static extern uint waveInStart(IntPtr handle);
        [DllImport("winmm.dll")] static extern uint waveInReset(IntPtr handle);
        const int WHDR_DONE = 1, Bytes = 1600;   // a buffer holds 50 ms
        static readonly int HeaderSize = Marshal.SizeOf(typeof(WAVEHDR)), FlagsAt = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");
        readonly IntPtr handle;
        readonly IntPtr[] headers = new IntPtr[4];

        public Listener(string id)
        {
            // 16 kHz mono 16-bit PCM.
            byte[] format = { 1, 0, 1, 0, 0x80, 0x3E, 0, 0, 0, 0x7D, 0, 0, 2, 0, 16, 0, 0, 0 };
            uint r = waveInOpen(out handle, (UIntPtr)uint.Parse(id), format, IntPtr.Zero, IntPtr.Zero, 0);
            if (r != 0) throw new IOException("That microphone didn't open (error " + r + ").");
            // The buffers take turns: the microphone fills them, Peak reads each filled one and hands it back.
            for (int i = 0; i < headers.Length; i++)
            {
                headers[i] = Marshal.AllocHGlobal(HeaderSize);
                Marshal.StructureToPtr(new WAVEHDR { lpData = Marshal.AllocHGlobal(Bytes), dwBufferLength = Bytes }, headers[i], false);
                waveInPrepareHeader(handle, headers[i], (uint)HeaderSize);
                waveInAddBuffer(handle, headers[i], (uint)HeaderSize);
            }
            waveInStart(handle);
        }

        /// <summary>The loudest level heard since the last call, 0 to 1.</summary>
        public float Peak()
        {
            int peak = 0;
            foreach (IntPtr h in headers)
            {
                if ((Marshal.ReadInt32(h, FlagsAt) & WHDR_DONE) == 0) continue;
                var hdr = (WAVEHDR)Marshal.PtrToStructure(h, typeof(WAVEHDR));
                for (int i = 0; i + 1 < hdr.dwBytesRecorded; i += 2) peak = Math.Max(peak, Math.Abs((int)Marshal.ReadInt16(hdr.lpData, i)));
                waveInAddBuffer(handle, h, (uint)HeaderSize);
            }
            return Math.Min(1f, peak / 32767f);
        }

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            waveInReset(handle);
            foreach (IntPtr h in headers)
            {
                waveInUnprepareHeader(handle, h, (uint)HeaderSize);
                Marshal.FreeHGlobal(((WAVEHDR)Marshal.PtrToStructure(h, typeof(WAVEHDR))).lpData);
                Marshal.FreeHGlobal(h);
            }
            waveInClose(handle);
        }
    }
}

/// <summary>The scheduled "zalriVia Update" task, through schtasks.exe.</summary>
internal static class UpdateTask
{
    public const string Name = Config.UpdateTaskName;

    public static void Ensure(string exe) { Ensure(exe, Name); }

    public static void Ensure(string exe, string name)
    {
        if (Sys.Sandbox) { Sys.Note("  sandbox: would add the scheduled task \"" + name + "\" for " + exe); return; }
        // The installer records the task itself.
        Run("/Create /F /SC DAILY /ST 12:00 /TN \"" + name + "\" /TR \"\\\"" + exe + "\\\" --update\"");
    }

    public static void Remove(string name)
    {
        if (Sys.Sandbox) { Sys.Note("  sandbox: would delete the scheduled task \"" + name + "\""); return; }
        Run("/Delete /F /TN \"" + name + "\"");
    }

    static int Run(string args)
    {
        try
        {
            using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit(30000);
                Sys.Note("  schtasks " + args + ": exit " + p.ExitCode);
                return p.ExitCode;
            }
        }
        catch (Exception e) { Sys.Note("  schtasks didn't run: " + e.Message); return -1; }
    }
}

/// <summary>Whether a file carries a valid signature of the named publisher (WinVerifyTrust, then the signer's name).</summary>
internal static class Trust
{
    public static bool SignedBy(string file, string publisher)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
        try
        {
            if (!Verified(file)) return false;
            var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file);
            return cert.Subject.IndexOf("CN=" + publisher, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   cert.Subject.IndexOf("O=" + publisher, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileInfo { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile, pgKnownSubject; }
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData { public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference; public uint dwProvFlags, dwUIContext; }
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

    static bool Verified(string file)
    {
        var info = new FileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(FileInfo)), pcwszFilePath = file };
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            var data = new TrustData { cbStruct = (uint)Marshal.SizeOf(typeof(TrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pInfo };
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally { Marshal.FreeHGlobal(pInfo); }
    }
}

/// <summary>Focus Assist (quiet hours), read from its WNF state: below 0 unknown, 0 off, above 0 a profile.</summary>
internal static class Wnf
{
    [DllImport("ntdll.dll")] static extern int NtQueryWnfStateData(ref ulong name, IntPtr type, IntPtr scope, out uint stamp, byte[] buffer, ref uint size);

    public static int QuietHoursProfile()
    {
        try
        {
            ulong name = 0xd83063ea3bf1c75UL;   // WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED
            byte[] buffer = new byte[4];
            uint size = 4, stamp;
            if (NtQueryWnfStateData(ref name, IntPtr.Zero, IntPtr.Zero, out stamp, buffer, ref size) != 0 || size < 4) return -1;
            return BitConverter.ToInt32(buffer, 0);
        }
        catch { return -1; }
    }
}
