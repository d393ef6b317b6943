namespace HomeworkGate.Core;

/// <summary>The steps of adding a plug, and what each is called.</summary>
public static class PlugSteps
{
    /// <summary>The title shown for a step.</summary>
    public static string Title(this PlugStep s) => s switch
    {
        PlugStep.Join => "Joining the plug’s own network",
        PlugStep.Wifi => "Giving it your Wi-Fi",
        PlugStep.Back => "Back on your Wi-Fi",
        PlugStep.Find => "Finding it on your Wi-Fi",
        PlugStep.Add => "Adding it to your household",
        _ => "Putting Homework Gate on it",
    };

    /// <summary>The steps a found plug goes through: all of them for a new one, the last three otherwise.</summary>
    public static PlugStep[] For(FoundPlug found)
    {
        if (!found.IsNew)
        {
            // A plug that isn't new skips the join, Wi-Fi and back steps.
            return [PlugStep.Find, PlugStep.Add, PlugStep.Script];
        }
        // Enum.GetValues returns the steps sorted by numeric value, so changing PlugStep's values
        // changes the order a new plug is set up in.
        return Enum.GetValues<PlugStep>();
    }
}
