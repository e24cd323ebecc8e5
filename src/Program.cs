/*
 * Installs, updates or removes a game mod by copying its shipped files into the game folder and
 * adding or removing the mod's package in the game's binary file list. Main parses flags, finds
 * the game folder, checks write access (relaunching with elevation if needed), waits for the game
 * to close, then runs either the uninstall or the install path. Both paths edit the file list
 * through Toc.Set, which parses the whole list, changes one entry and writes it back out. Progress
 * lines collect in the shared Log and appear in the final message, or in a log file when Quiet is
 * set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

// Installer for "Play as Sonic" (Mass Effect 1 LE -> Sonic mod).
// Also: "Install Sonic.exe /tocroundtrip <in> <out>" rewrites a file list through
// the same tool and exits.
static class Installer
{
    /// <summary>
    /// The window title for every dialog shown through Say.
    /// </summary>
    const string Title = "Play as Sonic - Mass Effect 1 LE";
    /// <summary>
    /// The mod's package file name; it is both the installed file and the name registered under
    /// BioGame\CookedPCConsole in the file list.
    /// </summary>
    const string Pcc = "SonicME_Sonic.pcc";
    /// <summary>
    /// The files removed from the ASI folder on uninstall.
    /// </summary>
    static readonly string[] AsiFiles = { "LE1SonicME.asi", "SonicME.ini" };
    /// <summary>
    /// Collects one line per action; the final, uninstall and error messages append it so the user
    /// sees what was done before any failure.
    /// </summary>
    static StringBuilder Log = new StringBuilder();
    /// <summary>
    /// Set once in Main before any other method runs; Say and FindGame both change their behaviour
    /// based on it.
    /// </summary>
    static bool Quiet;

    // Message-box wrapper: with /quiet the text goes to SonicME_install.log
    // and the dialogs are answered automatically.
    static DialogResult Say(string text, string title,
        MessageBoxButtons b = MessageBoxButtons.OK,
        MessageBoxIcon i = MessageBoxIcon.None)
    {
        // In quiet mode the message is appended to a log file in the program's own folder rather
        // than shown.
        if (!Quiet) return MessageBox.Show(text, title, b, i);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "SonicME_install.log"), text + "\r\n\r\n");
        // Quiet answers are fixed: the already-installed prompt gets Yes, meaning update/repair;
        // the close-the-game prompt gets Cancel, so a running game makes a quiet run exit.
        return b == MessageBoxButtons.YesNoCancel ? DialogResult.Yes
             : b == MessageBoxButtons.OKCancel    ? DialogResult.Cancel
             : DialogResult.OK;
    }

    /// <summary>
    /// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();

        // This maintenance mode copies the input, then passes it through Toc.Set with a name that
        // is then removed. The result is the list parsed and re-serialized by this code, without
        // the GUI path.
        if (args.Length == 3 && args[0] == "/tocroundtrip")
        {
            File.Copy(args[1], args[2], true);
            Toc.Set(args[2], "none", -1);
            return 0;
        }

        try
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string src  = Path.Combine(here, "SonicME_files");

            // args: optional path to the game folder, /quiet and /uninstall
            Quiet = args.Any(a => a.Trim('/', '-').Equals("quiet", StringComparison.OrdinalIgnoreCase));
            bool uninstall = args.Any(a => a.Trim('/', '-').Equals("uninstall", StringComparison.OrdinalIgnoreCase));
            // The first argument not starting with / or - is taken as the game path; FindGame
            // tries it before the registry.
            string given = args.FirstOrDefault(a => !a.StartsWith("/") && !a.StartsWith("-"));

            string game = FindGame(given);
            if (game == null) return Fail("Mass Effect Legendary Edition was not found, so nothing was changed.");

            string me1  = Path.Combine(game, "Game", "ME1");
            string asi  = Path.Combine(me1, "Binaries", "Win64", "ASI");
            string pcc  = Path.Combine(me1, "BioGame", "CookedPCConsole");
            string toc  = Path.Combine(me1, "BioGame", "PCConsoleTOC.bin");

            // writable?
            if (!CanWrite(Path.Combine(me1, "BioGame")) || !CanWrite(Path.Combine(me1, "Binaries", "Win64")))
            {
                // If already elevated, retrying would fail again, so it stops instead of
                // relaunching forever.
                if (IsAdmin()) return Fail("Windows does not allow changes in\n" + me1 + "\neven with administrator rights.");
                // relaunch elevated
                var a = args.Where(x => x.StartsWith("/") || x.StartsWith("-")).ToList();
                a.Add("\"" + game + "\"");
                try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", a))
                      { Verb = "runas", UseShellExecute = true }); }
                catch (Win32Exception) { return Fail("The game is in a protected folder, so the installer needs administrator rights. Nothing was changed."); }
                return 0;
            }

            // Either the ASI or the package is enough to count as installed, so a partial install
            // still gets the update/uninstall prompt.
            bool installed = File.Exists(Path.Combine(asi, "LE1SonicME.asi")) || File.Exists(Path.Combine(pcc, Pcc));

            if (!uninstall && installed)
            {
                // already here: offer update or uninstall
                var r = Say("The Sonic mod is already installed in\n" + game +
                    "\n\nYes: update / repair it\nNo: uninstall it\nCancel: do nothing",
                    Title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) return 0;
                uninstall = (r == DialogResult.No);
            }

            // the game must not be running
            if (!WaitForGameClosed()) return 0;

            // Uninstall deletes only known files and the sounds folder, then removes the list
            // entry, backing up the list first.
            if (uninstall)
            {
                foreach (string f in AsiFiles) Delete(Path.Combine(asi, f));
                if (Directory.Exists(Path.Combine(asi, "SonicME_sounds"))) Directory.Delete(Path.Combine(asi, "SonicME_sounds"), true);
                Delete(Path.Combine(pcc, Pcc));
                if (File.Exists(toc))
                {
                    Backup(toc);
                    Toc.Set(toc, "BioGame\\CookedPCConsole\\" + Pcc, -1);        // remove
                }
                Say("Sonic was removed. Mass Effect 1 is back to normal.\n\n" + Log, Title,
                      MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // install / update
            if (!Directory.Exists(Path.Combine(src, "Game", "ME1")))
                return Fail("The folder SonicME_files is missing next to this program. Unpack the whole zip first, then run Install Sonic.exe from the unpacked folder.");
            if (!File.Exists(toc))
                return Fail("The game's file list is missing:\n" + toc + "\nStart Mass Effect 1 once (or repair the game in Steam / the EA app), then run this again.");

            // copy everything the mod ships
            string shipped = Path.Combine(src, "Game", "ME1");
            int copied = 0;
            // Mirrors the shipped tree into the game. For example,
            // ...\SonicME_files\Game\ME1\BioGame\CookedPCConsole\SonicME_Sonic.pcc becomes
            // BioGame\CookedPCConsole\SonicME_Sonic.pcc under me1.
            foreach (string s in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string rel = s.Substring(shipped.Length).TrimStart('\\', '/');
                string dst = Path.Combine(me1, rel);
                // An existing SonicME.ini is never overwritten, so a repair keeps the user's
                // settings; new files overwrite old ones.
                if (Path.GetFileName(s).Equals("SonicME.ini", StringComparison.OrdinalIgnoreCase) && File.Exists(dst))
                { Log.AppendLine("Kept your settings: " + rel); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(s, dst, true);
                copied++;
            }
            Log.AppendLine("Copied " + copied + " files.");

            // tell the game's file system to load the mod's cooked file
            Backup(toc);
            // The size comes from the copied package in the game folder, so the package must be
            // among the shipped files; otherwise FileInfo.Length throws and the catch below
            // reports it.
            long sz = new FileInfo(Path.Combine(pcc, Pcc)).Length;
            Toc.Set(toc, "BioGame\\CookedPCConsole\\" + Pcc, sz);
            Log.AppendLine("Added Sonic to the game's file list.");

            // what is still needed
            var needed = new StringBuilder();
            string gameBin = Path.Combine(me1, "Binaries", "Win64");
            // The loader check only tests for the renamed original DLL that its installation
            // leaves behind.
            if (!File.Exists(Path.Combine(gameBin, "bink2w64_original.dll")))
                needed.AppendLine("- The ASI loader is not installed, so the game will not load the mod yet.\n  Install it once: open ME3Tweaks Mod Manager (free, me3tweaks.com/modmanager),\n  go to Tools > Bink Bypasses and install it for LE1.\n");
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The runtime check looks for the three DLLs in the System folder only; any one
            // missing adds the hint.
            if (!File.Exists(Path.Combine(sys, "vcruntime140.dll")) || !File.Exists(Path.Combine(sys, "vcruntime140_1.dll")) ||
                !File.Exists(Path.Combine(sys, "msvcp140.dll")))
                needed.AppendLine("- The Microsoft Visual C++ Redistributable (x64) seems to be missing:\n  https://aka.ms/vs/17/release/vc_redist.x64.exe\n");

            string msg = "Sonic is installed in\n" + game + "\n\n" + Log +
                         "\nStart Mass Effect 1, load a save and press Home to become Sonic.\n" +
                         "Settings: Game\\ME1\\Binaries\\Win64\\ASI\\SonicME.ini";
            if (needed.Length > 0)
                Say(msg + "\n\nSTILL NEEDED:\n" + needed, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                Say(msg, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception e)
        {
            return Fail("Something went wrong:\n" + e.Message + "\n\n" + Log);
        }
    }

    static int Fail(string msg)
    {
        // Every failure shows an error dialog (or log line when quiet) and gives exit code 1.
        Say(msg, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
    }

    static void Delete(string p)
    {
        // A missing file is silently skipped; only real deletions are logged.
        if (File.Exists(p)) { File.Delete(p); Log.AppendLine("Removed " + Path.GetFileName(p)); }
    }

    static void Backup(string toc)
    {
        string b = toc + ".sonicme_backup";
        // The backup is made only once, so it keeps the list as it was before the first change and
        // later runs never overwrite it.
        if (!File.Exists(b)) File.Copy(toc, b);
    }

    static bool CanWrite(string dir)
    {
        // Only access and IO errors mean "not writable"; any other exception reaches Main's catch.
        try { string t = Path.Combine(dir, "sonicme_write_test.tmp"); File.WriteAllText(t, ""); File.Delete(t); return true; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }

    static bool IsAdmin()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    static bool IsGame(string root)
    {
        // A folder counts as the game root only if the 64-bit game executable sits at this fixed
        // relative path.
        return root != null && File.Exists(Path.Combine(root, "Game", "ME1", "Binaries", "Win64", "MassEffect1.exe"));
    }

    static string FindGame(string given)
    {
        var candidates = new List<string>();
        // The given path and its parent are both tried, with a trailing backslash trimmed first so
        // the parent is really one level up.
        if (given != null) { candidates.Add(given); candidates.Add(Path.GetDirectoryName(given.TrimEnd('\\'))); }
        // Both registry views are read because the install key may be written under either; errors
        // are ignored so a missing key just adds nothing.
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            try
            {
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view)
                    .OpenSubKey(@"SOFTWARE\BioWare\Mass Effect Legendary Edition"))
                    if (k != null) candidates.Add(k.GetValue("Install Dir") as string);
            }
            catch { }
        }
        try
        {
            // Adds the default library under the store client's path, then each library listed in
            // its libraryfolders.vdf.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            {
                string steam = k == null ? null : k.GetValue("SteamPath") as string;
                if (steam != null)
                {
                    candidates.Add(Path.Combine(steam, "steamapps", "common", "Mass Effect Legendary Edition"));
                    string libs = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(libs))
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(libs), "\"path\"\\s+\"([^\"]+)\""))
                            candidates.Add(Path.Combine(m.Groups[1].Value.Replace("\\\\", "\\"), "steamapps", "common", "Mass Effect Legendary Edition"));
                }
            }
        }
        catch { }

        foreach (string c in candidates)
        {
            if (string.IsNullOrEmpty(c)) continue;
            string t = Path.GetFullPath(c).TrimEnd('\\', '/');
            // Each candidate is tested as is, then its parent and grandparent. For example,
            // D:\G\Game\ME1 reaches the root D:\G at the grandparent.
            foreach (string hit in new[] { t, Path.GetDirectoryName(t), Path.GetDirectoryName(Path.GetDirectoryName(t)) })
                if (IsGame(hit)) return hit;
        }

        // Quiet runs never open the folder picker; returning null makes Main fail.
        if (Quiet) return null;

        Say("Mass Effect Legendary Edition was not found automatically.\nPlease pick its folder (the one that contains the \"Game\" folder).",
              Title, MessageBoxButtons.OK, MessageBoxIcon.None);
        using (var d = new FolderBrowserDialog { Description = "Pick the Mass Effect Legendary Edition folder" })
        {
            // Keeps asking until a usable folder is picked or the dialog is cancelled; the same
            // three-level test applies to the picked folder.
            while (d.ShowDialog() == DialogResult.OK)
            {
                string hit = new[] { d.SelectedPath, Path.GetDirectoryName(d.SelectedPath),
                                     Path.GetDirectoryName(Path.GetDirectoryName(d.SelectedPath)) }.FirstOrDefault(IsGame);
                if (hit != null) return hit;
                Say("That folder does not contain Game\\ME1\\Binaries\\Win64\\MassEffect1.exe. Please try again.",
                      Title, MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }
        return null;
    }

    static bool WaitForGameClosed()
    {
        // Checks both process names again after each OK, so it only returns true once both are
        // gone.
        while (Process.GetProcessesByName("MassEffect1").Length > 0 || Process.GetProcessesByName("MassEffectLauncher").Length > 0)
        {
            if (Say("Please close Mass Effect (the game and its launcher) first, then press OK.",
                Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
                return false;
        }
        return true;
    }
}

// Reads and writes the game's PCConsoleTOC.bin file list.
// Format (little endian): uint32 magic 0x3AB70C13, uint32 0, int32 binCount,
// `binCount` bin headers {int32 offsetRelativeToHeader, int32 count},
// then entries  {uint16 entrySize, uint16 flags, int32 size, byte[20] sha1,
//                byte[entrySize-28] name (ascii, zero padded)}.
static class Toc
{
    /// <summary>
    /// The lookup table for Hash, built once from a fixed polynomial.
    /// </summary>
    static readonly uint[] T = MakeTable();
    static uint[] MakeTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            // Each byte value is shifted into the top byte and processed MSB-first over eight
            // rounds.
            uint c = i << 24;
            for (int j = 0; j < 8; j++) c = (c & 0x80000000) != 0 ? (c << 1) ^ 0x04C11DB7 : c << 1;
            t[i] = c;
        }
        return t;
    }

    // CRC32 variant the game uses (no reflection)
    public static uint Hash(string fileName)
    {
        uint h = 0;
        // The name is upper-cased first, so the hash ignores case.
        string s = fileName.ToUpperInvariant();
        foreach (char c in s)
        {
            // Each character feeds its low byte, then a second round feeds a zero byte, giving two
            // shift-and-lookup steps per character.
            h = (h >> 8) & 0xFFFFFF ^ T[(h ^ (byte)c) & 0xFF];
            h = (h >> 8) & 0xFFFFFF ^ T[h & 0xFF];
        }
        return h;
    }

    /// <summary>
    /// One list entry as parsed; Flags and Sha are carried through unchanged for existing entries.
    /// </summary>
    class Entry { public ushort Flags; public uint Size; public byte[] Sha; public string Name; }

    // add (size>=0) or remove (size<0) an entry by name
    public static void Set(string path, string name, long size)
    {
        // The whole list is parsed into per-bin entry lists and fully rewritten; there is no
        // in-place edit.
        byte[] data = File.ReadAllBytes(path);
        if (BitConverter.ToUInt32(data, 0) != 0x3AB70C13u) throw new InvalidDataException("unknown file list format: " + path);
        int bins = BitConverter.ToInt32(data, 8);

        var table = new List<Entry>[bins];
        for (int b = 0; b < bins; b++)
        {
            table[b] = new List<Entry>();
            int off = 12 + 8 * b;
            int rel = BitConverter.ToInt32(data, off), count = BitConverter.ToInt32(data, off + 4);
            // A bin's offset is relative to its own header slot, not to the file start.
            int pos = off + rel;
            for (int i = 0; i < count; i++)
            {
                ushort es = BitConverter.ToUInt16(data, pos);
                // The name ends at the first zero byte after the 28-byte fixed part.
                int ne = Array.IndexOf(data, (byte)0, pos + 28);
                table[b].Add(new Entry {
                    Flags = BitConverter.ToUInt16(data, pos + 2),
                    Size  = BitConverter.ToUInt32(data, pos + 4),
                    Sha   = data.Skip(pos + 8).Take(20).ToArray(),
                    Name  = Encoding.ASCII.GetString(data, pos + 28, ne - pos - 28) });
                // A zero entry size marks the last entry, so the stride is rebuilt from the name
                // length rounded up to 4.
                pos += es != 0 ? es : Align(28 + ne - pos - 28 + 1);
            }
        }

        // The bin is chosen by hashing only the part after the last backslash, while entries are
        // matched and stored by full path.
        string cname = name.Substring(name.LastIndexOf('\\') + 1);
        // Any existing entry with the same name is removed from every bin first, so adding twice
        // leaves one entry and removing an absent name changes nothing.
        foreach (var bin in table) bin.RemoveAll(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // New entries get flags 0 and an all-zero hash field.
        if (size >= 0) table[Hash(cname) % (uint)bins].Add(new Entry { Size = (uint)size, Sha = new byte[20], Name = name });

        // rewrite
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(0x3AB70C13u); w.Write(0u); w.Write(bins);
        long headerStart = o.Position;
        // The bin headers are zero placeholders here and are patched after all entries are
        // written, once their positions are known.
        o.Write(new byte[8 * bins], 0, 8 * bins);
        long[] binStart = new long[bins];
        int lastNonEmpty = Array.FindLastIndex(table, l => l.Count > 0);
        for (int b = 0; b < bins; b++)
        {
            binStart[b] = o.Position;
            for (int i = 0; i < table[b].Count; i++)
            {
                Entry e = table[b][i];
                // Example: the mod's 41-character path gives 28+41+1 = 70, aligned to 72, so three
                // zero bytes follow the name, one being the terminator.
                int esize = Align(28 + e.Name.Length + 1);
                // Only the very last entry in the file gets size 0, matching how the reader finds
                // the end.
                bool last = (b == lastNonEmpty && i == table[b].Count - 1);
                w.Write((ushort)(last ? 0 : esize));
                w.Write(e.Flags); w.Write(e.Size); w.Write(e.Sha);
                w.Write(Encoding.ASCII.GetBytes(e.Name)); w.Write(new byte[esize - 28 - e.Name.Length]);
            }
        }
        for (int b = 0; b < bins; b++)
        {
            o.Position = headerStart + 8 * b;
            // Empty bins get offset 0; others point from their header slot to their first entry.
            w.Write(table[b].Count == 0 ? 0 : (int)(binStart[b] - (headerStart + 8 * b)));
            w.Write(table[b].Count);
        }
        // The new list goes to a temporary file first and is then copied over the original, so a
        // failed write leaves the old list in place.
        File.WriteAllBytes(path + ".tmp", o.ToArray());
        File.Copy(path + ".tmp", path, true);
        File.Delete(path + ".tmp");
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 70 becomes 72 and 72 stays 72.
    /// </summary>
    static int Align(int n) { return (n + 3) & ~3; }
}
