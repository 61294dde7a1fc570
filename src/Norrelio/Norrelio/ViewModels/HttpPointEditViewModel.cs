/*
 * Holds the editable form state for one HTTP point and converts it to and from HttpPointDto. The
 * constructor fills the fields from an existing point, or gives a new point a fresh GUID id.
 * GetPoint then builds a new DTO from the current property values. The "(auto)" entry in
 * ValueTypes stands for having no value type and maps to a nullable enum.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Http;

namespace Norrelio.ViewModels
{
    public partial class HttpPointEditViewModel : ObservableObject
    {
        /// <summary>
        /// ObservableProperty generates a public property with change notification for each field;
        /// the constructor writes the backing fields directly, so no notifications fire during
        /// setup.
        /// </summary>
        [ObservableProperty] private string _id = string.Empty;
        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _relativePath = "/";
        [ObservableProperty] private string _method = "GET";
        [ObservableProperty] private bool _pollable = true;
        [ObservableProperty] private int _pollIntervalMs = 5000;
        [ObservableProperty] private string _requestBody = string.Empty;
        [ObservableProperty] private string _contentType = "application/json";
        [ObservableProperty] private string _valueTypeString = "(auto)";
        [ObservableProperty] private string _category = string.Empty;
        [ObservableProperty] private string _notes = string.Empty;

        public List<string> Methods { get; } = new() { "GET", "POST", "PUT", "DELETE" };
        public List<string> ValueTypes { get; } = new() { "(auto)" };

        public HttpPointEditViewModel(HttpPointDto? point = null)
        {
                // Distinct drops enum members that share a numeric value, leaving one name per
                // value after the "(auto)" entry.
                foreach (var vt in Enum.GetValues(typeof(SourceValueType)).Cast<SourceValueType>().Distinct()) ValueTypes.Add(vt.ToString());

                if (point != null)
                {
                        _id = point.Id ?? string.Empty;
                        _name = point.Name ?? string.Empty;
                        _relativePath = point.RelativePath ?? "/";
                        _method = point.Method ?? "GET";
                        _pollable = point.Pollable;
                        _pollIntervalMs = point.PollIntervalMs;
                        _requestBody = point.RequestBody ?? string.Empty;
                        _contentType = point.ContentType ?? "application/json";
                        // ToString gives the same enum name that ValueTypes lists, so the
                        // selection matches it; a null value type shows as "(auto)".
                        _valueTypeString = point.ValueType?.ToString() ?? "(auto)";
                        _category = point.Category ?? string.Empty;
                        _notes = point.Notes ?? string.Empty;
                }
                else
                {
                        _id = Guid.NewGuid().ToString();
                }
        }

        public HttpPointDto GetPoint()
        {
                SourceValueType? vt = null;
                // Text that fails to parse also gives null, the same result as "(auto)".
                if (ValueTypeString != "(auto)" && Enum.TryParse<SourceValueType>(ValueTypeString, out var parsed))
                        vt = parsed;

                // Id, Name, RelativePath and Method are trimmed but kept even when empty, while
                // the optional text fields become null when blank, so Notes of "  " yields null.
                return new HttpPointDto
                {
                        Id = Id.Trim(),
                        Name = Name.Trim(),
                        RelativePath = RelativePath.Trim(),
                        Method = Method.Trim(),
                        Pollable = Pollable,
                        PollIntervalMs = PollIntervalMs,
                        RequestBody = string.IsNullOrWhiteSpace(RequestBody) ? null : RequestBody.Trim(),
                        ContentType = string.IsNullOrWhiteSpace(ContentType) ? null : ContentType.Trim(),
                        ValueType = vt,
                        Category = string.IsNullOrWhiteSpace(Category) ? null : Category.Trim(),
                        Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                };
        }
    }
}
