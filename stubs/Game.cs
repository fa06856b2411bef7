// Stand-in for the game's clock-in dialogue: ClockInScript plays a conversation one line at a time
// into its dialogue text, fitting each line to tempText's width with the game's own fitting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;

public class ConversationPiece
{
    public string text;
}

public class ClockInScript : MonoBehaviour
{
    public List<ConversationPiece> conversationToPlay = new List<ConversationPiece>();
    /// <summary>The line that NextLine shows next.</summary>
    public int currentLine;
    public TMP_Text tempText;
    public TMP_Text dialogueText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextLine()
    {
        if (currentLine >= conversationToPlay.Count) return;
        dialogueText.text = FitTextToBox(conversationToPlay[currentLine].text);
        currentLine++;
    }

    /// <summary>Breaks at spaces so that each line fits tempText's width.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string FitTextToBox(string text)
    {
        float width = tempText.rectTransform.rect.width;
        var result = new StringBuilder();
        string line = "";
        foreach (string word in text.Split(' '))
        {
            string longer = line.Length == 0 ? word : line + " " + word;
            tempText.text = longer;
            if (line.Length > 0 && tempText.GetPreferredValues().x > width) { result.Append(line).Append('\n'); line = word; }
            else line = longer;
        }
        return result.Append(line).ToString();
    }
}
