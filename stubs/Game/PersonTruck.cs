// Stand-in for the person at the keyboard, at the truck: typing on the truck screen to start the truck.
public static partial class Person
{
    /// <summary>The person types on the truck screen, which starts the truck.</summary>
    public static string Drive(string arg)
    {
        if (TruckScreenText.instance == null || Me.RoomVolumeCheck == null || !Me.RoomVolumeCheck.inTruck) return "you are not in the truck";
        TruckScreenText.instance.StartChat();
        return "the truck screen: starting the truck";
    }
}
