/*
 * Holds two MonoBehaviours: a per-frame mover with a fixed speed of 10 units per second and an
 * arrival threshold of 0.2 units, and NightAuraTintFlag, a component with no members.
 */
using UnityEngine;

namespace RacesOfValheim
{
    // Moves a blood effect towards its target and destroys it on arrival or when the target is gone.
    public class BloodVFXMover : MonoBehaviour
    {
        public Transform target;

        private float speed = 10f;

        private void Update()
        {
            if (target == null)
            {
                Destroy(gameObject);
                return;
            }

            transform.position = Vector3.MoveTowards(transform.position, target.position, speed * Time.deltaTime);

            if (Vector3.Distance(transform.position, target.position) < 0.2f)
                Destroy(gameObject);
        }
    }

    public class NightAuraTintFlag : MonoBehaviour
    {
    }
}
