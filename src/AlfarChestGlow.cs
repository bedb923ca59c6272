/*
 * Lights a chest while its inventory holds items it should act on, and dims it when none are left.
 * Once a second Update scans the container. Only when the yes/no answer changes does it swap the
 * Glows renderers between the prefab's material and an emissive copy made in Awake, and start or
 * stop Embers.
 */
using UnityEngine;

namespace RacesOfValheim
{
    // The sigil's work on the chest: the chest's carvings warm to the
    // sigil's glow, and its embers come up, while the chest holds work
    // for the sigil. When the sigil has nothing to work, the chest dies
    // down.
    //
    // The chest's contents are checked once a second.
    public class AlfarChestGlow : MonoBehaviour
    {
        public Renderer[] Glows;      // the lit surfaces to warm
        public ParticleSystem Embers; // the chest's own embers, if any
        public Color GlowColor;
        public bool WoodOnly;        // wood only; false, anything but the sigil

        private Container m_container;
        private Material m_lit;      // the warm copy of the carving
        private Material m_cold;     // the piece's own material, as the prefab had it
        /// <summary>
        /// Nullable, so the first check always applies its state whatever the answer.
        /// </summary>
        private bool? m_shown;
        private float m_nextCheck;

        private void Awake()
        {
            m_container = GetComponent<Container>();
            if (Glows == null || Glows.Length == 0 || Glows[0] == null)
            {
                // Without a first glow renderer no lit copy is made; Update then only drives the
                // embers.
                return;
            }

            // The cold carving is the piece's own; a warm copy of it
            // lights the same shape as the sigil's.
            m_cold = Glows[0].sharedMaterial;
            m_lit = new Material(m_cold) { name = m_cold.name + "_lit" };
            // Black albedo leaves the emission colour as the visible glow.
            m_lit.color = Color.black;
            m_lit.EnableKeyword("_EMISSION");
            m_lit.SetColor("_EmissionColor", GlowColor);
        }

        private void Update()
        {
            if (Time.time < m_nextCheck)
            {
                return;
            }
            m_nextCheck = Time.time + 1f;

            bool work = HasWork();
            // Skipping unchanged states avoids reassigning materials and restarting particles
            // every second.
            if (m_shown == work)
            {
                return;
            }
            m_shown = work;

            if (m_lit != null)
            {
                foreach (Renderer glow in Glows)
                {
                    if (glow != null)
                    {
                        // sharedMaterial swaps to the one lit copy, so no per-renderer material
                        // instances are created.
                        glow.sharedMaterial = work ? m_lit : m_cold;
                    }
                }
            }

            if (Embers != null)
            {
                if (work)
                {
                    Embers.Play(true);
                }
                else
                {
                    // StopEmitting lets embers already in the air finish instead of vanishing.
                    Embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // The chest has the sigil's kind of work in it: without WoodOnly
        // anything but the sigil itself, with it only wood.
        private bool HasWork()
        {
            Inventory inventory = m_container != null ? m_container.GetInventory() : null;
            if (inventory == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null)
                {
                    continue;
                }
                string prefab = item.m_dropPrefab.name;
                // The first matching item returns true, e.g. a chest holding only the sigil and a
                // stone counts as working without WoodOnly because of the stone.
                bool wanted = WoodOnly
                    ? AlfarDroneAI.IsWood(prefab)
                    : prefab != AlfarSigil.PrefabName;
                if (wanted)
                {
                    return true;
                }
            }
            return false;
        }

        private void OnDestroy()
        {
            if (m_lit != null)
            {
                // Only the lit copy is owned here; m_cold is the prefab's material and is left
                // alone.
                Destroy(m_lit);
            }
        }
    }
}
