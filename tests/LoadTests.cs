/*
 * Checks loading and unloading. Loading patches Attack.AddHitPoint and MineRock5.DamageArea and
 * writes the startup and registration lines, and destroying Host must remove both patches at once.
 * The second test reads values back from a config text.
 */
using UnityEngine;
using Xunit;

namespace ElviVik.Tests
{
    public class LoadTests : CryptTest
    {
        [Fact]
        public void LoadPatchesBothMethodsAndDestroyRemovesThem()
        {
            Load();
            Assert.True(Patched(typeof(Attack), "AddHitPoint"));
            Assert.True(Patched(typeof(MineRock5), "DamageArea"));
            Assert.Contains("Melmeria's Unreachable Scrap 1.0.2 loaded (reach patched, loot patched; jagged blocks: SunkenKit_int_wall_1x2/stone_low, SunkenKit_int_wall_2x4/stone, SunkenKit_int_floor_4x4/stone).", Output.ToString());
            Assert.Contains("Mod hub: registered Melmeria's Unreachable Scrap", Output.ToString());

            // Destroying the host object is what unloads, so both patches must be gone straight
            // after this call.
            Object.Destroy(Host);
            Assert.False(Patched(typeof(Attack), "AddHitPoint"));
            Assert.False(Patched(typeof(MineRock5), "DamageArea"));
        }

        [Fact]
        public void ConfigFileValuesAreReadAndClamped()
        {
            Load("[General]\nEnabled = false\n\n[Scrap Indicator]\nDistance = 20\nStyle = Glow\nColour = 00FF00FF\n");
            Assert.False(Plugin.On());
            // The file sets Distance = 20, which reads back as 15 because the value is clamped to
            // that upper bound.
            Assert.Equal(15f, Plugin.HighlightDistance.Value);
            Assert.Equal(Plugin.HighlightStyle.Glow, Plugin.Style.Value);
            // The hex value 00FF00FF is read as RGBA, giving (0, 1, 0, 1).
            Assert.Equal(new Color(0f, 1f, 0f, 1f), Plugin.HighlightColour.Value);
        }
    }
}
