// Plays the part of BepInEx and the engine for the plugin: its output folder stands for the
// plugin's folder under BepInEx/plugins/. Takes a file of the game's strings, one a line, where a
// written \n stands for a line break, and prints what every text shows after each step.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

if (args.Length != 1) { Console.Error.WriteLine("usage: example <file of strings>"); return 1; }
string[] strings = File.ReadAllLines(args[0]).Select(l => l.Replace("\\n", "\n")).ToArray();
var sceneFont = new TMP_FontAsset { name = "LiberationSans SDF" };

// Texts serialized in a scene: set before the plugin starts, the TMP texts not enabled yet.
var sceneTexts = strings.Select((s, i) => new TextMeshProUGUI { name = "scene TMP " + i, font = sceneFont, text = s, enabled = false }).ToArray();
for (int i = 0; i < strings.Length; i++) new Text { name = "scene Text " + i, font = new Font("Arial"), text = strings[i] };

var plugin = new WereCleanerJP.Plugin();
plugin.SendMessage("Awake");
foreach (var t in sceneTexts) t.enabled = true;
Show("scene TMP texts enabled");
SceneManager.LoadScene("Main");
Show("scene loaded");
for (int frame = 0; frame < 4; frame++) { Time.unscaledDeltaTime = 0.5f; plugin.SendMessage("Update"); }
Show("four frames of 0.5 s");

var live = strings.Select((s, i) => new TextMeshProUGUI { name = "live TMP " + i, font = sceneFont }).ToArray();
for (int i = 0; i < strings.Length; i++) live[i].text = strings[i];
Show("each string set through a live TMP text's setter");
for (int i = 0; i < strings.Length; i++) live[i].SetText(strings[(i + 1) % strings.Length]);
Show("each live TMP text given the next string through SetText");

var clockIn = new ClockInScript
{
    conversationToPlay = strings.Select(s => new ConversationPiece { text = s }).ToList(),
    tempText = new TextMeshProUGUI { name = "tempText", enabled = false },
    dialogueText = new TextMeshProUGUI { name = "dialogue" },
};
clockIn.tempText.rectTransform.rect.width = 8 * TMP_Text.Advance;
for (int i = 0; i < strings.Length; i++)
{
    clockIn.NextLine();
    Console.WriteLine("== clock-in line " + i + " (8 characters wide): " + Escape(clockIn.dialogueText.text) + " | list: " + Escape(clockIn.conversationToPlay[i].text));
}
return 0;

static string Escape(string s) => s?.Replace("\n", "\\n");

static void Show(string step)
{
    Console.WriteLine("== " + step);
    foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
        Console.WriteLine($"  {t.name}: {Escape(t.text)}  (wrap {t.enableWordWrapping}, font {t.font?.name}, fallbacks {string.Join(",", t.font?.fallbackFontAssetTable?.Select(f => f.name) ?? [])})");
    foreach (var t in Resources.FindObjectsOfTypeAll<Text>())
        Console.WriteLine($"  {t.name}: {Escape(t.text)}  (font {t.font.name})");
}
