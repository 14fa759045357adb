/*
 * Holds the formatter's layout settings as a data contract so they can be stored as JSON. Defaults
 * come from the property initializers, and Validate checks the values before they are used or
 * saved.
 */
using System;
using System.Runtime.Serialization;

namespace SqlFormatter.Core
{
    public enum KeywordCase
    {
        Preserve = 0,
        Upper = 1,
        Lower = 2
    }
    [DataContract]
    public sealed class FormattingOptions
    {
        [DataMember] public int IndentSize { get; set; } = 4;
        [DataMember] public bool UseTabs { get; set; }
        [DataMember] public KeywordCase KeywordCase { get; set; } = KeywordCase.Upper;
        [DataMember] public bool NewLineBeforeClauses { get; set; } = true;
        [DataMember] public bool OneColumnPerLine { get; set; } = true;
        [DataMember] public bool LeadingCommas { get; set; }
        [DataMember] public bool NewLineBeforeLogicalOperators { get; set; } = true;
        [DataMember] public bool BlankLineBetweenBatches { get; set; } = true;
        /// <summary>
        /// Every member is an int, bool or enum, so this shallow copy shares no mutable state with
        /// the original.
        /// </summary>
        public FormattingOptions Clone() => (FormattingOptions)MemberwiseClone();
        public void Validate()
        {
            if (IndentSize < 1 || IndentSize > 8) throw new ArgumentException("Размер отступа должен быть от 1 до 8 пробелов.");
            // An enum field can hold any integer, so an unknown value such as 5 read from JSON is
            // only rejected here.
            if (!Enum.IsDefined(typeof(KeywordCase), KeywordCase)) throw new ArgumentException("Неизвестный регистр ключевых слов.");
        }
    }
}
