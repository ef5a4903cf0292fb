/*
 * Checks the reach change on pickaxe swings. Swing returns the hit points the attack recorded, and
 * a swing on a listed jagged wall must give a single hit moved onto the buried bit under the
 * crosshair. Each case in SwingStaysOnTheBlock breaks one condition and expects the hit to stay on
 * Wall with the bit still active.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ElviVik.Tests
{
    public class ReachTests : CryptTest
    {
        [Fact]
        public void PickaxeSwingOnJaggedWallLandsOnBuriedBitUnderCrosshair()
        {
            Load();
            LayCrypt();

            Attack.HitPoint hit = Assert.Single(Swing());

            Assert.Same(Pile.gameObject, hit.go);
            Assert.Same(Buried, hit.collider);
            // The hit point must lie on the bit's collider, meaning its closest point is the point
            // itself. Its x must also equal the bit's bounds minimum to three decimals.
            Assert.Equal(hit.point, Buried.ClosestPoint(hit.point));
            Assert.Equal(Buried.bounds.min.x, hit.point.x, 3);
            // After the swing the buried bit must be inactive.
            Assert.False(Buried.gameObject.activeSelf);
        }

        [Theory]
        [InlineData("feet below the dungeons")]
        [InlineData("not a pickaxe")]
        [InlineData("not the local player")]
        [InlineData("mod off")]
        [InlineData("block in front of the scrap")]
        [InlineData("listed collider on an unlisted block")]
        public void SwingStaysOnTheBlock(string why)
        {
            Load(why == "mod off" ? "[General]\nEnabled = false\n" : null);
            LayCrypt(why == "feet below the dungeons" ? 20f : 3000f);
            Character swinger = Player;
            switch (why)
            {
                case "not a pickaxe":
                    Player.m_rightItem.m_shared.m_skillType = Skills.SkillType.Axes;
                    break;
                case "not the local player":
                    // Another player holding a pickaxe becomes the local player, so the swinger is
                    // no longer local.
                    global::Player.m_localPlayer = Prefabs.Player(new Vector3(5f, 3000f, 0f), Vector3.zero, Skills.SkillType.Pickaxes);
                    break;
                case "block in front of the scrap":
                    Prefabs.Block(Room, "SunkenKit_int_wall_4x4", "stone", new Vector3(0.9f, 3001.3f, 2f), new Vector3(1f, 1f, 0.2f));
                    break;
                case "listed collider on an unlisted block":
                    Object.Destroy(Wall.transform.parent.gameObject);
                    // Wall becomes a 4x4 block whose collider is named "stone" but whose block is
                    // not on the list. Only this case writes the "not on the jagged-block list"
                    // log line that the final assertion looks for.
                    Wall = Prefabs.Block(Room, "SunkenKit_int_wall_4x4", "stone", new Vector3(0f, 3001f, 3f), new Vector3(3f, 2f, 0.5f));
                    break;
            }

            Attack.HitPoint hit = Assert.Single(Swing(swinger));

            Assert.Same(Wall, hit.collider);
            Assert.True(Buried.gameObject.activeSelf);
            Assert.Equal(why == "listed collider on an unlisted block", Output.ToString().Contains(
                "Swing landed on SunkenKit_int_wall_4x4/stone next to a crypt scrap bit. That block is not on the jagged-block list, so the swing was left as normal."));
        }
    }
}
