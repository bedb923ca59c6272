/*
 * Keeps a curse's fall damage, speed and jump modifiers in step with boss progression. They are
 * recomputed from the current progression state on every update, so they follow the state as soon
 * as it changes.
 */
using System;
using UnityEngine;

namespace RacesOfValheim
{
	public class SE_FenrirCurse : SE_Stats
	{
		public override void Setup(Character character)
		{
			base.Setup(character);
			// Only the local player's custom data gets the flag; the curse set up on any other
			// character leaves it alone.
			if ((UnityEngine.Object)character == (UnityEngine.Object)Player.m_localPlayer)
				Player.m_localPlayer.m_customData["FenrirCurse_Active"] = "true";
		}

		public override void UpdateStatusEffect(float dt)
		{
			base.UpdateStatusEffect(dt);
			int stateNumber = BossProgressionManager.GetCurrentProgressionState();
			float fallDamageModifier = FenrirProgression.GetFallDamageModifier(stateNumber);
			float speedModifier = FenrirProgression.GetSpeedModifier(stateNumber);
			float jumpModifier = FenrirProgression.GetJumpModifier(stateNumber);
			this.m_fallDamageModifier = fallDamageModifier;
			this.m_speedModifier = speedModifier;
			// The jump modifier only acts upward; x and z stay zero.
			this.m_jumpModifier = new Vector3(0.0f, jumpModifier, 0.0f);
		}
	}
}
