using System.Linq;
using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Jobs that borrow bodies and bones from the game's creature placeholders, from the host start.
    [Collection("Host")]
    public class RigHostTests
    {
        private readonly HostStart host;
        private readonly Player player = PluginHost.LocalPlayer;

        public RigHostTests(HostStart host) => this.host = host;

        private SkinnedMeshRenderer Body => player.GetComponent<VisEquipment>().m_bodyModel;

        private Transform Head => Body.bones.Single(b => b.name == "Head");

        [Fact]
        public void TheDvergarHoodSitsOnTheHeadByTheDvergrsHatBone()
        {
            host.Become("Dvergar", 1);
            Assert.DoesNotContain("hood dropped", host.Run("frames 5"));
            Transform hat = Head.Find("DvergarHood/hat1");
            Assert.True(Vector3.Distance(Head.position, hat.position) < 0.001f);
        }

        [Fact]
        public void TheSkeletonBodyIsTheSkeletonsMeshOnThePlayersOwnBonesWithItsEyes()
        {
            host.Become("Skeleton", 1);
            host.Run("frames 5");
            SkinnedMeshRenderer source = ZNetScene.instance.GetPrefab("Skeleton").GetComponentInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer worn = Body.transform.parent.Find("SkeletonBody_Skeleton/Body").GetComponent<SkinnedMeshRenderer>();
            Assert.Same(source.sharedMesh, worn.sharedMesh);
            Assert.Equal(source.bones.Select(b => b.name), worn.bones.Select(b => b.name));
            Assert.All(worn.bones, b => Assert.Contains(b, Body.bones));
            Assert.NotNull(Head.Find("SkeletonEyeFX_8_Skeleton_eye_l"));
        }

        // Turned back at the barber from the fire skull to the plain one, the Skeleton wears the plain one's eyes.
        [Fact]
        public void ASkeletonTurnedBackToThePlainSkullWearsItsEyesNotTheFireSkulls()
        {
            host.Become("Skeleton", 5);
            host.Run("frames 5");
            var barber = new GameObject("G7Barber").AddComponent<PlayerCustomizaton>();
            barber.OnHairRight();
            host.Run("frames 5");
            string[] eyes = Head.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("SkeletonEyeFX_")).ToArray();
            player.m_customData.Remove("SkeletonLook");
            Object.Destroy(barber.gameObject);
            host.Run("frames 5");
            Assert.DoesNotContain(eyes, n => n.Contains("Hildir"));
            Assert.Contains("SkeletonEyeFX_8_Skeleton_eye_l", eyes);
        }

        // A worn helmet stays on the helmet joint, hidden by scale while the Skeleton does not show it.
        [Fact]
        public void ASkeletonsHelmetStaysOnItsJointHiddenByScale()
        {
            host.Become("Skeleton", 1);
            ItemDrop.ItemData helmet = player.GetInventory().AddItem("HelmetIron", 1, 1, 0, 0L, "");
            player.EquipItem(helmet);
            host.Run("frames 5");
            VisEquipment vis = player.GetComponent<VisEquipment>();
            Assert.Same(vis.m_helmet, vis.m_helmetItemInstance.transform.parent);
            Assert.Equal(Vector3.zero, vis.m_helmetItemInstance.transform.localScale);
            player.UnequipItem(helmet);
            player.GetInventory().RemoveItem(helmet);
        }

        // The worn nose is the part of the Troll's body weighted to its Nose bone: that bone's box, none of the others.
        [Fact]
        public void ATrolWearsTheTrollsNoseCutFromItsNoseBone()
        {
            host.Become("Trol", 1);
            host.Run("frames 5");
            Assert.Equal(8, Head.Find("TrolNose").GetComponent<MeshFilter>().sharedMesh.vertexCount);
        }
    }
}
