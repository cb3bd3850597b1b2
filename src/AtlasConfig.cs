/*
 * Binds the atlas warmup in game days, limited to zero or more; Atlas reads it for both the
 * table-age check and the not-ready message.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;

internal sealed class AtlasConfig
{
    internal AtlasConfig(ConfigFile config)
        => MinimumTableAgeDays = config.BindConfig("Atlas", nameof(MinimumTableAgeDays), 1f,
            "Full in-game days since construction before a cartography table can reveal or copy its region. Zero disables the warmup. Afterward, ZenMap's existing age/radius curve applies.",
            true, null, new AcceptableValueRange<float>(0f, float.MaxValue));
    internal ConfigEntry<float> MinimumTableAgeDays { get; }
}
