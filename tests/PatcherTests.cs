// Tests of every job of the patcher, on game folders made in a temporary directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ArabicPatcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PatcherTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "patcher-" + Guid.NewGuid().ToString("N"));

    public PatcherTests() { Directory.CreateDirectory(root); }
    public void Dispose() { try { Directory.Delete(root, true); } catch { } }

    // The sample game's folder, made as the README makes it.
    private string SampleGame(string dir)
    {
        Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        for (int i = 1; i <= 400; i++) sb.Append("msg_" + i + "=Hello traveler, quest " + i + " awaits\n");
        File.WriteAllText(Path.Combine(dir, "strings.txt"), sb.ToString());
        File.WriteAllText(Path.Combine(dir, "QamarQuest.exe"), "");
        return dir;
    }

    private static GameConfig Fresh(GameConfig c)
    {
        Directory.Delete(PatchEngine.DataDir(c), true);
        return c;
    }

    private static readonly StepProgress NoProgress = (s, f) => { };

    [Fact]
    public void ParseReadsEveryKeyAndNeedsAVariant()
    {
        var c = GameConfig.Parse("Id=g\r\nName=Game = One\nProcess=g.exe\nDoneNote=a\\nb\n# note\n" +
            "Variant=v1\nFile=Data\\a.pak|o|10|r|20|a.gz\nOldAr=data\\A.PAK|old|15\nMarker=g.exe\n" +
            "Add=Mods\\x.txt|m|3|x.txt|1\nRegion=b.dat|100|8|4|ro|ra|b.bin|p, ,q\nModsXml=mods.xml|Ar\nVariant=v2\nMarker=h.exe");
        Assert.Equal("Game = One", c.Name);
        Assert.Equal("a\nb", c.DoneNote);
        Assert.Equal(new[] { "v1", "v2" }, c.Variants.Select(v => v.Name));
        PatchFile f = c.Variants[0].Files[0];
        Assert.Equal(new object[] { "o", 10L, "r", 20L, "a.gz", null }, new object[] { f.OrigMd5, f.OrigSize, f.ArMd5, f.ArSize, f.FwdRes, f.RevRes });
        Assert.Equal(new[] { "old" }, f.OldArMd5);
        Assert.Equal(new[] { 15L }, f.OldArSize);
        Assert.True(c.Variants[0].Adds[0].Shared);
        Assert.Equal(new[] { "p", "q" }, c.Variants[0].Regions[0].OldArMd5);
        Assert.Equal("Ar", c.Variants[0].ModName);
        Assert.Equal(new[] { "h.exe" }, c.Variants[1].Markers);
        Assert.Throws<InvalidOperationException>(() => GameConfig.Parse("Id=g\nName=Game"));
    }

    [Fact]
    public void LocatorAcceptsTheGameFolderFromAPickedSubfolder()
    {
        var c = GameConfig.Load();
        string game = SampleGame(Path.Combine(root, "Qamar Quest"));
        Directory.CreateDirectory(Path.Combine(game, "bin", "x64"));
        Assert.True(GameLocator.IsGameDir(c, game));
        Assert.Equal(game, GameLocator.Normalize(c, Path.Combine(game, "bin", "x64")));
        Assert.Equal(game, GameLocator.Normalize(c, root));
        File.Delete(Path.Combine(game, "QamarQuest.exe"));
        Assert.False(GameLocator.IsGameDir(c, game));
        Assert.Null(GameLocator.Normalize(c, game));
    }

    [Fact]
    public void FindReturnsTheRememberedFolder()
    {
        var c = GameConfig.Load();
        string game = SampleGame(Path.Combine(root, "game"));
        GameLocator.Remember(c, game);
        Assert.Equal(game, GameLocator.Find(c));
    }

    [Fact]
    public void DeepScanFindsTheGameUnderRootsAndStopsWhenCancelled()
    {
        var c = GameConfig.Load();
        Directory.CreateDirectory(Path.Combine(root, "a", "empty"));
        File.WriteAllText(Path.Combine(root, "a", "strings.txt"), "not the game");
        string game = SampleGame(Path.Combine(root, "b", "deep", "Qamar Quest"));
        var steps = new List<double>();
        var roots = new List<string> { root };
        Assert.Equal(game, GameLocator.DeepScan(c, () => false, (s, f) => steps.Add(f), roots));
        Assert.Equal(0.0, steps[0]);
        Assert.Null(GameLocator.DeepScan(c, () => true, (s, f) => { }, roots));
    }

    [Fact]
    public void FileDeltaInstallAndRestoreRoundTrip()
    {
        var c = Fresh(GameConfig.Load());
        PatchFile pf = c.Variants[0].Files[0];
        string game = SampleGame(Path.Combine(root, "game"));
        string file = Path.Combine(game, "strings.txt");
        var e = new PatchEngine(c) { GameDir = game };
        Assert.Equal(GameState.Original, e.Check(NoProgress));

        double last = 0;
        e.Install((s, f) => last = f);
        Assert.Equal(1, last);
        Assert.Equal(pf.ArMd5, PatchEngine.Md5(file, null));
        Assert.Equal(GameState.Arabic, e.Check(NoProgress));
        string dataDir = PatchEngine.DataDir(c);
        Assert.Equal(pf.OrigMd5, PatchEngine.Md5(Path.Combine(dataDir, "backup", "1.0", "strings.txt"), null));
        Assert.Contains("installed strings.txt", File.ReadAllText(Path.Combine(dataDir, "log.txt")));

        e.Restore(NoProgress);
        Assert.Equal(pf.OrigMd5, PatchEngine.Md5(file, null));
        Assert.Equal(GameState.Original, e.Check(NoProgress));
    }

    [Fact]
    public void RestoreWithoutBackupUsesTheReverseDelta()
    {
        var c = Fresh(GameConfig.Load());
        string game = SampleGame(Path.Combine(root, "game"));
        var e = new PatchEngine(c) { GameDir = game };
        e.Install(NoProgress);
        Directory.Delete(Path.Combine(PatchEngine.DataDir(c), "backup"), true);
        e.Restore(NoProgress);
        Assert.Equal(GameState.Original, e.Check(NoProgress));
    }

    [Fact]
    public void ChangedGameFileIsMismatchAndInstallRefusesIt()
    {
        var c = Fresh(GameConfig.Load());
        string game = SampleGame(Path.Combine(root, "game"));
        File.AppendAllText(Path.Combine(game, "strings.txt"), "msg_401=new after an update\n");
        var e = new PatchEngine(c) { GameDir = game };
        Assert.Equal(GameState.Mismatch, e.Check(NoProgress));
        Assert.False(e.HasBackup());
        var err = Assert.Throws<UserError>(() => e.Install(NoProgress));
        Assert.False(err.VerifyFiles);
        Assert.Equal(GameState.NotFound, new PatchEngine(c) { GameDir = root }.Check(NoProgress));
    }

    [Fact]
    public void RegionInstallRestoreAndChangedSize()
    {
        var c = Fresh(GameConfig.Parse("Id=region-test\nName=R\nMarker=game.dat\n" +
            "Region=game.dat|12|4|4|0da5a4aed7fbf15d6bf9bdf07d978e9c|bff71f66eaf23bb5de4016170ad93e5e|region.bin"));
        string file = Path.Combine(root, "game.dat");
        File.WriteAllText(file, "headORIGtail");
        var e = new PatchEngine(c) { GameDir = root };
        Assert.Equal(GameState.Original, e.Check(NoProgress));
        e.Install(NoProgress);
        Assert.Equal("headARABtail", File.ReadAllText(file));
        Assert.Equal(GameState.Arabic, e.Check(NoProgress));
        e.Restore(NoProgress);
        Assert.Equal("headORIGtail", File.ReadAllText(file));

        File.AppendAllText(file, "!");
        Assert.Equal(GameState.Mismatch, e.Check(NoProgress));
        Assert.Throws<UserError>(() => e.Install(NoProgress));
        Assert.Equal("headORIGtail!", File.ReadAllText(file));
    }

    [Fact]
    public void AddModeRegistersTheModAndRestoreRemovesOnlyItsOwnFiles()
    {
        var c = Fresh(GameConfig.Parse("Id=add-test\nName=A\nMarker=game.exe\n" +
            "Add=Mods\\Ar\\mod.txt|9b617f0e2da436e3e32bb05958085e10|10|mod.txt\n" +
            "Add=loader.dll|9b617f0e2da436e3e32bb05958085e10|10|mod.txt|1\nModsXml=mods.xml|Ar|Arabic"));
        File.WriteAllText(Path.Combine(root, "game.exe"), "");
        File.WriteAllText(Path.Combine(root, "loader.dll"), "the player's own loader");
        string xml = Path.Combine(root, "mods.xml");
        File.WriteAllText(xml, "<ModsManager>\r\n  <Mods>\r\n    <Mod folder=\"Other\">\r\n    </Mod>\r\n  </Mods>\r\n" +
            "  <LoadOrder>\r\n    <Mod>Other</Mod>\r\n  </LoadOrder>\r\n</ModsManager>\r\n");
        string mod = Path.Combine(root, "Mods", "Ar", "mod.txt");
        var e = new PatchEngine(c) { GameDir = root };
        Assert.Equal(GameState.Original, e.Check(NoProgress));

        e.Install(NoProgress);
        Assert.Equal("hello mod\n", File.ReadAllText(mod));
        Assert.Equal(GameState.Arabic, e.Check(NoProgress));
        string s = File.ReadAllText(xml);
        Assert.Contains("<Mod folder=\"Ar\">", s);
        Assert.Contains("<Name>Arabic</Name>", s);
        Assert.Contains("<Mod>Ar</Mod>", s);

        e.Restore(NoProgress);
        Assert.False(Directory.Exists(Path.Combine(root, "Mods")));
        Assert.Equal("the player's own loader", File.ReadAllText(Path.Combine(root, "loader.dll")));
        s = File.ReadAllText(xml);
        Assert.DoesNotContain("\"Ar\"", s);
        Assert.DoesNotContain("<Mod>Ar</Mod>", s);
        Assert.Contains("<Mod>Other</Mod>", s);
        Assert.Equal(GameState.Original, e.Check(NoProgress));
    }

    private static byte[] Delta(string res)
    {
        using (var gz = new GZipStream(GameConfig.OpenResource(res), CompressionMode.Decompress))
        using (var ms = new MemoryStream()) { gz.CopyTo(ms); return ms.ToArray(); }
    }

    [Fact]
    public void VcdiffDecodesEveryAddressModeAndChecksSizeAndChecksum()
    {
        var c = GameConfig.Load();
        PatchFile pf = c.Variants[0].Files[0];
        string src = Path.Combine(SampleGame(root), "strings.txt"), dst = Path.Combine(root, "out.txt");
        byte[] delta = Delta(pf.FwdRes);
        long reported = 0;
        VcdiffDecoder.Apply(src, new MemoryStream(delta), dst, pf.ArSize, (w, t) => reported = w);
        Assert.Equal(pf.ArMd5, PatchEngine.Md5(dst, null));
        Assert.Equal(pf.ArSize, reported);

        Assert.Throws<InvalidDataException>(() => VcdiffDecoder.Apply(src, new MemoryStream(delta), dst, pf.ArSize - 1, null));
        byte[] bad = (byte[])delta.Clone();
        bad[bad.Length - 1] ^= 1;
        Assert.Throws<InvalidDataException>(() => VcdiffDecoder.Apply(src, new MemoryStream(bad), dst, pf.ArSize, null));
        bad = (byte[])delta.Clone();
        bad[4] = 1;
        Assert.Throws<InvalidDataException>(() => VcdiffDecoder.Apply(src, new MemoryStream(bad), dst, pf.ArSize, null));
    }

    [Fact]
    public void LauncherHelpDetectsTheLauncherAndItsDialogOpens()
    {
        LauncherInfo steam = LauncherHelp.Detect(@"D:\SteamLibrary\steamapps\common\Qamar Quest");
        Assert.Equal("Steam", steam.Name);
        Assert.Equal("GOG Galaxy", LauncherHelp.Detect(@"C:\GOG Games\Qamar Quest").Name);
        Assert.Null(LauncherHelp.Detect(root));
        using (var f = new HelpForm(steam))
        {
            f.Show();
            Application.DoEvents();
            Assert.Contains(f.Controls.OfType<TextLine>(), t => t.Text == "Steam");
        }
    }

    [Fact]
    public void MainWindowShowsTheStateOfTheGameFolder()
    {
        var c = Fresh(GameConfig.Load());
        string game = SampleGame(Path.Combine(root, "game"));
        GameLocator.Remember(c, game);
        using (var f = new MainForm(c))
        {
            f.Show();
            string want = MainForm.StateText[(int)GameState.Original];
            DateTime end = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < end && !f.Controls.OfType<TextLine>().Any(t => t.Text == want)) Application.DoEvents();
            Assert.Contains(f.Controls.OfType<TextLine>(), t => t.Text == want);
            Assert.Contains(f.Controls.OfType<TextLine>(), t => t.Text == game);
            Assert.Contains(f.Controls.OfType<FlatButton>(), b => b.Text == "تثبيت التعريب" && b.Enabled);
        }
    }
}
