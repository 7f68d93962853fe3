/*
 * Unit tests that run Core's file-handling services against real files in a throwaway TempDir
 * folder. Each test writes its inputs to disk, calls the service, and then checks either the
 * returned values or what ended up on disk. Several tests reopen the written file with a new
 * instance, so each round trip passes through the file and not through memory.
 */
using System.IO.Compression;
using SelreRio.Core.Exceptions;
using SelreRio.Core.Models;
using SelreRio.Core.Services;

namespace SelreRio.Tests.Core;

public class CoreJobsTests
{
    [Fact]
    public void IniDocument_ParseAndSave_KeepsCommentsAndWritesBackup()
    {
        using var dir = new TempDir();
        // The input holds both a ';' comment and a '#' comment, and both must survive the rewrite.
        var path = dir.File("Fallout76Custom.ini", "; header comment\n[Display]\n# tuned\niPresentInterval=1\n");

        var doc = IniDocument.Parse(path);
        doc.SetValue("Display", "iPresentInterval", "0");
        doc.Save(path);

        var text = File.ReadAllText(path);
        Assert.Contains("; header comment", text);
        Assert.Contains("# tuned", text);
        Assert.Contains("iPresentInterval=0", text);
        // Save leaves the previous text in path + ".bak", so the old value is still found there.
        Assert.Contains("iPresentInterval=1", File.ReadAllText(path + ".bak"));
        // Section and key are asked for in a different case from the file's, so GetValue must
        // match them case-insensitively.
        Assert.Equal("0", IniDocument.Parse(path).GetValue("display", "IPRESENTINTERVAL"));

        // Parsing and saving again with no change must give byte-identical text, so the round trip
        // adds or drops nothing.
        IniDocument.Parse(path).Save(path);
        Assert.Equal(text, File.ReadAllText(path));
    }

    [Fact]
    public void IniDocument_EmptySectionHeader_IsRefused()
    {
        using var dir = new TempDir();
        // A section name made only of a space is refused with IniParseException, not read as an
        // empty section.
        var path = dir.File("bad.ini", "[ ]\nkey=value\n");
        Assert.Throws<IniParseException>(() => IniDocument.Parse(path));
    }

    [Fact]
    public void IniManager_RegistersAndRemovesArchive_InArchive2List()
    {
        using var dir = new TempDir();
        var custom = dir.File("Fallout76Custom.ini", "[Archive]\nsResourceArchive2List=A.ba2, B.ba2\n");
        var ini = new IniManager(custom, dir.File("Fallout76Prefs.ini"));

        // The second call differs only in case, and the expected list holds "New Mod.ba2" once in
        // its first spelling. Registration therefore matches names case-insensitively and appends
        // new names at the end.
        ini.RegisterArchiveMod("New Mod.ba2");
        ini.RegisterArchiveMod("new mod.BA2");
        // "a.ba2" removes "A.ba2", so removal also ignores case.
        ini.UnregisterArchiveMod("a.ba2");
        ini.SaveAll();

        var reloaded = new IniManager(custom, dir.File("Fallout76Prefs.ini"));
        Assert.Equal(new[] { "B.ba2", "New Mod.ba2" }, reloaded.GetResourceArchive2List());
        // The out key names the list where the archive was found, here the Archive2 list.
        Assert.True(reloaded.IsRegisteredInAnyList("b.ba2", out var key));
        Assert.Equal(IniManager.Archive2ListKey, key);
    }

    [Fact]
    public void Ba2Archive_ReadsHeaderAndNameTable_AndRefusesCorruptOne()
    {
        using var dir = new TempDir();
        var good = dir.File("good.ba2");
        File.WriteAllBytes(good, SelreRioModServer.CreateValidBa2Package("textures/a.dds"));
        var bad = dir.File("bad.ba2");
        // The file is 44 bytes: four 'X' bytes followed by 40 zero bytes.
        File.WriteAllBytes(bad, new byte[] { (byte)'X', (byte)'X', (byte)'X', (byte)'X' }.Concat(new byte[40]).ToArray());

        var header = Ba2ArchiveService.ValidateAndReadHeader(good);
        Assert.Equal("GNRL", header.Type);
        Assert.Equal(1u, header.FileCount);
        Assert.Equal(new[] { "textures/a.dds" }, Ba2ArchiveService.ReadFileNames(good));
        Assert.Throws<Ba2CorruptedException>(() => Ba2ArchiveService.ValidateAndReadHeader(bad));
        // On a four-byte file ReadHeader returns a header with IsValid false, whereas
        // ValidateAndReadHeader throws on the bad file.
        Assert.False(Ba2ArchiveService.ReadHeader(dir.File("short.ba2", "BTDX")).IsValid);
    }

    [Fact]
    public void ConflictManager_ReportsFileClaimedByTwoEnabledArchives()
    {
        using var dir = new TempDir();
        // Writes a one-entry BA2 under Data and wraps it as a ModItem.
        ModItem Archive(string name, string entry, bool enabled)
        {
            var path = dir.File($"Data/{name}");
            File.WriteAllBytes(path, SelreRioModServer.CreateValidBa2Package(entry));
            return new ModItem { FileName = name, FullPath = path, IsEnabled = enabled };
        }
        // A and B hold the same entry spelled with different case and separators. C holds it too
        // but is disabled, and D's entry also exists as a loose file under Data.
        var mods = new[]
        {
            Archive("A.ba2", "Textures\\Shared.dds", true),
            Archive("B.ba2", "textures/shared.dds", true),
            Archive("C.ba2", "textures/shared.dds", false),
            Archive("D.ba2", "meshes/only.nif", true),
        };
        dir.File("Data/meshes/only.nif", "loose");

        var conflicts = new ConflictManager().DetectConflicts(mods, Path.Combine(dir.Path, "Data"));

        // Two conflicts are expected: A against B, with the path normalised to
        // "textures/shared.dds" and the disabled C left out, and D against the loose file.
        Assert.Equal(2, conflicts.Count);
        var shared = conflicts.Single(c => c.FilePath == "textures/shared.dds");
        Assert.Equal(new[] { "A.ba2", "B.ba2" }, shared.ModNames);
        Assert.Contains("Loose File (only.nif)", conflicts.Single(c => c.FilePath == "meshes/only.nif").ModNames);
    }

    [Fact]
    public void ProfilePackage_RoundTrips_AndTamperedOneIsRefused()
    {
        using var dir = new TempDir();
        var manager = new ProfileManager(dir.Path);
        manager.SaveProfile(new ModProfile { Name = "Raid", EnabledMods = { "A.ba2", "B.ba2" } });
        // Tweak keys are written as "Section:Key".
        var zip = manager.ExportProfilePackage("Raid", Path.Combine(dir.Path, "out", "raid.f76profile"),
            new Dictionary<string, string> { ["Display:iPresentInterval"] = "0" });

        // The import goes into a second manager with its own folder, so the profile can only come
        // from the zip.
        var (profile, tweaks) = new ProfileManager(Path.Combine(dir.Path, "other")).ImportProfilePackage(zip);
        Assert.Equal(new[] { "A.ba2", "B.ba2" }, profile.EnabledMods);
        Assert.Equal("0", tweaks["Display:iPresentInterval"]);

        // Replacing profile.json inside the package changes its content after export. The import
        // must notice this and throw InvalidDataException.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            archive.GetEntry("profile.json")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("profile.json").Open());
            writer.Write("{\"Name\":\"Raid\",\"EnabledMods\":[\"Evil.ba2\"]}");
        }
        Assert.Throws<InvalidDataException>(() => manager.ImportProfilePackage(zip));
    }

    [Fact]
    public void ProfileManager_RefusesNameThatLeavesItsFolder()
    {
        using var dir = new TempDir();
        var manager = new ProfileManager(dir.Path);
        // The ".." segments must not place a file outside the folder: no .json lands in its root,
        // yet exactly one profile is listed.
        manager.SaveProfile(new ModProfile { Name = "../../escape" });
        Assert.Empty(Directory.GetFiles(dir.Path, "*.json"));
        Assert.Single(manager.GetProfileNames());
    }

    [Fact]
    public void ConfigManager_MissingOrBrokenConfig_FallsBackToDefaults()
    {
        using var dir = new TempDir();
        // The config folder does not exist yet. The manager uses defaults (preset "Balanced") and
        // writes the file.
        var missing = new ConfigManager(Path.Combine(dir.Path, "new", "config.json"));
        Assert.Equal("Balanced", missing.CurrentConfig.SelectedPreset);
        Assert.True(File.Exists(missing.ConfigFilePath));

        var broken = dir.File("broken.json", "{ not json");
        // Unparseable JSON gives defaults instead of an exception. Save then overwrites the file
        // with JSON that a new manager reads back.
        var manager = new ConfigManager(broken);
        Assert.False(manager.CurrentConfig.MinimizeToTrayOnClose);
        manager.CurrentConfig.MinimizeToTrayOnClose = true;
        manager.Save();
        Assert.True(new ConfigManager(broken).CurrentConfig.MinimizeToTrayOnClose);
    }
}
