// Stand-in for the game's terminal: Terminal (the typed sentence is parsed into a node; buying items),
// TerminalNode, TerminalKeyword, CompatibleNoun and TerminalNodesList.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    /// <summary>With terminalOptions this node asks to buy the item; without, it buys it.</summary>
    public int buyItemIndex = -1;
    public CompatibleNoun[] terminalOptions = Array.Empty<CompatibleNoun>();
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = Array.Empty<CompatibleNoun>();
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = Array.Empty<TerminalKeyword>();
    /// <summary>specialNodes[0] answers a sentence the terminal does not understand.</summary>
    public List<TerminalNode> specialNodes = new();
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = Array.Empty<Item>();
    public TMP_InputField screenText;
    /// <summary>How many characters at the end of screenText the player typed.</summary>
    public int textAdded;
    public int groupCredits = 1000;
    public TerminalNode currentNode;

    /// <summary>Reads the typed words and finds the node they lead to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        var words = text.Substring(text.Length - Math.Min(textAdded, text.Length)).ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return terminalNodes.specialNodes[0];

        // An open question (confirm or deny) is answered first.
        if (currentNode != null && currentNode.terminalOptions.FirstOrDefault(o => Matches(o.noun, words[0])) is { } option)
            return option.result;

        var keyword = terminalNodes.allKeywords.FirstOrDefault(k => Matches(k, words[0]));
        if (keyword != null && keyword.isVerb && words.Length > 1)
        {
            var noun = keyword.compatibleNouns.FirstOrDefault(n => Matches(n.noun, words[1]));
            if (noun != null) return noun.result;
        }
        return terminalNodes.specialNodes[0];
    }

    /// <summary>Shows the node on the screen and carries out a purchase; returns the text shown.</summary>
    public string LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        textAdded = 0;
        string shown = TextPostProcess(node.displayText, node);
        screenText.text = node.clearPreviousText ? shown : screenText.text + "\n" + shown;
        return shown;
    }

    private string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        if (node.buyItemIndex < 0 && !modifiedDisplayText.Contains("[item]")) return modifiedDisplayText;
        if (node.buyItemIndex < 0 || node.buyItemIndex >= buyableItemsList.Length) return "\nThat item is not for sale.\n\n";

        var item = buyableItemsList[node.buyItemIndex];
        if (node.terminalOptions.Length == 0)
        {
            if (groupCredits < item.creditsWorth) return $"\nYou cannot afford {item.itemName} (${item.creditsWorth}, you have ${groupCredits}).\n\n";
            groupCredits -= item.creditsWorth;
        }
        return modifiedDisplayText.Replace("[item]", item.itemName)
            .Replace("[cost]", item.creditsWorth.ToString())
            .Replace("[credits]", groupCredits.ToString());
    }

    private static bool Matches(TerminalKeyword keyword, string typed) =>
        keyword != null && (keyword.word == typed || (typed.Length >= 3 && keyword.word.StartsWith(typed)));
}
