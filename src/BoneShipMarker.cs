using UnityEngine;

namespace RacesOfValheim
{
// Marks the ships built under this mod so the patches touch no other hull.
public class BoneShipMarker : MonoBehaviour
{
}
}
