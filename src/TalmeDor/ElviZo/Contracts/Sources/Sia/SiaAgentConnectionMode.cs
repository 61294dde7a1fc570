namespace ElviZo.Contracts.Sources.Sia;

/// <summary>How the agent holds its link to the receiving centre.</summary>
public enum SiaAgentConnectionMode
{
    Persistent,
    PerMessage,
}
