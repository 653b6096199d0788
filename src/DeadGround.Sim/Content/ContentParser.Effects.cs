using System.Text.Json;
using DeadGround.Upgrades;

namespace DeadGround.Content;

public static partial class ContentParser
{
    /// <summary>
    /// An effect's numbers sit on the hook itself, under the names <see cref="EffectSchema.ParametersOf"/>
    /// gives, and land in the slots in that order. Every one is required: a number left out would
    /// silently read as zero and the card would do nothing.
    /// </summary>
    private static EffectParams ParseEffectParams(JsonElement hook, string ownerId, EffectId effect, string file)
    {
        var names = EffectSchema.ParametersOf(effect);
        // Four slots at most; a slot the schema leaves unnamed stays 0.
        Span<float> slots = stackalloc float[4];

        // Only the first four names are ever read; the slots fill in the schema's order, not the
        // order written in the JSON.
        for (var i = 0; i < names.Length && i < slots.Length; i++)
        {
            if (!hook.TryGetProperty(names[i], out var value))
                throw new ContentException($"{file}: '{ownerId}' has a {effect} hook without its '{names[i]}'.");

            slots[i] = value.GetSingle();
        }

        return new EffectParams(slots[0], slots[1], slots[2], slots[3]);
    }
}
