/*
 * Checks where loot falls when a crypt scrap pile is mined. Mine sends a HitData straight to the
 * pile's Damage. AssertDropsNear then requires every ItemDrop in the scene to lie within the
 * pile's drop radius of one point. Drops move to the player's feet only when a buried bit is
 * struck by the player; in every other case they stay around the struck bit.
 */
using UnityEngine;
using Xunit;

namespace ElviVik.Tests
{
    public class LootTests : CryptTest
    {
        // The game's hit on one area of the pile, by the given attacker.
        private void Mine(Collider bit, Character attacker)
        {
            // Aiming at the centre of the bit's bounds, with that collider set, tells the pile
            // which of its areas was hit.
            Pile.Damage(new HitData { m_point = bit.bounds.center, m_hitCollider = bit, m_attacker = attacker });
        }

        private static void AssertDropsNear(Vector3 centre, float radius)
        {
            // FindObjectsOfTypeAll also returns inactive drops, so every drop has to pass the
            // check and at least one must exist.
            ItemDrop[] drops = Resources.FindObjectsOfTypeAll<ItemDrop>();
            Assert.NotEmpty(drops);
            foreach (ItemDrop drop in drops)
            {
                Assert.InRange(Vector3.Distance(drop.transform.position, centre), 0f, radius);
            }
        }

        [Fact]
        public void BuriedBitDropsComeOutAtThePlayersFeet()
        {
            Load("[General]\nLogDetails = true\n");
            LayCrypt();

            Mine(Buried, Player);

            // The target at the feet is half a unit above the player's position.
            AssertDropsNear(Player.transform.position + Vector3.up * 0.5f, Pile.m_dropRadius);
            Assert.Contains("Loot of a buried scrap bit moved to your feet (rock in the way: SunkenKit_int_wall_1x2/stone_low).", Output.ToString());
        }

        [Theory]
        [InlineData("drop in view")]
        [InlineData("not crypt scrap")]
        [InlineData("attacker not a player")]
        [InlineData("feet below the dungeons")]
        [InlineData("mod off")]
        public void DropsStayWhereTheGamePutThem(string why)
        {
            Load(why == "mod off" ? "[General]\nEnabled = false\n" : null);
            // A height of 20 instead of 3000 puts both the crypt and the player below the dungeon
            // height.
            LayCrypt(why == "feet below the dungeons" ? 20f : 3000f);
            Collider bit = why == "drop in view" ? Open : Buried;
            Character attacker = Player;
            if (why == "not crypt scrap")
            {
                // Renaming the pile's registered prefab to a non-crypt rock means the pile no
                // longer counts as crypt scrap.
                ZNetScene.instance.GetPrefab(Pile.GetComponent<ZNetView>().GetZDO().GetPrefab()).name = "rock4_copper_frac";
            }
            else if (why == "attacker not a player")
            {
                // A plain Character placed at the player's position, so the only difference is its
                // type.
                attacker = new GameObject("Skeleton").AddComponent<Character>();
                attacker.transform.position = Player.transform.position;
            }

            Mine(bit, attacker);

            // Drops are measured from the struck bit's centre rather than from the player.
            AssertDropsNear(bit.bounds.center, Pile.m_dropRadius);
        }
    }
}
