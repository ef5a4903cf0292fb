/*
 * Checks the markers placed on stuck scrap. In Glint style there is a single flashing renderer on
 * the bit's visible side; in Glow style there is a pulsing child renderer attached to the bit.
 * Markers collects every Renderer in the scene, so the crypt set-up must hold no other renderers
 * for Single to succeed. Each test advances time with Frames and then inspects the marker's active
 * state and the _TintColor of its material.
 */
using UnityEngine;
using Xunit;

namespace ElviVik.Tests
{
    public class MarkerTests : CryptTest
    {
        /// <summary>
        /// Returns every Renderer, active or not, so a hidden marker is still found.
        /// </summary>
        private static Renderer[] Markers() => Resources.FindObjectsOfTypeAll<Renderer>();

        // A glow hangs on the bit it marks.
        private static Renderer GlowOn(Collider bit) => System.Array.Find(Markers(), m => m.transform.IsChildOf(bit.transform));

        [Fact]
        public void StuckBitGlintsNowAndThenOnItsVisibleSideInTheColour()
        {
            Load("[Scrap Indicator]\nColour = 00FF00FF\n");
            LayCrypt();
            Vector3 eye = GameCamera.instance.transform.position;
            int shown = 0;
            // 120 frames at 1/30 s cover four seconds of flashing.
            for (int frame = 0; frame < 120; frame++)
            {
                Frames(1f / 30f);
                Renderer glint = Assert.Single(Markers());
                Assert.Equal("ElviVik_StuckScrapGlint", glint.name);
                Color colour = glint.sharedMaterial.GetColor("_TintColor");
                // A frame counts as shown only when the glint is active and has green in its tint;
                // zero green means the flash has faded or is hidden.
                if (glint.gameObject.activeSelf && colour.g > 0f)
                {
                    shown++;
                    // With the colour set to 00FF00FF, red and blue stay at zero.
                    Assert.Equal(0f, colour.r + colour.b);
                    Assert.InRange(Vector3.Distance(glint.transform.position, Buried.bounds.center), 0f, 1f);
                    // Being closer to the eye than the bit's centre places the glint on the side
                    // the camera sees.
                    Assert.True(Vector3.Distance(eye, glint.transform.position) < Vector3.Distance(eye, Buried.bounds.center));
                }
            }

            // Between 10 and 100 shown frames out of 120 means the glint flashes now and then,
            // rather than never or always.
            Assert.InRange(shown, 10, 100);
            Assert.Null(GlowOn(Open));
        }

        [Fact]
        public void GlowHangsOnTheBitAndPulses()
        {
            Load("[Scrap Indicator]\nStyle = Glow\n");
            LayCrypt();
            Frames(0.5f);
            Renderer glow = GlowOn(Buried);
            Assert.Equal("ElviVik_StuckScrapGlow", glow.name);
            // The red channel is read at 0.5 s and compared with its value half a second later to
            // prove the glow pulses.
            float before = glow.sharedMaterial.GetColor("_TintColor").r;
            Frames(0.5f);
            Assert.True(glow.gameObject.activeSelf);
            Assert.NotEqual(before, glow.sharedMaterial.GetColor("_TintColor").r);
        }

        [Fact]
        public void MarkersHideWhileThePickaxeIsAwayAndComeBack()
        {
            Load("[Scrap Indicator]\nStyle = Glow\n");
            LayCrypt();
            Frames(0.5f);
            ItemDrop.ItemData pickaxe = Player.m_rightItem;
            // Emptying the right hand takes the pickaxe away. After 2 s the glow must be hidden,
            // and one frame after the pickaxe returns it must show again.
            Player.m_rightItem = null;
            Frames(2f);
            Assert.False(GlowOn(Buried).gameObject.activeSelf);

            Player.m_rightItem = pickaxe;
            Frames(1f / 30f);
            Assert.True(GlowOn(Buried).gameObject.activeSelf);
        }

        [Theory]
        [InlineData("mostly buried", true)]
        [InlineData("barely touching", false)]
        [InlineData("low in rock", true)]
        [InlineData("out of the camera's view", false)]
        [InlineData("beyond Distance", false)]
        [InlineData("out of the crypt", false)]
        public void ScanMarksStuckBitsInViewAndInRange(string layout, bool marked)
        {
            // Distance 3 narrows the range, so moving the player to z = -6 puts the bit out of
            // reach.
            Load("[Scrap Indicator]\nStyle = Glow\nDistance = 3\n");
            LayCrypt(layout == "out of the crypt" ? 20f : 3000f);
            Collider bit = Buried;
            switch (layout)
            {
                case "barely touching":
                    // A smaller pile, shifted sideways so that its bit only grazes the wall.
                    bit = Prefabs.ScrapPile(0.3f, new Vector3(-0.8f, 3001f, 2.65f)).m_hitAreas[0];
                    break;
                case "low in rock":
                    // A thin floor block lies under a bit sitting just above 3000, so the lower
                    // part of the bit is buried in rock.
                    Prefabs.Block(Room, "SunkenKit_int_floor_2x2", "floor", new Vector3(0f, 2999.75f, 2f), new Vector3(6f, 0.5f, 6f));
                    bit = Prefabs.ScrapPile(0.3f, new Vector3(-0.8f, 3000.15f, 2.65f)).m_hitAreas[0];
                    break;
                case "out of the camera's view":
                    // A stone block placed between the camera and the bit, hiding the bit from
                    // view.
                    Prefabs.Block(Room, "SunkenKit_int_wall_4x4", "stone", new Vector3(0.9f, 3001.3f, 2f), new Vector3(1f, 1f, 0.2f));
                    break;
                case "beyond Distance":
                    Player.transform.position = new Vector3(0f, 3000f, -6f);
                    break;
            }

            // 1.5 s gives the scan enough time to run.
            Frames(1.5f);

            Assert.Equal(marked, GlowOn(bit) != null);
        }
    }
}
