/*
 * Unit tests that call License and MusicCfg directly instead of starting the program. Both keep
 * their state in files: the licence file, and music.cfg with its copied tracks under www/music.
 * Each test class's constructor deletes these files, so every test starts from no licence and the
 * default music settings.
 */
using System.IO;
using System.Linq;
using TiantianMoyu;
using Xunit;

// The rules the program rests on: the offline licence and the music settings.

public class LicenseTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test and each one
    /// starts unactivated.
    /// </summary>
    public LicenseTests() { File.Delete(License.LicenseFile); }

    [Fact]
    public void WrongOrEmptyCodeIsRefusedAndWritesNothing()
    {
        Assert.False(License.Save("ZZZZ-ZZZZ-ZZZZ"));
        Assert.False(License.Save(""));
        // the right code with a character missing
        Assert.False(License.Save(License.GenCode(License.MachineCode()).Substring(1)));
        Assert.False(File.Exists(License.LicenseFile));
        Assert.False(License.Activated());
    }

    [Fact]
    public void RightCodeActivatesWithOrWithoutHyphensInAnyCase()
    {
        string code = License.GenCode(License.MachineCode());
        Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$", code);
        // A code is accepted with its hyphens stripped and in lower case. The next case adds
        // leading and trailing spaces.
        Assert.True(License.Save(code.Replace("-", "").ToLowerInvariant()));
        Assert.True(License.Activated());
        File.Delete(License.LicenseFile);
        Assert.True(License.Save(" " + code + " "));
        Assert.True(License.Activated());
        File.Delete(License.LicenseFile);
    }

    [Fact]
    public void TamperedLicenseFileIsNotActivated()
    {
        string code = License.GenCode(License.MachineCode()).Replace("-", "");
        // Swapping only the first character ('A' becomes 'B', anything else becomes 'A')
        // guarantees the stored code differs from the valid one by exactly one character.
        File.WriteAllText(License.LicenseFile, (code[0] == 'A' ? "B" : "A") + code.Substring(1));
        Assert.False(License.Activated());
        // A well-formed code made for a different machine code must not activate this machine.
        File.WriteAllText(License.LicenseFile, License.GenCode("ANOTHERPC"));
        Assert.False(License.Activated());
        File.Delete(License.LicenseFile);
    }
}


public class MusicCfgTests
{
    static string Cfg { get { return Path.Combine(MusicCfg.BaseDir, "music.cfg"); } }
    static string MusicDir { get { return Path.Combine(MusicCfg.BaseDir, "www", "music"); } }

    public MusicCfgTests()
    {
        File.Delete(Cfg);
        if (Directory.Exists(MusicDir)) Directory.Delete(MusicDir, true);
    }

    static string Track(string name)
    {
        string p = Path.Combine(Path.GetTempPath(), name);
        // Only the file's name and existence matter here; its three bytes are placeholder content.
        File.WriteAllBytes(p, new byte[] { 1, 2, 3 });
        return p;
    }

    [Fact]
    public void InstallReplacesTheTrackAndSettingsSurviveALoad()
    {
        // Installing a second track replaces the first, so only "my song.wav" is left in the music
        // folder.
        Assert.True(MusicCfg.Install(Track("老歌.mp3")));
        Assert.True(MusicCfg.Install(Track("my song.wav")));
        Assert.Equal(new[] { "my song.wav" }, Directory.GetFiles(MusicDir).Select(Path.GetFileName));
        Assert.Equal("my song", MusicCfg.Title);
        // The title is the file name without its extension. In the URL, the space is escaped as
        // %20.
        Assert.Equal("https://ttmy.local/music/my%20song.wav", MusicCfg.TrackUrl);
        Assert.True(MusicCfg.Playing);
        // The values are saved, then overwritten in memory. Load must bring back the saved ones.
        MusicCfg.Playing = false; MusicCfg.Volume = 25; MusicCfg.Save();
        MusicCfg.Playing = true; MusicCfg.Volume = 100; MusicCfg.Title = "";
        MusicCfg.Load();
        Assert.Equal("my song", MusicCfg.Title);
        Assert.False(MusicCfg.Playing);
        Assert.Equal(25, MusicCfg.Volume);
    }

    [Fact]
    public void RemoveAndMissingFilesMeanNoTrack()
    {
        MusicCfg.Install(Track("a.ogg"));
        MusicCfg.Remove();
        Assert.Empty(Directory.GetFiles(MusicDir));
        MusicCfg.Load();
        // After Remove, a load gives no track URL and playback off.
        Assert.Equal("", MusicCfg.TrackUrl);
        Assert.False(MusicCfg.Playing);
        // a cfg naming a file that is gone, and no cfg at all
        MusicCfg.Install(Track("b.ogg"));
        File.Delete(Path.Combine(MusicDir, "b.ogg"));
        MusicCfg.Load();
        Assert.Equal("", MusicCfg.Title);
        File.Delete(Cfg);
        MusicCfg.Load();
        // Without a cfg file, Load falls back to a volume of 75.
        Assert.Equal(75, MusicCfg.Volume);
    }
}
