/*
 * Checks how the debug panel, detailed logging and live setting changes behave in the crypt scene.
 * Each test loads a config text, lays the crypt, and then either advances frames or swings. It
 * then reads the captured Output text or looks at what is left in the scene.
 */
using UnityEngine;
using Xunit;

namespace ElviVik.Tests
{
    public class LiveSettingsTests : CryptTest
    {
        [Theory]
        [InlineData(true, "crosshair: 0: glows (")]
        [InlineData(false, "crosshair: 1: not stuck (")]
        public void DebugPanelTellsWhyTheBitUnderTheCrosshairIsMarkedOrNot(bool onBuried, string reason)
        {
            Load("[General]\nDebugText = true\n");
            LayCrypt();
            // The camera aims at the centre of either the buried bit or the open bit, which
            // changes the reason line under "marked: 1". The buried bit is reported as 0 and
            // glows, while the open bit is reported as 1 and not stuck.
            Prefabs.Camera(new Vector3(0.3f, 3001.8f, -1f), (onBuried ? Buried : Open).bounds.center);

            // A single frame at 30 fps is enough for the panel text to be written.
            Frames(1f / 30f);

            Assert.Contains("Unreachable Scrap debug</b>  in crypt: True  pickaxe: True  style: Glint", Output.ToString());
            // Carriage returns are stripped so that the "\n" join matches whatever line ending the
            // output uses.
            Assert.Contains("marked: 1\n" + reason, Output.ToString().Replace("\r", string.Empty));
            Assert.Contains("<color=cyan>0</color>", Output.ToString());
        }

        [Fact]
        public void LogDetailsReportsAnUnlistedCryptBlockNextToScrap()
        {
            Load("[General]\nLogDetails = true\n");
            LayCrypt();
            // Removing the wall's parent block leaves the pillar as the only block beside the
            // scrap, so the swing can only touch the pillar.
            Object.Destroy(Wall.transform.parent.gameObject);
            Collider pillar = Prefabs.Block(Room, "SunkenKit_int_pillar", "column", new Vector3(0f, 3001f, 3f), new Vector3(3f, 2f, 0.5f));

            Attack.HitPoint hit = Assert.Single(Swing());

            Assert.Same(pillar, hit.collider);
            Assert.Contains("Swing touched SunkenKit_int_pillar/column (CryptOther, ", Output.ToString());
            Assert.Contains("Swing landed on SunkenKit_int_pillar/column next to a crypt scrap bit.", Output.ToString());
        }

        [Theory]
        [InlineData("ShowIndicator")]
        [InlineData("Enabled")]
        public void TurningOffWhileRunningActsAtOnce(string setting)
        {
            Load();
            LayCrypt();
            Frames(0.5f);
            Assert.NotEmpty(Resources.FindObjectsOfTypeAll<Renderer>());

            (setting == "Enabled" ? Plugin.Enabled : Plugin.HighlightStuckScrap).Value = false;
            Frames(1f / 30f);

            Assert.Empty(Resources.FindObjectsOfTypeAll<Renderer>());
            // With Enabled off the swing stays on the wall. With only ShowIndicator off, the reach
            // change still applies and the swing lands on the buried bit.
            Assert.Equal(setting == "Enabled" ? Wall : Buried, Assert.Single(Swing()).collider);
        }
    }
}
