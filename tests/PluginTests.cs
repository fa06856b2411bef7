/*
 * These tests drive the plugin as BepInEx and the engine would: a static constructor writes the
 * translation files and config, captures the start log, sends Awake once, then loads a scene.
 * Every test reads the same static plugin state, so the expected counts and dumps depend on this
 * setup. Texts go through the patched engine and game types. Show returns what a live TMP text
 * displays after its text is set, and ClockIn builds a dialogue script with a measured box.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WereCleanerJP;
using Xunit;

// The plugin's state is static: it is started once, as BepInEx and the engine start it, and every
// test goes through the patched engine and game types.
public class PluginTests
{
    static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    static readonly string StartLog, EnabledText, SweptText, SweptTmp;

    static PluginTests()
    {
        // The file holds escaped \n, \t and \\ sequences, a line with no tab and a line with an
        // empty key, which are both skipped, and Dup twice. That leaves 5 entries: Start, Options,
        // Press any key, Tab and Dup.
        File.WriteAllText(Path.Combine(Dir, "ja.tsv"), "Start\tスタート\nOptions\tオプション\nPress any key\\nto continue\tキーを押して\\n続行\n"
            + "Tab\\tkey\\\\\tタブ\\\\\nno tab here\n\tempty key\nDup\t一\nDup\t二\n");
        // Five patterns, of which "(bad" fails to compile, giving the 4 in the start log. The last
        // one has twelve single-character groups, to test that \12 is not read as \1 followed by
        // 2.
        File.WriteAllText(Path.Combine(Dir, "regex.tsv"), "^Day (\\d+)$\t\\1日目\n(bad\tbroken\n^Talk to (\\w+)$\t\\1と話す\n^Talk to (.+)$\t二番目\n"
            + "^" + string.Concat(Enumerable.Repeat("(\\w)", 12)) + "!$\t\\12\\1\n");
        File.WriteAllText(Path.Combine(Dir, "names.tsv"), "Boss\t上司\n");
        // Removed so the dump test sees only lines written during this run.
        File.Delete(Path.Combine(Dir, "untranslated.txt"));
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        // The stub config stores this as "Debug.DumpUntranslated", which turns the untranslated
        // dump on.
        File.WriteAllText(Path.Combine("BepInEx", "config", "torvalio.werecleaner.jp.cfg"), "[Debug]\n\n# Setting type: Boolean\nDumpUntranslated = true\n");

        // Texts serialized in the scene, set before the plugin starts.
        var sceneTmp = new TextMeshProUGUI { text = "Options", enabled = false };
        // Created before Awake, so only the scene-load sweep can translate them.
        var sweptText = new Text { text = "Start", font = new Font("Arial") };
        var sweptTmp = new TextMeshProUGUI { text = "Day 5", enabled = false };

        // The stub logger writes to Console, so redirecting it around Awake captures the start
        // log.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        new Plugin().SendMessage("Awake");
        Console.SetOut(console);
        StartLog = log.ToString();
        // Enabling the text after start should translate text that was serialized earlier.
        sceneTmp.enabled = true;
        EnabledText = sceneTmp.text;
        SceneManager.LoadScene("Main");
        SweptText = sweptText.text;
        SweptTmp = sweptTmp.text;
    }

    static TMP_Text Live(string s) { var t = new TextMeshProUGUI { font = new TMP_FontAsset() }; t.text = s; return t; }
    static string Show(string s) => Live(s).text;

    [Fact]
    public void StartLoadsTheFilesAndLogsTheirCounts()
    {
        Assert.Contains("[Info:The WereCleaner JP] WereCleaner JP loaded: 5 entries / 4 patterns", StartLog);
        Assert.Contains("[Warning:The WereCleaner JP] bad regex: (bad\tbroken", StartLog);
    }

    [Fact]
    public void TranslatesKeysPatternsAndLines()
    {
        Assert.Equal("スタート", Show("Start"));
        Assert.Equal("  スタート\n", Show("  Start\n"));
        Assert.Equal("キーを押して\n続行", Show("Press any key\nto continue"));
        // Both Talk to patterns match: the first in the file wins.
        Assert.Equal("上司と話す", Show("Talk to Boss"));
        Assert.Equal("<b>スタート\n5日目", Show("<b>Start\nDay 5"));
        Assert.Equal("Nothing known", Show("Nothing known"));
    }

    [Fact]
    public void DumpsEachUntranslatedStringOnce()
    {
        Show("Unknown words\nhere");
        Show("Unknown words\nhere");
        Show("ab 12");
        var lines = File.ReadAllLines(Path.Combine(Dir, "untranslated.txt"));
        // The repeated text gives one line, and the newline is stored as the escape \n.
        Assert.Single(lines, "Unknown words\\nhere");
        Assert.DoesNotContain("ab 12", lines);
        Assert.DoesNotContain("Start", lines);
    }

    [Fact]
    public void LiveTmpTextIsTranslatedAndGetsTheJapaneseFallback()
    {
        var t = Live("Start");
        Assert.Equal("スタート", t.text);
        // The short translation has wrapping turned off, while the longer text set next turns it
        // back on.
        Assert.False(t.enableWordWrapping);
        Assert.Contains(t.font.fallbackFontAssetTable, f => f.name == "NotoSansJP-JP");
        // A longer text in the same box wraps again, through the setter and through SetText.
        t.text = "Press any key\nto continue";
        Assert.True(t.enableWordWrapping);
        t.text = "Start";
        t.SetText("Press any key\nto continue");
        Assert.True(t.enableWordWrapping);
        var set = new TextMeshProUGUI { font = new TMP_FontAsset() };
        set.SetText("Press any key\nto continue");
        Assert.Equal("キーを押して\n続行", set.text);
        Assert.True(set.enableWordWrapping);
        Assert.Contains(set.font.fallbackFontAssetTable, f => f.name == "NotoSansJP-JP");
    }

    [Fact]
    public void SceneTextIsTranslatedWhenEnabled() => Assert.Equal("オプション", EnabledText);

    [Fact]
    public void SweepsOnSceneLoadAndEveryOneAndAHalfSeconds()
    {
        Assert.Equal("スタート", SweptText);
        Assert.Equal("5日目", SweptTmp);
        var t = new TextMeshProUGUI { text = "Start", enabled = false };
        t.font = new TMP_FontAsset();
        var plugin = Resources.FindObjectsOfTypeAll<Plugin>().Single();
        // Each Update then advances 1 s: the first reaches 1 s, under the 1.5 s interval, so
        // nothing changes, and the second reaches 2 s and sweeps the disabled text.
        Time.unscaledDeltaTime = 1f;
        plugin.SendMessage("Update");
        Assert.Null(t.font.fallbackFontAssetTable);
        plugin.SendMessage("Update");
        Assert.Contains(t.font.fallbackFontAssetTable, f => f.name == "NotoSansJP-JP");
    }

    [Fact]
    public void JapaneseFontIsMadeOnceAndUiTextGetsTheOsFont()
    {
        SceneManager.LoadScene("Again");
        // Loading a second scene must not build a second font from the bundled TTF.
        Assert.Single(Resources.FindObjectsOfTypeAll<Font>(), f => f.name == Path.Combine(Dir, "NotoSansJP-Regular.ttf"));
        Assert.Single(TMP_Settings.fallbackFontAssets, f => f.name == "NotoSansJP-JP");
        var arial = new Font("Arial");
        var japanese = new Text { font = arial, text = "Start" };
        var english = new Text { font = arial, text = "Nothing known" };
        Assert.Equal("スタート", japanese.text);
        Assert.Equal("Yu Gothic UI", japanese.font.name);
        Assert.Same(arial, english.font);
    }

    static ClockInScript ClockIn(params string[] lines)
    {
        var c = new ClockInScript { tempText = new TextMeshProUGUI { enabled = false }, dialogueText = new TextMeshProUGUI() };
        c.conversationToPlay = lines.Select(l => new ConversationPiece { text = l }).ToList();
        // The box is 8 glyph advances wide, so Japanese lines break every 8 characters.
        c.tempText.rectTransform.rect.width = 8 * TMP_Text.Advance;
        return c;
    }

    [Fact]
    public void ClockInShowsEachLineTranslated()
    {
        var c = ClockIn("Talk to Boss", "Start");
        c.NextLine();
        Assert.Equal("上司と話す", c.dialogueText.text);
        c.NextLine();
        Assert.Equal("スタート", c.dialogueText.text);
        // The script's own conversation list is rewritten with the translations, not just the
        // displayed text.
        Assert.Equal(new[] { "上司と話す", "スタート" }, c.conversationToPlay.Select(p => p.text));
    }

    [Fact]
    public void ClockInBreaksJapaneseToTheWidthAndLeavesEnglishToTheGame()
    {
        // The 。 stays on the first line with its 8 characters and the space becomes the break. The
        // next 8 characters fill line two, leaving ち alone on line three.
        var c = ClockIn("あいうえおかきく。 けこさしすせそたち", "Nothing to see here");
        c.NextLine();
        Assert.Equal("あいうえおかきく。\nけこさしすせそた\nち", c.dialogueText.text);
        Assert.False(c.tempText.enabled);
        c.NextLine();
        Assert.Equal("Nothing\nto see\nhere", c.dialogueText.text);
    }

    [Fact]
    public void JaTsvReadsEscapesAndLaterLinesOverride()
    {
        // In the file, \t and \\ unescape to a tab and a backslash in both the key and the value.
        Assert.Equal("タブ\\", Show("Tab\tkey\\"));
        Assert.Equal("二", Show("Dup"));
    }

    [Fact]
    public void PatternGroupsAreReplacedFromTheHighest() => Assert.Equal("la", Show("abcdefghijkl!"));

    [Fact]
    public void OnlyLeadingTagsAndBlanksArePeeled()
    {
        // Leading blanks and tags are kept in front of the translation, while a trailing tag
        // prevents a match.
        Assert.Equal("  <color=red>スタート", Show("  <color=red>Start"));
        Assert.Equal("Start</color>", Show("Start</color>"));
    }
}
