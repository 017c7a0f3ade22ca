/*
 * Data shapes for interface settings: an empty settings class and a change record with an integer
 * type and a boolean value, annotated for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettings
    {
        public UiSettings()
        {
        }
    }

    public class UiSettingsChanged
    {
        /// <summary>
        /// Renames the fields to "type" and "value" and omits each one when writing its default (0
        /// or false), provided the serializer includes fields.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Type;

        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Value;

        public UiSettingsChanged()
        {
        }
    }
}
