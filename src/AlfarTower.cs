/*
 * Every two seconds, checks whether this object's position lies under a covering nexus and
 * switches the Turret on the same object on or off to match. Objects without a Turret do nothing.
 */
using UnityEngine;

namespace RacesOfValheim
{
    // only a built defence runs while the nexus it watches stands
    public class AlfarTower : MonoBehaviour
    {
        Turret turret;
        float nextCheck;

        void Awake()
        {
            turret = GetComponent<Turret>();
        }

        void Update()
        {
            if (turret == null || Time.time < nextCheck) return;
            nextCheck = Time.time + 2f;
            var on = AlfarNexusBehaviour.Covering(transform.position) != null;
            if (turret.enabled != on) turret.enabled = on;
        }
    }
}
