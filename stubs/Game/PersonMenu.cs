// Stand-in for the person at the menu: what the current menu page shows (its buttons and labels) and clicking one of its buttons.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Person
{
    /// <summary>The current menu page's buttons and labels, as the screen shows them.</summary>
    public static string Menu(string arg)
    {
        var page = Object.FindObjectsOfType<MenuPageLobby>().FirstOrDefault();
        if (page == null) return "no menu page";
        return string.Join("\n", page.GetComponentsInChildren<TMP_Text>().Select(t =>
            (t.GetComponentInParent<Button>() != null ? "button " : "label ") + t.text));
    }

    /// <summary>The person clicks the button with that text.</summary>
    public static string Click(string text)
    {
        var b = Object.FindObjectsOfType<Button>().FirstOrDefault(x => string.Equals(x.GetComponentInChildren<TMP_Text>()?.text, text.Trim(), System.StringComparison.OrdinalIgnoreCase));
        if (b == null) return "no button " + text;
        b.Click();
        return "clicked " + b.GetComponentInChildren<TMP_Text>().text;
    }
}
