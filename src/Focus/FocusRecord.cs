/*
 * One focus session's time, length in minutes, completion flag and kind, as plain properties.
 */
using System.Text.Json.Serialization;

namespace GuluPet.Focus;

/// <summary>一次番茄钟记录。</summary>
public class FocusRecord
{
    public DateTime AtLocal { get; set; }
    public int Minutes { get; set; }
    public bool Completed { get; set; }
    public string? Kind { get; set; }
}
