using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.WebHook;

namespace Norrelio.ViewModels
{
    public partial class WebHookPointEditViewModel : ObservableObject
    {
        public List<string> Methods { get; } = new List<string> { "GET", "POST", "PUT", "DELETE" };

        [ObservableProperty]
        private string _id = string.Empty;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _relativePath = "/";

        [ObservableProperty]
        private string _method = "POST";

        [ObservableProperty]
        private string _category = string.Empty;

        [ObservableProperty]
        private string _notes = string.Empty;

        /// <summary>The point's metadata, which the dialog does not edit; it is saved back as it was.</summary>
        private readonly Dictionary<string, string> _metadata = new Dictionary<string, string>();

        /// <summary>
        /// With no point, a fresh GUID id is issued; missing fields of an existing point fall back
        /// to "/" for path and "POST" for method.
        /// </summary>
        public WebHookPointEditViewModel(WebHookPointDto? point = null)
        {
            if (point != null)
            {
                _id = point.Id ?? string.Empty;
                _name = point.Name ?? string.Empty;
                _relativePath = point.RelativePath ?? "/";
                _method = point.Method ?? "POST";
                _category = point.Category ?? string.Empty;
                _notes = point.Notes ?? string.Empty;
                _metadata = point.Metadata ?? _metadata;
            }
            else
            {
                _id = Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Values are trimmed; blank category and notes become null, and the value type keeps the
        /// point's default (Json), since the adapter publishes every payload as JSON.
        /// </summary>
        public WebHookPointDto GetPoint()
        {
            return new WebHookPointDto
            {
                Id = Id.Trim(),
                Name = Name.Trim(),
                RelativePath = RelativePath.Trim(),
                Method = Method.Trim(),
                Category = string.IsNullOrWhiteSpace(Category) ? null : Category.Trim(),
                Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                Metadata = new Dictionary<string, string>(_metadata)
            };
        }
    }
}
