/*
 * Scales every hit taken by m_damageTakenFactor after the base stat handling. A factor of exactly
 * 1 leaves the hit untouched.
 */
using UnityEngine;

namespace RacesOfValheim
{
	public class SE_FenrirFormBuff : SE_Stats
	{
		public override void OnDamaged(HitData hit, Character attacker)
		{
			base.OnDamaged(hit, attacker);
			if (!Mathf.Approximately(this.m_damageTakenFactor, 1f))
				hit.ApplyModifier(this.m_damageTakenFactor);
		}
		public float m_damageTakenFactor = 1f;
	}
}
