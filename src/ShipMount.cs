/*
 * Keeps a networked piece pinned to a point on a ship. The ship comes either from the Ship field,
 * set before Start, or from a ship id and local point read from the piece's ZDO; in the second
 * case the piece keeps looking the ship up until it loads. Every frame LateUpdate moves the
 * transform to the ship's point. On the owner, FixedUpdate sets the Rigidbody's position and
 * velocity each physics step, and removes the piece once its ship is known to be gone.
 */
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// A piece held to one point of a ship's hull. It keeps its own
    /// Rigidbody, which the owner drives to the ship's pose and to the ship's
    /// velocity at that point rather than parenting it under the ship. A
    /// piece that finds its ship by the id stored on it waits for the ship
    /// to load, and is destroyed once the ship is gone.
    /// </summary>
    public class ShipMount : MonoBehaviour
    {
        /// <summary>
        /// Keys on the mount's ZDO: the ship's id, the point on the ship, and
        /// further mount data.
        /// </summary>
        public const string KeyArcherShip = "RoV_bshArcherShip";
        public const string KeyArcherPoint = "RoV_bshArcherPoint";
        public const string KeyArcherBust = "RoV_bshArcherBust";
        public const string KeyArcherPost = "RoV_bshArcherPost";

        /// <summary>
        /// How long, in seconds, a mount waits for a ship whose ZDO is gone
        /// before it is destroyed.
        /// </summary>
        private const float GoneAfter = 6f;

        public Ship Ship;
        public Vector3 LocalPoint;

        private ZNetView m_nview;
        private Rigidbody m_body;
        private Rigidbody m_shipBody;
        /// <summary>
        /// None until it is read from the ZDO in Start.
        /// </summary>
        private ZDOID m_shipId = ZDOID.None;
        /// <summary>
        /// True only when the ship is looked up by id; a mount with neither this nor a ship is
        /// destroyed by the owner.
        /// </summary>
        private bool m_byId;
        /// <summary>
        /// Seconds of fixed steps since the ship's ZDO was last seen.
        /// </summary>
        private float m_missing;
        /// <summary>
        /// Time of the next half-second lookup from LateUpdate.
        /// </summary>
        private float m_nextResolve;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_body = GetComponent<Rigidbody>();
            if (m_body != null)
            {
                // The body is placed directly every physics step.
                m_body.interpolation = RigidbodyInterpolation.None;
            }
        }

        private void Start()
        {
            // A ship given directly needs no lookup; only the collisions with its colliders are
            // turned off.
            if (Ship != null)
            {
                IgnoreShipColliders();
                return;
            }
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            m_shipId = m_nview.GetZDO().GetZDOID(KeyArcherShip);
            // With no stored ship id, m_byId stays false, so the owner's FixedUpdate will destroy
            // the piece.
            if (m_shipId == ZDOID.None)
            {
                return;
            }
            LocalPoint = m_nview.GetZDO().GetVec3(KeyArcherPoint, Vector3.zero);
            m_byId = true;
        }

        private void LateUpdate()
        {
            if (Ship == null)
            {
                // Every client, owner or not, retries the lookup at most twice a second.
                if (m_byId && Time.time >= m_nextResolve)
                {
                    m_nextResolve = Time.time + 0.5f;
                    TryResolveShip();
                }
                return;
            }
            // Pose only; the body is driven in FixedUpdate.
            transform.position = Ship.transform.TransformPoint(LocalPoint);
        }

        private bool TryResolveShip()
        {
            // FindInstance returns the ship only while it is loaded in the scene; null means it is
            // not loaded or is gone.
            GameObject shipObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_shipId) : null;
            Ship ship = shipObject != null ? shipObject.GetComponent<Ship>() : null;
            if (ship == null)
            {
                return false;
            }
            Ship = ship;
            m_missing = 0f;
            IgnoreShipColliders();
            return true;
        }

        /// <summary>
        /// Keeps the piece from colliding with its own ship.
        /// </summary>
        private void IgnoreShipColliders()
        {
            // Every pair made of one of this piece's colliders and one of the ship's colliders,
            // inactive ones included, is set to ignore each other.
            Collider[] mine = GetComponentsInChildren<Collider>(true);
            Collider[] theirs = Ship.GetComponentsInChildren<Collider>(true);
            foreach (Collider a in mine)
            {
                if (a == null)
                {
                    continue;
                }
                foreach (Collider b in theirs)
                {
                    if (b != null)
                    {
                        Physics.IgnoreCollision(a, b, true);
                    }
                }
            }
        }

        private void FixedUpdate()
        {
            // Only the owner drives the body.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }
            if (Ship == null)
            {
                if (m_byId)
                {
                    FindShip();
                }
                else if (ZNetScene.instance != null)
                {
                    // A piece with no ship to follow is removed.
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }
            if (m_body == null)
            {
                return;
            }
            if (m_shipBody == null)
            {
                m_shipBody = Ship.GetComponent<Rigidbody>();
            }

            // Setting both the position and the ship's velocity at this point lets the body carry
            // the hull's motion there, turning included.
            Vector3 world = Ship.transform.TransformPoint(LocalPoint);
            m_body.position = world;
            // Without a ship Rigidbody, the velocity is set to zero.
            m_body.velocity = m_shipBody != null ? m_shipBody.GetPointVelocity(world) : Vector3.zero;
        }

        /// <summary>
        /// Looks for the ship. While its ZDO still exists the ship may yet
        /// load, so the wait starts over; once the ZDO is gone the piece is
        /// destroyed after <see cref="GoneAfter"/>.
        /// </summary>
        private void FindShip()
        {
            if (TryResolveShip())
            {
                return;
            }
            // While the ZDO exists the ship may still load, so the count starts over. At a 0.02 s
            // fixed step, 6 s is 300 steps without the ZDO.
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_shipId) != null)
            {
                m_missing = 0f;
                return;
            }
            m_missing += Time.fixedDeltaTime;
            if (m_missing >= GoneAfter && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
