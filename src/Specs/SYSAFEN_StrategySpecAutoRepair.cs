/*
 * Parses the spec's raw JSON into a mutable node tree and applies each fix suggestion of a
 * validation result to the item it addresses. It returns the rewritten JSON together with the
 * action text of every suggestion it applied.
 */
using System.Text.Json.Nodes;
using DalvaRia.Specs.Validation;

namespace DalvaRia.Specs;

/// <summary>Applies a validation's fix suggestions to the spec's JSON.</summary>
public static class SYSAFEN_StrategySpecAutoRepair
{
    /// <summary>False when no fix suggestion applies.</summary>
    public static bool TryApplyFixSuggestions(SYSAFEN_StrategySpecV1 spec, SYSAFEN_SpecValidationResult validation, out string json, out List<string> actions)
    {
        actions = new List<string>();
        var root = JsonNode.Parse(spec.RootRaw.GetRawText())!.AsObject();
        foreach (var fix in validation.FixSuggestions)
        {
            // A suggestion is skipped without error when its collection is missing or not an
            // array, its index is outside 0..Count-1, or the addressed item is not an object; a
            // skipped one adds no action, so the method can return false while still producing
            // JSON.
            if (root[fix.Collection] is not JsonArray list || fix.Index < 0 || fix.Index >= list.Count || list[fix.Index] is not JsonObject item)
            {
                continue;
            }
            if (fix.Remove)
            {
                item.Remove(fix.Field);
            }
            else
            {
                // The clone keeps the suggestion's own node free of a parent, which JsonNode
                // requires before a node can be attached to this tree.
                item[fix.Field] = fix.Value?.DeepClone();
            }
            actions.Add(fix.Action);
        }
        json = root.ToJsonString();
        return actions.Count > 0;
    }
}
