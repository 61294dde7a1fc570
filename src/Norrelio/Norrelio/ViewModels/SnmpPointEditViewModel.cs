/*
 * Holds the editable fields of one SNMP point for a form. The constructor either copies an
 * existing SnmpPointDto, replacing null strings with defaults, or starts a new point with a fresh
 * id, a default name and a default OID. GetPoint turns the current values back into a new DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Snmp;

namespace Norrelio.ViewModels
{
    public partial class SnmpPointEditViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _id = string.Empty;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _oid = string.Empty;

        [ObservableProperty]
        private SourceItemAccess _internalAccess = SourceItemAccess.ReadWrite;

        [ObservableProperty]
        private SourceItemAccess _externalAccess = SourceItemAccess.ReadWrite;

        [ObservableProperty]
        private SourceValueType _valueType = SourceValueType.String;

        [ObservableProperty]
        private bool _persistent = true;

        [ObservableProperty]
        private string _category = "Root";

        [ObservableProperty]
        private string _notes = string.Empty;

        /// <summary>
        /// Lists every value of each enum for pick lists. Distinct drops the repeats that appear
        /// when two enum names share one numeric value.
        /// </summary>
        public List<SourceItemAccess> Accesses { get; } = Enum.GetValues(typeof(SourceItemAccess)).Cast<SourceItemAccess>().Distinct().ToList();
        public List<SourceValueType> ValueTypes { get; } = Enum.GetValues(typeof(SourceValueType)).Cast<SourceValueType>().Distinct().ToList();

        public SnmpPointEditViewModel(SnmpPointDto? point = null)
        {
            if (point != null)
            {
                // Each assignment goes through the generated property, so every field raises a
                // change notification during construction.
                Id = point.Id ?? string.Empty;
                Name = point.Name ?? string.Empty;
                Oid = point.Oid ?? string.Empty;
                InternalAccess = point.InternalAccess;
                ExternalAccess = point.ExternalAccess;
                ValueType = point.ValueType;
                Persistent = point.Persistent;
                Category = point.Category ?? "Root";
                Notes = point.Notes ?? string.Empty;
            }
            else
            {
                // Format "N" gives 32 hex digits with no hyphens.
                Id = Guid.NewGuid().ToString("N");
                Name = "New SNMP Point";
                Oid = ".1.3.6.1.4.1.9999.1.0";
            }
        }

        public SnmpPointDto GetPoint()
        {
            // Returns a new DTO on each call. Strings are trimmed, a blank Category falls back to
            // "Root" as in the constructor, and blank Notes become empty. Id, Name and Oid are
            // trimmed but not checked, so any of them can come back empty.
            return new SnmpPointDto
            {
                Id = Id.Trim(),
                Name = Name.Trim(),
                Oid = Oid.Trim(),
                InternalAccess = InternalAccess,
                ExternalAccess = ExternalAccess,
                ValueType = ValueType,
                Persistent = Persistent,
                Category = string.IsNullOrWhiteSpace(Category) ? "Root" : Category.Trim(),
                Notes = string.IsNullOrWhiteSpace(Notes) ? string.Empty : Notes.Trim()
            };
        }
    }
}
