using HexcasterMod.Survivors.Hexcaster.Components;
using UnityEngine;
using Xunit;

namespace HexcasterMod.Tests
{
    [Collection("game")]
    public class LobbyTests
    {
        public LobbyTests(LoadedGame game) { }

        [Fact]
        public void PickingHimInTheLobbyOpensThePortalThatHidesThenRevealsHim()
        {
            // a fresh lobby, as the title screen's console opens it (`pick` opens one only before
            // the first network user exists)
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
            Player.Do("pick Primary HexcasterRapier");
            HexPortalIntro intro = UnityEngine.Object.FindObjectOfType<HexPortalIntro>();
            Assert.NotNull(intro);
            // still hidden after the frame that built the portal (a failed build reveals him at once)
            Assert.True(intro.HiddenNow);
            // the default setting's intro wears the game's shop portal, stripped to its visuals
            Transform shop = GameObject.Find("HexPortal").transform.Find("GamePortalHolder/GamePortal");
            Assert.NotNull(shop.Find("Ring").GetComponent<MeshRenderer>());
            Assert.Null(shop.GetComponent<Collider>());
            Assert.Null(shop.GetComponent<RoR2.EffectComponent>());
            // its black mouth faces the way he steps out, towards the camera in front of him
            Transform portal = GameObject.Find("HexPortal").transform;
            Mesh mouth = portal.Find("Void").GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = mouth.vertices;
            int[] t = mouth.triangles;
            Assert.True(Vector3.Dot(portal.TransformDirection(Vector3.Cross(v[t[1]] - v[t[0]], v[t[2]] - v[t[0]])), portal.forward) > 0f);

            Player.Do("wait 2");
            Assert.True(intro.Age > 1.2f);
            Assert.False(intro.HiddenNow);
        }
    }
}
