// Stand-in for the main menu's save list: the person deletes a save there (StatsManager.SaveFileDelete, as the game's delete button calls it).
public static partial class Person
{
    /// <summary>The menu's delete button for that save.</summary>
    public static string Delete(string save)
    {
        if (save.Trim() == "") return "delete <save>: no save named, nothing deleted";
        StatsManager.instance.SaveFileDelete(save.Trim());
        return "deleted save " + save.Trim();
    }
}
