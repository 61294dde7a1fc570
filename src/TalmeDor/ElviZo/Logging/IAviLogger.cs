/*
 * Defines the logging contract used across the project and a logger that discards everything.
 * Callers log at a level, with or without a region, or call ForRegion to get a logger for one
 * region. The Modbus adapter, for example, asks for its region through ForRegion and falls back to
 * NullAviLogger.Instance when it is given no logger.
 */
namespace ElviZo.Logging;

/// <summary>
/// The project's logger. A region names the part of the program a message comes from.
/// </summary>
public interface IAviLogger
{
    void Debug(string message);
    void Info(string message);
    void Info(string region, string message);
    void Warn(string message);
    void Warn(string region, string message);
    void Error(string message);
    void Error(Exception ex, string message);
    void Error(string message, Exception ex);
    void Error(string region, string message);
    void Error(string region, Exception ex, string message);
    IAviLogger ForRegion(string region);

    /// <summary>Same as <see cref="Warn(string)"/>.</summary>
    void Warning(string message) => Warn(message);
}

/// <summary>A logger that drops every message.</summary>
public sealed class NullAviLogger : IAviLogger
{
    public static readonly NullAviLogger Instance = new();

    /// <summary>
    /// The private constructor means Instance is the only way to get one.
    /// </summary>
    private NullAviLogger() { }

    public void Debug(string message) { }
    public void Info(string message) { }
    public void Info(string region, string message) { }
    public void Warn(string message) { }
    public void Warn(string region, string message) { }
    public void Error(string message) { }
    public void Error(Exception ex, string message) { }
    public void Error(string message, Exception ex) { }
    public void Error(string region, string message) { }
    public void Error(string region, Exception ex, string message) { }
    /// <summary>
    /// Returns itself, so region-scoped callers also discard everything.
    /// </summary>
    public IAviLogger ForRegion(string region) => this;
}
