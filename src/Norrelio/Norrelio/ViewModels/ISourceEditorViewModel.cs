namespace Norrelio.ViewModels;

/// <summary>A source editor's view model: the host closes the editor on Saved or Cancelled.</summary>
public interface ISourceEditorViewModel
{
    string SourceType { get; }
    event Action? Saved;
    event Action? Cancelled;
}
