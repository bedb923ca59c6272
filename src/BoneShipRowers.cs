/*
 * Builds and animates a rowing crew on a ship. Once the hull has settled, Build probes it through
 * BoneShipFittings for a rail point and a deck point at a set of fore-aft stations on each side.
 * For each station found it makes a seat with a cloned skeleton model, a bench and an oar pivot.
 * The seats are sorted and start hidden. Each frame Update reads the crew count from the ship's
 * ZDO, shows that many seats in sorted order, and drives one shared stroke phase into every oar's
 * angle and every rower's lean. LateUpdate runs after the animator and bends each rower's arms
 * toward the oar grip. The stripped skeleton template is built once and shared by every ship
 * through static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Seats skeleton rowers along both sides of a bone ship, each on a bench
    /// with an oar at a rowlock on the rail. The oars and the rowers' bodies
    /// are worked from the ship's speed setting, and as many rowers are shown
    /// as the crew count stored on the ship.
    /// </summary>
    public class BoneShipRowers : MonoBehaviour
    {
        /// <summary>The skeleton prefab the rowers are made of.</summary>
        private const string SkeletonPrefab = "Skeleton";
        /// <summary>Height the rower model is scaled to.</summary>
        private const float ModelHeight = 1.7f;
        /// <summary>Height of the seat above the deck.</summary>
        private const float SeatHeight = 0.47f;
        /// <summary>Height of the oarlock above the rail.</summary>
        private const float OarlockLift = 0.12f;
        /// <summary>Length of the oar inboard of the oarlock.</summary>
        private const float OarInboard = 0.75f;
        /// <summary>Length of the oar outboard of the oarlock.</summary>
        private const float OarOutboard = 1.7f;
        /// <summary>How far the oar sweeps fore and aft, in radians.</summary>
        private const float SweepMax = 0.45f;
        /// <summary>How high the blade is lifted at the top of the stroke, in radians.</summary>
        private const float LiftMax = 0.35f;
        /// <summary>How far the body leans into the stroke, in degrees.</summary>
        private const float LeanMax = 14f;
        /// <summary>How long one stroke takes at each speed, in seconds.</summary>
        private const float PeriodSlow = 2.6f;
        private const float PeriodHalf = 1.9f;
        private const float PeriodFull = 1.3f;

        private ZNetView m_nview;
        private Ship m_ship;
        private readonly List<Seat> m_seats = new List<Seat>();
        /// <summary>
        /// Stroke position in [0, 1), shared by every seat so the whole crew rows in step; 0 and 1
        /// are the same point of the stroke.
        /// </summary>
        private float m_phase;
        /// <summary>
        /// Blend from rest (0) to full stroke (1), eased in Update so that starting or stopping
        /// never snaps the oars.
        /// </summary>
        private float m_amplitude;
        /// <summary>
        /// Set only at the end of Build; until then Update and LateUpdate do nothing, so they never
        /// work a half-filled seat list.
        /// </summary>
        private bool m_built;

        /// <summary>Holds the inactive rower template across scenes.</summary>
        private static GameObject s_holder;
        /// <summary>
        /// Stripped skeleton cloned for each rower; null when the prefab could not be found.
        /// </summary>
        private static GameObject s_template;
        /// <summary>
        /// Set on the first lookup, so a missing prefab is looked up only once and later calls
        /// return the cached null.
        /// </summary>
        private static bool s_templateTried;
        /// <summary>
        /// Unit cube mesh shared by every bench, shaft and blade.
        /// </summary>
        private static Mesh s_cube;
        /// <summary>
        /// Keeps the missing-bones warning to one across every ship.
        /// </summary>
        private static bool s_loggedBones;

        /// <summary>
        /// Rowers are built only on a ship with a valid network view; otherwise m_built stays false
        /// and the component stays idle.
        /// </summary>
        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            m_ship = GetComponent<Ship>();
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            StartCoroutine(Build());
        }

        /// <summary>
        /// Probes each station on both sides, side -1 first, and makes a seat wherever both a rail
        /// point and a deck point are found. It then sorts the seats so that the crew count fills
        /// them in a fixed order. A station whose probe fails is skipped, so a ship can end up with
        /// fewer seats than stations.
        /// </summary>
        private IEnumerator Build()
        {
            // Waits for the ship to be set up before measuring its hull.
            yield return new WaitForFixedUpdate();
            yield return null;
            yield return null;

            BoneShipFittings fittings = GetComponent<BoneShipFittings>();
            Bounds hull;
            if (fittings == null || !fittings.TryHullExtent(out hull))
            {
                Jotunn.Logger.LogWarning("[BoneShip] '" + gameObject.name + "': no hull to seat rowers on.");
                yield break;
            }

            GameObject template = Template();
            if (template == null)
            {
                Jotunn.Logger.LogWarning("[BoneShip] No 'Skeleton' model; '" + gameObject.name + "' has no rowers.");
                yield break;
            }

            float hx = hull.extents.x;
            float hz = hull.extents.z;
            // Stations per side are half the sum of the two caps, by integer division. Caps of 3
            // and 2 give 2 per side, so the two small stations are used.
            float[] zs = SeatStations((BoneShip.MeleeCapOf(this) + BoneShip.RangedCapOf(this)) / 2);

            Material wood = FindWood();
            int rays = 0;
            // side runs -1, then +1, giving one pass for each side of the hull.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < zs.Length; i++)
                {
                    // Stations are fractions of the half-length: with a half-length of 6, station
                    // -0.40 lands at z = -2.4.
                    float z = zs[i] * hz;
                    Vector3 rail;
                    // rays is passed by reference so that the probes FindRail casts count toward
                    // the per-frame budget below.
                    if (!fittings.FindRail(side, z, hx, out rail, ref rays))
                    {
                        continue;
                    }
                    // The seat stands inboard of the rail, far enough in to
                    // leave room for the rower.
                    float railX = side * Mathf.Max(
                        SweepMax,
                        Mathf.Abs(rail.x) - 0.55f);
                    // The seat x is 0.55 inboard of the rail but never closer than 0.45 to the
                    // centre line. A rail at x = 1.3 gives 0.75, and a rail at 0.8 gives 0.45. A
                    // station with no deck under that point gets no seat.
                    Vector3 deck;
                    if (!fittings.FindSurface(new Vector3(railX, LeanMax, z), out deck, 0.2f))
                    {
                        continue;
                    }
                    m_seats.Add(MakeSeat(template, wood, side, deck, rail, z));
                    // The counter grows both inside FindRail and here, and starts again from 0
                    // after each yield.
                    if (++rays >= 30)
                    {
                        // Spreads the hull probes over several frames.
                        rays = 0;
                        yield return null;
                    }
                }
            }

            // Front to back, then by side.
            m_seats.Sort((a, b) =>
            {
                // Sorts by descending z, so the largest z comes first; at equal z the side -1 seat
                // comes before the +1 seat. Update shows seats by index, so with 4 stations per
                // side a crew of 3 fills both seats at the largest z and the side -1 seat at the
                // next.
                int byZ = b.Root.transform.localPosition.z.CompareTo(a.Root.transform.localPosition.z);
                return byZ == 0 ? a.Side.CompareTo(b.Side) : byZ;
            });

            // Only from here on do Update and LateUpdate work the seats.
            m_built = true;
            Jotunn.Logger.LogInfo($"[BoneShip] '{gameObject.name}': {m_seats.Count} rowers' seats built.");
        }

        /// <summary>
        /// The seat z stations, in units of the ship's half-length. The two
        /// usual counts have fixed stations; any other count is spread evenly
        /// over the same run.
        /// </summary>
        private static readonly float[] SmallSeatsZ = { -0.40f, -0.12f };
        private static readonly float[] LargeSeatsZ = { -0.50f, -0.26f, -0.02f, 0.22f };

        /// <summary>
        /// A count other than 2 or 4 is spread evenly from -0.52 to 0.24. For example, 3 gives
        /// -0.52, -0.14 and 0.24, and 1 sits at the midpoint, -0.14. A count of 0 gives an empty
        /// array and no seats. The fixed arrays are returned as they are, so callers must not
        /// change them.
        /// </summary>
        private static float[] SeatStations(int perSide)
        {
            if (perSide == SmallSeatsZ.Length)
            {
                return SmallSeatsZ;
            }
            if (perSide == LargeSeatsZ.Length)
            {
                return LargeSeatsZ;
            }
            float[] result = new float[perSide];
            for (int i = 0; i < perSide; i++)
            {
                float t = perSide == 1 ? 0.5f : i / (float)(perSide - 1);
                result[i] = Mathf.Lerp(-0.52f, 0.24f, t);
            }
            return result;
        }

        /// <summary>
        /// Builds the hierarchy Rower (seat pivot) &gt; Lean (body tilt) &gt; model. The bench and
        /// the oar pivot are parented straight to the ship, so leaning the body never moves them.
        /// Everything starts hidden.
        /// </summary>
        private Seat MakeSeat(GameObject template, Material wood, int side, Vector3 deck, Vector3 rail, float z)
        {
            Seat seat = new Seat { Side = side };

            GameObject pivot = new GameObject("Rower");
            pivot.transform.SetParent(transform, false);
            // The pivot sits SeatHeight above the probed deck point; SeatHips later moves the
            // model so that its hips land on this point.
            pivot.transform.localPosition = deck + Vector3.up * SeatHeight;
            seat.Root = pivot;

            GameObject lean = new GameObject("Lean");
            lean.transform.SetParent(pivot.transform, false);
            seat.Lean = lean.transform;

            GameObject model = UnityEngine.Object.Instantiate(template, lean.transform, false);
            model.name = "model";
            model.transform.localRotation = Quaternion.identity;
            // Scales from a height of 1.8 to ModelHeight: 1.7 / 1.8 gives a factor of about 0.944.
            model.transform.localScale = Vector3.one * (ModelHeight / 1.8f);
            model.SetActive(true);

            // Root motion is off so the animator cannot drift the model off its seat, and the
            // rowers fire no animation events.
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                animator.fireEvents = false;
                animator.applyRootMotion = false;
            }

            // Bones are found before SeatHips moves the model; both work on the same model
            // transform.
            FindBones(model.transform, seat);
            SeatHips(model.transform, lean.transform, seat);

            // A bench in the hull's own material, so it reads as part of the ship.
            GameObject bench = MakeBox("Bench", transform, wood, new Vector3(0.85f, 0.07f, 0.34f));
            // The bench centre is 0.09 below the seat pivot; with its 0.07 thickness, its top sits
            // 0.055 below the pivot.
            bench.transform.localPosition = new Vector3(deck.x, deck.y + SeatHeight - 0.09f, z);

            // The oarlock is the rail point raised by OarlockLift, at the seat's own z.
            seat.Oarlock = new Vector3(rail.x, rail.y + OarlockLift, z);

            GameObject oarPivot = new GameObject("Oar");
            oarPivot.transform.SetParent(transform, false);
            oarPivot.transform.localPosition = seat.Oarlock;
            seat.Oar = oarPivot.transform;

            float length = OarInboard + OarOutboard;
            // The shaft is 2.45 long and centred at (1.7 - 0.75) / 2 = 0.475 along the oar's z. It
            // therefore runs from -0.75 inboard to +1.7 outboard of the oarlock, so the pivot's +z
            // points to the blade and its -z to the grip.
            float shaftMiddle = (OarOutboard - OarInboard) / 2f;
            MakeBox("Shaft", oarPivot.transform, wood,
                    new Vector3(0.07f, 0.07f, length))
                .transform.localPosition = new Vector3(0f, 0f, shaftMiddle);

            MakeBox("Blade", oarPivot.transform, wood,
                    new Vector3(0.2f, 0.03f, 0.55f))
                .transform.localPosition = new Vector3(0f, 0f, 1.43f);

            // Hidden until Update gives the seat a rower.
            pivot.SetActive(false);
            oarPivot.SetActive(false);
            bench.SetActive(false);

            seat.Root = pivot;
            seat.Bench = bench;
            return seat;
        }

        /// <summary>
        /// Puts the hips on the seat so that the legs hang below it. Without a
        /// hip bone the model is lowered by a fixed amount instead.
        /// </summary>
        private static void SeatHips(Transform model, Transform pivot, Seat seat)
        {
            // Tries hips first, then pelvis, both matched by Find's case-insensitive rule.
            Transform hips = Find(model, "hips") ?? Find(model, "pelvis");
            if (hips != null)
            {
                // The hips' offset in the pivot's space is subtracted from the model's local
                // position, which moves the hips exactly onto the pivot's origin, that is, onto
                // the seat.
                Vector3 now = pivot.InverseTransformPoint(hips.position);
                model.localPosition -= now;
            }
            else
            {
                model.localPosition = new Vector3(0f, -0.8972222f, 0f);
            }
        }

        /// <summary>
        /// Sets the stroke from the ship's speed setting, shows as many rowers
        /// as the ship has crew, and swings their oars and bodies.
        /// </summary>
        private void Update()
        {
            if (!m_built || m_ship == null || m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            // The count is read every frame, so a change to the stored value shows on the next
            // frame; a missing key reads as 0.
            int crew = m_nview.GetZDO().GetInt("RoV_bshRowers", 0);

            Ship.Speed speed = m_ship.GetSpeedSetting();
            // Full gives 1.3 s and Half 1.9 s; every other setting, Back included, gives 2.6 s.
            float period = speed == Ship.Speed.Full ? PeriodFull
                       : speed == Ship.Speed.Half ? PeriodHalf
                       : PeriodSlow;
            // With no crew, or at Stop, the stroke eases out instead of running on.
            bool pulling = speed != Ship.Speed.Stop && crew > 0;

            // Amplitude moves by 1.5 per second, so going from rest to a full stroke takes about
            // 0.67 s.
            m_amplitude = Mathf.MoveTowards(m_amplitude, pulling ? 1f : 0f, Time.deltaTime * 1.5f);
            if (pulling)
            {
                // At Full with a 0.02 s frame, the phase moves 0.02 / 1.3 ≈ 0.0154. Back runs it
                // backwards, and Repeat wraps a negative phase back into [0, 1). When not pulling,
                // the phase holds still, so the oars settle from wherever they stopped.
                m_phase = Mathf.Repeat(m_phase + Time.deltaTime / period * (speed == Ship.Speed.Back ? -1f : 1f), 1f);
            }

            float theta = 2f * Mathf.PI * m_phase;
            // muscle runs from -1 at phase 0 to +1 at phase 0.5 and back again, and drives both
            // the sweep and the lean.
            float muscle = -Mathf.Cos(theta);
            // dipAmount is non-zero only for phases between 0.5 and 1, where sine is negative, and
            // reaches 1 once -sin is 0.5; the next line smooths it with smoothstep. At phase 0.75
            // it is 1, so depth is LiftMax; through the first half of the stroke, depth stays at
            // -0.08.
            float dipAmount = Mathf.Clamp01(-Mathf.Sin(theta) * 2f);
            dipAmount = dipAmount * dipAmount * (3f - 2f * dipAmount);
            float depth = Mathf.Lerp(-0.08f, LiftMax, dipAmount);
            float lean = LeanMax * muscle;

            for (int i = 0; i < m_seats.Count; i++)
            {
                Seat seat = m_seats[i];
                // Seats beyond the crew count are hidden along with their oar and bench; a crew
                // larger than the seat count shows every seat.
                bool rowing = i < crew;
                seat.Root.SetActive(rowing);
                seat.Oar.gameObject.SetActive(rowing);
                seat.Bench.SetActive(rowing);
                if (!rowing)
                {
                    continue;
                }

                // At rest the oar is held level and a little raised.
                float sweep = SweepMax * muscle * m_amplitude;
                // At amplitude 0 the pitch is 0.1 and the sweep 0; at amplitude 1 both follow the
                // stroke fully.
                float pitch = Mathf.Lerp(0.1f, depth, m_amplitude);
                // Builds the oar direction from its sweep and pitch. x points outboard on the
                // seat's side, y raises the blade for a positive pitch, and z swings it fore or
                // aft with the sweep. At a sweep and pitch of 0, the oar points straight out from
                // the hull.
                Vector3 direction = new Vector3(
                    seat.Side * Mathf.Cos(sweep) * Mathf.Cos(pitch),
                    Mathf.Sin(pitch),
                    -Mathf.Sin(sweep) * Mathf.Cos(pitch));
                seat.Oar.localRotation = Quaternion.LookRotation(direction, Vector3.up);
                // Tilts only the Lean transform about its x axis, by up to 14 degrees either way
                // at full amplitude.
                seat.Lean.localRotation = Quaternion.AngleAxis(lean * m_amplitude, Vector3.right);
            }
        }

        /// <summary>
        /// Reaches the arms to the oar's grip after the animator has posed them.
        /// </summary>
        private void LateUpdate()
        {
            if (!m_built)
            {
                return;
            }
            foreach (Seat seat in m_seats)
            {
                // Seats hidden by Update are skipped.
                if (!seat.Root.activeSelf)
                {
                    continue;
                }
                // The left hand grips further inboard than the right.
                Vector3 a = seat.Oar.TransformPoint(0f, 0f, -0.4125f);
                Vector3 b = seat.Oar.TransformPoint(0f, 0f, -0.1125f);
                Reach(seat.LeftArm, seat.LeftFore, a);
                Reach(seat.LeftFore, seat.LeftHand, a);
                Reach(seat.RightArm, seat.RightFore, b);
                Reach(seat.RightFore, seat.RightHand, b);
            }
        }

        /// <summary>
        /// Turns the bone so that its child lies on the line to the target.
        /// </summary>
        private static void Reach(Transform bone, Transform child, Vector3 target)
        {
            if (bone == null || child == null)
            {
                return;
            }
            // The rotation is found in world space and applied before the bone's current rotation,
            // so the bone turns about its own position and its children follow it.
            Vector3 current = child.position - bone.position;
            Vector3 wanted = target - bone.position;
            // A zero-length vector has no direction, so the bone is left as the animator posed it.
            if (current.sqrMagnitude < 1e-6f || wanted.sqrMagnitude < 1e-6f)
            {
                return;
            }
            bone.rotation = Quaternion.FromToRotation(current, wanted) * bone.rotation;
        }

        private static void FindBones(Transform model, Seat seat)
        {
            seat.LeftArm = Find(model, "leftarm");
            seat.LeftFore = Find(model, "leftforearm");
            seat.LeftHand = Find(model, "lefthand");
            seat.RightArm = Find(model, "rightarm");
            seat.RightFore = Find(model, "rightforearm");
            seat.RightHand = Find(model, "righthand");
            if (seat.LeftArm != null && seat.LeftFore != null && seat.LeftHand != null
                && seat.RightArm != null && seat.RightFore != null && seat.RightHand != null)
            {
                return;
            }
            // The warning is logged only for the first model. It lists every transform name in
            // that model so the names can be compared.
            if (s_loggedBones)
            {
                return;
            }
            s_loggedBones = true;
            List<string> names = new List<string>();
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                names.Add(t.name);
            }
            Jotunn.Logger.LogWarning("[BoneShip] The rowers' arm bones were not all found by name; they will hang at their sides. Skeleton: " + string.Join(", ", names.ToArray()));
        }

        private static Transform Find(Transform root, string lowerName)
        {
            // Searches the root itself and all its children, inactive ones included, and returns
            // the first match in that order. Only the part after the last colon is compared, so
            // 'rig:LeftArm' matches 'leftarm'.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name.ToLowerInvariant();
                int namespaceEnd = name.LastIndexOf(':');
                if (namespaceEnd >= 0)
                {
                    name = name.Substring(namespaceEnd + 1);
                }
                if (name == lowerName)
                {
                    return t;
                }
            }
            return null;
        }

        private static GameObject Template()
        {
            if (s_templateTried)
            {
                return s_template;
            }
            s_templateTried = true;
            GameObject source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(SkeletonPrefab);
            if (source == null)
            {
                return null;
            }
            // The holder is inactive, so the template under it stays inactive in the hierarchy and
            // its components do not wake; DontDestroyOnLoad keeps it across scenes.
            s_holder = new GameObject("RoV_BoneShipRowers");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);

            GameObject template = UnityEngine.Object.Instantiate(source, s_holder.transform);
            template.name = "RowerTemplate";

            // DestroyImmediate is used throughout so that each removal takes effect at once,
            // before the next pass counts what is left and before the template is cloned.
            StripBehaviours(template);
            // The model's own rigidbodies and colliders go too.
            foreach (Rigidbody rigidbody in template.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rigidbody != null)
                {
                    UnityEngine.Object.DestroyImmediate(rigidbody);
                }
            }
            foreach (Collider collider in template.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }
            BoneShipFittings.StripEffects(template);
            // The template is reset to its holder's origin, so each clone starts with no offset of
            // its own before MakeSeat places it.
            template.transform.localPosition = Vector3.zero;
            template.transform.localRotation = Quaternion.identity;
            template.transform.localScale = Vector3.one;
            s_template = template;
            return s_template;
        }

        /// <summary>
        /// Removes the model's behaviours in passes. Each pass leaves those
        /// that another component still requires, so the next pass can take
        /// them once their dependents are gone. Up to a fixed count, stopping
        /// once a pass removes nothing.
        /// </summary>
        private static void StripBehaviours(GameObject root)
        {
            // Returns early when no behaviour is left. Otherwise, once the passes run out or a
            // pass removes nothing, it counts what remains and warns.
            for (int pass = 0; pass < 12; pass++)
            {
                bool any = false;
                bool removed = false;
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null)
                    {
                        continue;
                    }
                    any = true;
                    if (!RequiredByAnother(behaviour))
                    {
                        UnityEngine.Object.DestroyImmediate(behaviour);
                        removed = true;
                    }
                }
                if (!any)
                {
                    return;
                }
                if (!removed)
                {
                    break;
                }
            }
            int left = 0;
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                {
                    left++;
                }
            }
            if (left > 0)
            {
                Jotunn.Logger.LogWarning($"[BoneShip] {left} component(s) of the rower model could not be removed.");
            }
        }

        /// <summary>
        /// True when another component on the object demands this one by its
        /// RequireComponent attributes.
        /// </summary>
        private static bool RequiredByAnother(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            // Only components on the same GameObject are checked, which matches the scope of
            // RequireComponent. Attributes are read with inheritance, and each of the three type
            // slots is tested.
            foreach (Component other in behaviour.GetComponents<Component>())
            {
                if (other == null || other == (Component)behaviour)
                {
                    continue;
                }
                foreach (RequireComponent require in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (Needs(require.m_Type0, type) || Needs(require.m_Type1, type) || Needs(require.m_Type2, type))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool Needs(Type required, Type type)
        {
            // IsAssignableFrom means a requirement for a base type also keeps its subclasses; an
            // empty slot is null and never matches.
            return required != null && required.IsAssignableFrom(type);
        }

        private Material FindWood()
        {
            // Returns the first material using the Custom/Piece shader on any renderer of the ship
            // other than particle and line renderers. If none is found it returns null, and
            // MakeBox then leaves the boxes with no material set.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer || renderer is LineRenderer)
                {
                    continue;
                }
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material != null && material.shader != null && material.shader.name == "Custom/Piece")
                    {
                        return material;
                    }
                }
            }
            return null;
        }

        private static GameObject MakeBox(string name, Transform parent, Material material, Vector3 size)
        {
            // The built-in cube mesh is taken once from a throwaway primitive. Only the mesh is
            // kept, so the boxes get no collider.
            if (s_cube == null)
            {
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                s_cube = cube.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(cube);
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The cube is one unit on each side, so its scale equals the box's size.
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = s_cube;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            if (material != null)
            {
                mr.sharedMaterial = material;
            }
            return go;
        }

        /// <summary>One rowing post: the model, its bench, its oar and the pivots for them.</summary>
        private class Seat
        {
            /// <summary>
            /// Root is the seat pivot; Update toggles it, and LateUpdate checks it to skip hidden
            /// seats.
            /// </summary>
            public GameObject Root;
            public GameObject Bench;
            public Transform Lean;
            public Transform Oar;
            /// <summary>
            /// -1 or +1 for the side of the hull; it turns the oar outboard and orders the sort.
            /// </summary>
            public int Side;
            public Vector3 Oarlock;
            /// <summary>
            /// Arm bones looked up by name; any of them may be null, and Reach then leaves that
            /// joint as posed.
            /// </summary>
            public Transform LeftArm, LeftFore, LeftHand;
            public Transform RightArm, RightFore, RightHand;
        }
    }
}
