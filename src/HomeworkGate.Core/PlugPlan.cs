namespace HomeworkGate.Core;

/// <summary>What to set up: the plug that was found, its name and purpose, and the Wi-Fi password to give it.</summary>
public sealed record PlugPlan(FoundPlug Found, string Name, string What, string WifiPassword = "");
