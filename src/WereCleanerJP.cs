// The WereCleaner — 完全日本語化 BepInEx プラグイン
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WereCleanerJP
{
    [BepInPlugin("torvalio.werecleaner.jp", "The WereCleaner JP", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Logger kept static so the Harmony patch classes below can log.
        /// </summary>
        internal static ManualLogSource Log;
        internal static string Dir;
        /// <summary>
        /// Exact-match table from ja.tsv: escaped English core text mapped to its translation.
        /// </summary>
        internal static Dictionary<string, string> Dict = new Dictionary<string, string>();
        /// <summary>
        /// Regex rules from regex.tsv, kept in file order, because TranslateWhole uses the first
        /// rule that matches.
        /// </summary>
        internal static List<KeyValuePair<Regex, string>> Rx = new List<KeyValuePair<Regex, string>>();
        /// <summary>
        /// Used only for regex capture groups: a captured value that equals a key is replaced by
        /// its value before it goes into the template.
        /// </summary>
        internal static Dictionary<string, string> Names = new Dictionary<string, string>();
        private static readonly HashSet<string> dumped = new HashSet<string>();
        /// <summary>
        /// Memoizes T results by input string, so each distinct text is translated once.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// TMP components whose word wrapping P_TmpText turned off, so the patches know which ones
        /// to turn back on.
        /// </summary>
        internal static readonly HashSet<TMP_Text> NoWrap = new HashSet<TMP_Text>();
        internal static TMP_FontAsset JpFont;
        internal static Font OsFont;
        internal static bool Dump;
        private float timer;

        /// <summary>
        /// Loads all three tables before PatchAll, so the patched setters can translate from the
        /// first assignment they intercept. The sceneLoaded handler gives a newly loaded scene the
        /// font and a sweep at once, instead of waiting up to 1.5 seconds for Update.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Dir = Path.GetDirectoryName(Info.Location);
            Dump = Config.Bind("Debug", "DumpUntranslated", false, "辞書にない英文を untranslated.txt に書き出す").Value;
            LoadDict(Path.Combine(Dir, "ja.tsv"));
            LoadRegex(Path.Combine(Dir, "regex.tsv"));
            LoadNames(Path.Combine(Dir, "names.tsv"));
            new Harmony("torvalio.werecleaner.jp").PatchAll();
            SceneManager.sceneLoaded += (s, m) => { EnsureFont(); Sweep(); };
            Log.LogInfo("WereCleaner JP loaded: " + Dict.Count + " entries / " + Rx.Count + " patterns");
        }

        void Update()
        {
            // Unscaled time keeps the periodic sweep running even when Time.timeScale is 0, such
            // as while the game is paused.
            timer += Time.unscaledDeltaTime;
            if (timer > 1.5f) { timer = 0; EnsureFont(); Sweep(); }
        }

        /// <summary>
        /// Turns the escapes \n, \r and \t into control characters, and any other escaped character
        /// into itself, so "\\" gives one backslash. A lone backslash at the end is kept as it is.
        /// </summary>
        static string Unesc(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    if (n == 'n') sb.Append('\n'); else if (n == 'r') sb.Append('\r'); else if (n == 't') sb.Append('\t'); else sb.Append(n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits each line at its first tab, so the value may itself contain tabs. Lines with no
        /// tab, or a tab in column 0, are skipped, and a later line with the same key replaces an
        /// earlier one.
        /// </summary>
        static void LoadDict(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = line.IndexOf('\t');
                if (i <= 0) continue;
                Dict[Unesc(line.Substring(0, i))] = Unesc(line.Substring(i + 1));
            }
        }

        /// <summary>
        /// Neither pattern nor template is unescaped. A pattern that fails to compile is logged and
        /// skipped, and does not stop the loading.
        /// </summary>
        static void LoadRegex(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = line.IndexOf('\t');
                if (i <= 0) continue;
                try { Rx.Add(new KeyValuePair<Regex, string>(new Regex(line.Substring(0, i)), line.Substring(i + 1))); }
                catch (Exception e) { Log.LogWarning("bad regex: " + line + " " + e.Message); }
            }
        }

        static void LoadNames(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = line.IndexOf('\t');
                if (i > 0) Names[line.Substring(0, i)] = line.Substring(i + 1);
            }
        }

        /// <summary>
        /// Splits one line into leading tags and spaces (group 1), the core text (group 2) and
        /// trailing whitespace (group 3). For example "&lt;color=red&gt; Quit\r" gives
        /// "&lt;color=red&gt; ", "Quit" and "\r".
        /// </summary>
        static readonly Regex LineRx = new Regex(@"^((?:<[^>]*>|[ \t\u00a0])*)(.*?)([ \t\r\u00a0]*)$", RegexOptions.Singleline);

        public static string T(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            string hit;
            if (cache.TryGetValue(s, out hit)) return hit;
            string r = Translate(s);
            // The cap of 20000 entries stops the cache growing without limit. Past it, new strings
            // are translated on every call.
            if (cache.Count < 20000) cache[s] = r;
            // A string counts as untranslated when Translate gave back the very same instance. It
            // is written only if it has three ASCII letters in a row and was not written before.
            // Newlines are escaped so each entry takes one line, and write errors are ignored.
            if (Dump && ReferenceEquals(r, s) && Regex.IsMatch(s, "[A-Za-z]{3}") && dumped.Add(s))
                try { File.AppendAllText(Path.Combine(Dir, "untranslated.txt"), s.Replace("\n", "\\n") + "\n", Encoding.UTF8); } catch { }
            return r;
        }

        /// <summary>
        /// Tries the whole string first. Only if that fails and the string has a newline or a tag
        /// does it translate each line's core on its own, keeping that line's tags and padding.
        /// </summary>
        private static string Translate(string s)
        {
            string r = TranslateWhole(s);
            if (!ReferenceEquals(r, s)) return r;
            // With no newline and no tag, the per-line pass would only repeat the whole-string
            // lookup.
            if (s.IndexOf('\n') < 0 && s.IndexOf('<') < 0) return s;
            string[] lines = s.Split('\n');
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var m = LineRx.Match(lines[i]);
                // Skips lines that hold only tags or whitespace.
                if (!m.Success || m.Groups[2].Length == 0) continue;
                string core = m.Groups[2].Value;
                string translated = TranslateWhole(core);
                if (ReferenceEquals(translated, core)) continue;
                lines[i] = m.Groups[1].Value + translated + m.Groups[3].Value;
                changed = true;
            }
            // Returning the original instance when nothing changed keeps the reference test in T
            // and the sweep working.
            return changed ? string.Join("\n", lines) : s;
        }

        /// <summary>
        /// Trims space, newline, CR and tab from both ends, but not the no-break space, and puts
        /// them back around the result. For example "  Play\n" gives a=2, b=6 and core "Play", so
        /// the result is "  " + Dict["Play"] + "\n". A string of whitespace alone comes back
        /// unchanged.
        /// </summary>
        private static string TranslateWhole(string s)
        {
            int a = 0, b = s.Length;
            while (a < b && (s[a] == ' ' || s[a] == '\n' || s[a] == '\r' || s[a] == '\t')) a++;
            while (b > a && (s[b - 1] == ' ' || s[b - 1] == '\n' || s[b - 1] == '\r' || s[b - 1] == '\t')) b--;
            if (a >= b) return s;
            string core = s.Substring(a, b - a);
            string d;
            // The dictionary always wins over the regex rules.
            if (Dict.TryGetValue(core, out d)) return s.Substring(0, a) + d + s.Substring(b);
            foreach (var rule in Rx)
            {
                // The template replaces the whole core, even where the match covers only part of
                // it.
                var m = rule.Key.Match(core);
                if (!m.Success) continue;
                var tmpl = rule.Value;
                // Groups are replaced from the highest number down. With 12 groups, replacing "\1"
                // first would turn "\12" into group 1's value followed by "2".
                for (int g = m.Groups.Count - 1; g >= 1; g--)
                {
                    string gv = m.Groups[g].Value;
                    string tr;
                    if (Names.TryGetValue(gv, out tr)) gv = tr;
                    tmpl = tmpl.Replace("\\" + g, gv);
                }
                return s.Substring(0, a) + tmpl + s.Substring(b);
            }
            return s;
        }

        /// <summary>
        /// Counts any UTF-16 unit at U+3000 or above, so kana, kanji and CJK punctuation all pass,
        /// and so do other scripts in that range.
        /// </summary>
        public static bool HasCjk(string s)
        {
            if (s == null) return false;
            foreach (char c in s) if (c >= 0x3000 && c != '…') return true;
            return false;
        }

        /// <summary>
        /// Runs on every sweep but builds each font only while it is still null. A failed build is
        /// therefore retried and logged again every 1.5 seconds.
        /// </summary>
        internal static void EnsureFont()
        {
            if (JpFont == null)
                try
                {
                    string ttf = Path.Combine(Dir, "NotoSansJP-Regular.ttf");
                    var ttfFont = new Font(ttf);
                    // Sampling size 90, padding 9 and a 2048×2048 atlas. Dynamic population adds
                    // glyphs as they are first needed, and the final true enables multi-atlas
                    // support.
                    JpFont = TMP_FontAsset.CreateFontAsset(ttfFont, 90, 9,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048,
                        AtlasPopulationMode.Dynamic, true);
                    if (JpFont != null)
                    {
                        JpFont.name = "NotoSansJP-JP";
                        // Adding the font to the global TMP fallback list reaches texts even
                        // before FixFont has touched their font.
                        var fb = TMP_Settings.fallbackFontAssets;
                        if (fb != null && !fb.Contains(JpFont)) fb.Add(JpFont);
                        Log.LogInfo("Japanese TMP font created");
                    }
                    else Log.LogError("CreateFontAsset returned null");
                }
                catch (Exception e) { Log.LogError("font: " + e); }
            if (OsFont == null)
                try { OsFont = Font.CreateDynamicFontFromOSFont(new string[] { "Yu Gothic UI", "Meiryo UI", "Meiryo", "MS Gothic" }, 16); }
                catch (Exception e) { Log.LogError("osfont: " + e); }
        }

        /// <summary>
        /// Adds JpFont to the fallback table of the text's own font asset. Because that asset is
        /// shared, every text using it gains the Japanese glyphs, and the Contains check keeps the
        /// entry from being added twice.
        /// </summary>
        internal static void FixFont(TMP_Text t)
        {
            if (JpFont == null || t == null) return;
            var f = t.font;
            if (f == null || f == JpFont) return;
            var tbl = f.fallbackFontAssetTable;
            if (tbl == null) { tbl = new List<TMP_FontAsset>(); f.fallbackFontAssetTable = tbl; }
            if (!tbl.Contains(JpFont)) tbl.Add(JpFont);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so hidden menus are translated
        /// before they appear. Each assignment goes through the setter patches below, which is
        /// where legacy Text gets the OS font.
        /// </summary>
        static void Sweep()
        {
            try
            {
                foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    if (t == null) continue;
                    string s = t.text;
                    if (string.IsNullOrEmpty(s)) continue;
                    string r = T(s);
                    if (!ReferenceEquals(r, s) && r != s) t.text = r;
                    FixFont(t);
                }
                foreach (Text t in Resources.FindObjectsOfTypeAll<Text>())
                {
                    if (t == null) continue;
                    string s = t.text;
                    if (string.IsNullOrEmpty(s)) continue;
                    string r = T(s);
                    if (!ReferenceEquals(r, s) && r != s)
                    {
                        t.text = r;
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("sweep: " + e.Message); }
        }
    }

    /// <summary>
    /// Runs before every TMP text assignment: it translates the value and makes sure the font asset
    /// has the Japanese fallback.
    /// </summary>
    [HarmonyPatch(typeof(TMP_Text), "text", MethodType.Setter)]
    internal static class P_TmpText
    {
        static void Prefix(TMP_Text __instance, ref string value)
        {
            value = Plugin.T(value);
            Plugin.FixFont(__instance);
            // Keeps short single-line Japanese labels of up to 10 characters from wrapping.
            // Japanese has no spaces, so a narrow box could otherwise break them between any two
            // characters. Wrapping turned off here is turned back on when other text replaces the
            // label.
            if (value != null && value.Length <= 10 && value.IndexOf('\n') < 0 && Plugin.HasCjk(value))
            { if (__instance.enableWordWrapping) { __instance.enableWordWrapping = false; Plugin.NoWrap.Add(__instance); } }
            else if (Plugin.NoWrap.Remove(__instance)) __instance.enableWordWrapping = true;
        }
    }

    /// <summary>
    /// Covers the SetText(string, bool) overload. This patch only ever restores wrapping and never
    /// turns it off.
    /// </summary>
    [HarmonyPatch(typeof(TMP_Text), "SetText", new Type[] { typeof(string), typeof(bool) })]
    internal static class P_TmpSetText
    {
        static void Prefix(TMP_Text __instance, ref string sourceText)
        {
            sourceText = Plugin.T(sourceText); Plugin.FixFont(__instance);
            // A longer text turns back on the wrapping that P_TmpText turned off for a short label.
            if ((sourceText == null || sourceText.Length > 10 || sourceText.IndexOf('\n') >= 0 || !Plugin.HasCjk(sourceText)) && Plugin.NoWrap.Remove(__instance))
                __instance.enableWordWrapping = true;
        }
    }

    /// <summary>
    /// Catches text that reached the component without passing through a patched setter, such as
    /// text stored in the scene. Assigning here passes through P_TmpText.
    /// </summary>
    [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
    internal static class P_TmpEnable
    {
        static void Postfix(TextMeshProUGUI __instance)
        {
            try
            {
                Plugin.FixFont(__instance);
                string s = __instance.text;
                string r = Plugin.T(s);
                if (!ReferenceEquals(r, s) && r != s) __instance.text = r;
            }
            catch (Exception e) { Plugin.Log.LogWarning("enable: " + e.Message); }
        }
    }

    /// <summary>
    /// Legacy UI Text has no TMP fallback table, so a value that contains CJK after translation
    /// switches the component to the OS font. Nothing switches it back.
    /// </summary>
    [HarmonyPatch(typeof(Text), "text", MethodType.Setter)]
    internal static class P_UiText
    {
        static void Prefix(Text __instance, ref string value)
        {
            value = Plugin.T(value);
            if (Plugin.OsFont != null && Plugin.HasCjk(value)) __instance.font = Plugin.OsFont;
        }
    }

    /// <summary>
    /// Before NextLine runs, translates the conversation piece at the current index in place, so
    /// whatever that method reads afterwards is already Japanese. Both fields are read by name, and
    /// an index outside the list does nothing.
    /// </summary>
    [HarmonyPatch(typeof(ClockInScript), "NextLine")]
    internal static class P_ClockInNext
    {
        static void Prefix(ClockInScript __instance)
        {
            try
            {
                var traverse = Traverse.Create(__instance);
                var list = traverse.Field("conversationToPlay").GetValue<List<ConversationPiece>>();
                int i = traverse.Field("currentLine").GetValue<int>();
                if (list == null || i < 0 || i >= list.Count) return;
                var p = list[i];
                if (p != null) p.text = Plugin.T(p.text);
            }
            catch (Exception e) { Plugin.Log.LogWarning("nextline: " + e.Message); }
        }
    }

    /// <summary>
    /// Replaces the game's line breaking for CJK text, which has no spaces to break at. Each added
    /// character is measured on the tempText component, and a line is closed when the text would
    /// grow wider than the box.
    /// </summary>
    [HarmonyPatch(typeof(ClockInScript), "FitTextToBox")]
    internal static class P_ClockInFit
    {
        /// <summary>
        /// Characters that may not begin a line: closing punctuation, small kana and the long-vowel
        /// mark. When one of them would overflow, it stays at the end of the current line, even
        /// past the width.
        /// </summary>
        const string NoStart = "、。，．！？）」』】〕〉》”’…ー・：；ぁぃぅぇぉっゃゅょァィゥェォッャュョゎヮ";
        static bool Prefix(ClockInScript __instance, string __0, ref string __result)
        {
            // Text without CJK, a missing tempText or a width of 1 or less falls back to the
            // game's own method.
            if (!Plugin.HasCjk(__0)) return true;
            try
            {
                var traverse = Traverse.Create(__instance);
                TMP_Text temp = traverse.Field("tempText").GetValue<TMP_Text>();
                if (temp == null) return true;
                temp.enabled = true;
                float width = temp.rectTransform.rect.width;
                if (width <= 1f) { temp.enabled = false; return true; }
                var sb = new StringBuilder();
                var cur = new StringBuilder();
                for (int i = 0; i < __0.Length; i++)
                {
                    char c = __0[i];
                    if (cur.Length == 0)
                    {
                        // A space is never allowed to start a line.
                        if (c == ' ') continue;
                        cur.Append(c);
                        continue;
                    }
                    temp.text = cur.ToString() + c;
                    float w = temp.GetPreferredValues().x;
                    // Example: a box that fits three characters and the text "あいう。". Adding "。"
                    // overflows, but it is in NoStart, so the line becomes "あいう。" followed by a
                    // newline. The final Trim then removes that trailing newline.
                    if (w > width)
                    {
                        if (NoStart.IndexOf(c) >= 0)
                        {
                            cur.Append(c);
                            sb.Append(cur).Append('\n');
                            cur.Length = 0;
                        }
                        else
                        {
                            sb.Append(cur).Append('\n');
                            cur.Length = 0;
                            // A space that causes an overflow is dropped, so it does not start the
                            // next line.
                            if (c != ' ') cur.Append(c);
                        }
                    }
                    else cur.Append(c);
                }
                sb.Append(cur);
                temp.enabled = false;
                __result = sb.ToString().Trim();
                // Returning false skips the game's method and hands back the lines built here.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("fit: " + e.Message);
                return true;
            }
        }
    }
}
