/*
 * Checks that an AsteriusProgress behaviour still writes its counters in a non-initial
 * serialization pass, even with nothing changed, so a client copy that reads that pass ends up
 * with the same values. A server copy is loaded from a hand-built initial state, written with
 * initialState false, and read by a second copy.
 */
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Zenlelin.Asterius;

namespace Zenlelin.Tests
{
    /// <summary>The Asterius module: the progress its clients receive.</summary>
    [Collection("Game")]
    public class AsteriusTests
    {
        public AsteriusTests() => Game.Shared();

        static AsteriusProgress Progress()
        {
            var holder = new GameObject("AsteriusProgressCopy");
            // Adding components to an inactive holder keeps their Awake and OnEnable from running
            // in the test.
            holder.SetActive(false);
            // A NetworkBehaviour needs a NetworkIdentity on its object.
            holder.AddComponent<NetworkIdentity>();
            return holder.AddComponent<AsteriusProgress>();
        }

        [Fact]
        public void UnchangedProgressInADeltaUpdateStillCarriesTheCountersTheClientReads()
        {
            var state = new NetworkWriter();
            // This is the mask value 3, followed by eight counters valued 1 to 8, so the expected
            // 1 and 8 are the first and last counters.
            state.Write(3u);
            for (uint counter = 1; counter <= 8; counter++) state.Write(counter);
            var server = Progress();
            server.OnDeserialize(new NetworkReader(state.ToArray()), true);
            // A delta pass of the body (another behaviour changed); this one has nothing dirty.
            var delta = new NetworkWriter();
            server.OnSerialize(delta, false);
            var client = Progress();
            client.OnDeserialize(new NetworkReader(delta.ToArray()), false);
            Assert.Equal((3u, 1u, 8u), (client.CompletedMask, client.ConsecutiveHits, client.BestFurnaceKills));
            // Both copies are destroyed so they do not stay in the shared game.
            Object.DestroyImmediate(server.gameObject);
            Object.DestroyImmediate(client.gameObject);
        }
    }
}
