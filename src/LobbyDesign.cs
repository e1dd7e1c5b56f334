/*
 * Named lobby design of a given kind, "Torneo" by default, with its layout slots.
 */
using System.Text.Json;

/// <summary>Shareable lobby design.</summary>
public sealed class LobbyDesign
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "Torneo";
    public LayoutSlot[] Slots { get; set; } = [];
}
