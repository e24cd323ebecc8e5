/*
 * Runs the built installer under mono as a child process against a private temporary copy of a
 * stub game tree, then checks the files it leaves, the bytes of the game's file list and the log
 * it writes. The constructor lays out app and game folders under a fresh per-test directory. Run
 * launches the installer from that directory and erases the previous log first, so Log reflects
 * the latest run. Helper properties derive every checked path from that directory, and Dispose
 * deletes all of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

// Each test runs the built "Install Sonic.exe" with /quiet against its own copy of stubs/game;
// the answers and messages land in SonicME_install.log beside the exe.
public class InstallerTests : IDisposable
{
    const string Entry = "BioGame\\CookedPCConsole\\SonicME_Sonic.pcc";
    static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Climbs four levels from the build output folder to reach stubs/game in the source tree, so
    /// the tests depend on running from the usual build output layout.
    /// </summary>
    static readonly string StubGame = Path.Combine(Built, "..", "..", "..", "..", "stubs", "game");
    /// <summary>
    /// A GUID per test instance keeps tests from sharing files; xUnit creates a new instance for
    /// each test.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "sonicme_" + Guid.NewGuid().ToString("N"));
    string App { get { return Path.Combine(dir, "app"); } }
    string Me1 { get { return Path.Combine(dir, "game", "Game", "ME1"); } }
    string Toc { get { return Path.Combine(Me1, "BioGame", "PCConsoleTOC.bin"); } }
    string Asi { get { return Path.Combine(Me1, "Binaries", "Win64", "ASI"); } }
    string Pcc { get { return Path.Combine(Me1, "BioGame", "CookedPCConsole", "SonicME_Sonic.pcc"); } }
    /// <summary>
    /// Reads the log afresh on each access, so it throws if the latest run wrote none.
    /// </summary>
    string Log { get { return File.ReadAllText(Path.Combine(App, "SonicME_install.log")); } }
    /// <summary>
    /// Read from the untouched stub rather than the working copy, so it stays the reference even
    /// after the installer rewrites the file list.
    /// </summary>
    byte[] Original { get { return File.ReadAllBytes(Path.Combine(StubGame, "Game", "ME1", "BioGame", "PCConsoleTOC.bin")); } }

    public InstallerTests()
    {
        // The payload folder and the exe sit together under app, so SonicME_files is beside the
        // installer; the game copy sits beside app under "game".
        CopyDir(Path.Combine(Built, "SonicME_files"), Path.Combine(App, "SonicME_files"));
        File.Copy(Path.Combine(Built, "Install Sonic.exe"), Path.Combine(App, "Install Sonic.exe"));
        CopyDir(StubGame, Path.Combine(dir, "game"));
    }

    public void Dispose() { Directory.Delete(dir, true); }

    static void CopyDir(string from, string to)
    {
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Drops the source prefix and its separator. For example, from "/a/b" and the file
            // "/a/b/x/y.bin" it gives "x/y.bin". This assumes from has no trailing separator.
            string dst = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(f, dst);
        }
    }

    // Runs the installer from the test's folder, so "game" is a relative path, and returns its exit code.
    int Run(params string[] args)
    {
        // File.Delete does nothing when the file is absent, so the first run is unaffected;
        // clearing the log keeps a stale one from satisfying later assertions.
        File.Delete(Path.Combine(App, "SonicME_install.log"));
        // Each argument is wrapped in quotes so paths with spaces survive, but quotes inside an
        // argument are not escaped.
        var psi = new ProcessStartInfo("mono", "\"app/Install Sonic.exe\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { WorkingDirectory = dir, UseShellExecute = false };
        using (var p = Process.Start(psi))
        {
            // The two-minute cap turns a hung run, such as one waiting on a dialog, into a test
            // failure instead of a stuck suite.
            Assert.True(p.WaitForExit(120000), "the installer did not end (a dialog shown in quiet mode?)");
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Decodes the file list as ASCII and counts exact matches of the entry path, so an install
    /// that added the entry twice would count 2.
    /// </summary>
    int EntryCount() { return Regex.Matches(Encoding.ASCII.GetString(File.ReadAllBytes(Toc)), Regex.Escape(Entry)).Count; }

    [Fact]
    public void InstallCopiesThePayloadAndAddsTheEntryOnce_GivenAOnePartFolderName()
    {
        Assert.Equal(0, Run("/quiet", "game"));
        Assert.True(File.Exists(Pcc));
        Assert.True(File.Exists(Path.Combine(Asi, "LE1SonicME.asi")));
        Assert.True(File.Exists(Path.Combine(Asi, "SonicME.ini")));
        // The backup must hold the stub bytes exactly, which shows it was taken before the entry
        // was added.
        Assert.Equal(Original, File.ReadAllBytes(Toc + ".sonicme_backup"));
        Assert.Equal(1, EntryCount());
        Assert.Contains("The ASI loader is not installed", Log);
    }

    [Fact]
    public void UpdateKeepsTheSettingsAndTheSingleEntry()
    {
        Assert.Equal(0, Run("/quiet", "game"));
        // A user edit to the settings file, which the second install must leave in place.
        File.WriteAllText(Path.Combine(Asi, "SonicME.ini"), "Speed=3");
        Assert.Equal(0, Run("/quiet", "game"));
        Assert.Contains("already installed", Log);
        Assert.Contains("Kept your settings", Log);
        Assert.Equal("Speed=3", File.ReadAllText(Path.Combine(Asi, "SonicME.ini")));
        Assert.Equal(1, EntryCount());
    }

    [Fact]
    public void UninstallRemovesTheModAndRestoresTheFileList()
    {
        Assert.Equal(0, Run("/quiet", "game"));
        // An extra folder with a file inside checks that uninstall deletes the folder together
        // with its contents.
        Directory.CreateDirectory(Path.Combine(Asi, "SonicME_sounds"));
        File.WriteAllText(Path.Combine(Asi, "SonicME_sounds", "jump.wav"), "");
        Assert.Equal(0, Run("/quiet", "/uninstall", "game"));
        Assert.Contains("Sonic was removed", Log);
        Assert.False(File.Exists(Pcc));
        Assert.False(File.Exists(Path.Combine(Asi, "LE1SonicME.asi")));
        Assert.False(File.Exists(Path.Combine(Asi, "SonicME.ini")));
        Assert.False(Directory.Exists(Path.Combine(Asi, "SonicME_sounds")));
        // The file list must return byte for byte to the stub, and the backup must remain after
        // uninstall.
        Assert.Equal(Original, File.ReadAllBytes(Toc));
        Assert.True(File.Exists(Toc + ".sonicme_backup"));
    }

    [Fact]
    public void APathToGameME1ResolvesToTheGameRoot()
    {
        Assert.Equal(0, Run("/quiet", "game/Game/ME1"));
        // The log must print the resolved root, the folder two levels above Game/ME1, between
        // newline characters.
        Assert.Contains("Sonic is installed in\n" + Path.Combine(dir, "game") + "\n", Log);
        Assert.True(File.Exists(Pcc));
    }

    [Fact]
    public void TheGameIsFoundThroughSteamsLibraryList()
    {
        string lib = Path.Combine(dir, "library");
        string steam = Path.Combine(dir, "steam");
        string root = Path.Combine(lib, "steamapps", "common", "Mass Effect Legendary Edition");
        Directory.CreateDirectory(Path.GetDirectoryName(root));
        // With the game moved away, only the library list written next can lead the installer to
        // it.
        Directory.Move(Path.Combine(dir, "game"), root);
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // A minimal library list whose single entry's path is the folder holding steamapps/common.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
        // The key is created under the current user and deleted in the finally block even when the
        // run fails, so other tests never see it.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", steam);
        try { Assert.Equal(0, Run("/quiet")); }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false); }
        Assert.True(File.Exists(Path.Combine(root, "Game", "ME1", "BioGame", "CookedPCConsole", "SonicME_Sonic.pcc")));
    }

    [Fact]
    public void QuietRunWithNoGameFailsWithoutChangingAnything()
    {
        // With no folder argument and no registry entry, the search must end with exit code 1.
        Assert.Equal(1, Run("/quiet"));
        Assert.Contains("was not found, so nothing was changed", Log);
        // The CookedPCConsole folder not existing shows that no payload was copied.
        Assert.False(Directory.Exists(Path.GetDirectoryName(Pcc)));
    }

    [Fact]
    public void ARunningGameEndsTheRunBeforeAnyFileIsTouched()
    {
        string fake = Path.Combine(dir, "MassEffect1");
        // A copy of sleep under the name the test expects the installer to look for keeps running
        // for 120 seconds while the installer runs.
        File.Copy("/bin/sleep", fake);
        using (var game = Process.Start(fake, "120"))
            try
            {
                // Exit code 0: the running process stops the run without an error, yet no payload
                // may be copied.
                Assert.Equal(0, Run("/quiet", "game"));
                Assert.Contains("Please close Mass Effect", Log);
                Assert.False(File.Exists(Pcc));
            }
            finally { game.Kill(); }
    }

    [Fact]
    public void AProtectedFolderFailsWhenAlreadyElevated()
    {
        // With BioGame deleted, the install must fail with code 1 and log the administrator-rights
        // wording.
        Directory.Delete(Path.Combine(Me1, "BioGame"), true);
        Assert.Equal(1, Run("/quiet", "game"));
        Assert.Contains("even with administrator rights", Log);
    }

    [Fact]
    public void TocRoundTripWritesTheSameBytes()
    {
        // The round-trip mode reads the file list and writes it to a new path; the output must
        // equal the stub byte for byte.
        Assert.Equal(0, Run("/tocroundtrip", Toc, Path.Combine(dir, "out.bin")));
        Assert.Equal(Original, File.ReadAllBytes(Path.Combine(dir, "out.bin")));
    }

    [Fact]
    public void InstallFailsOnAMissingOrUnknownFileListAndMissingPayload()
    {
        // Sixty-four zero bytes replace the file list, which must be rejected as an unknown
        // format.
        File.WriteAllBytes(Toc, new byte[64]);
        Assert.Equal(1, Run("/quiet", "game"));
        Assert.Contains("Something went wrong", Log);
        Assert.Contains("unknown file list format", Log);

        File.Delete(Toc);
        Assert.Equal(1, Run("/quiet", "game"));
        Assert.Contains("The game's file list is missing", Log);

        // Each step keeps the earlier damage, so this run faces both a deleted file list and a
        // deleted payload folder and must report the payload folder.
        Directory.Delete(Path.Combine(App, "SonicME_files"), true);
        Assert.Equal(1, Run("/quiet", "game"));
        Assert.Contains("The folder SonicME_files is missing", Log);
    }
}
