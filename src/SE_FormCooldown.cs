/*
 * When the form cooldown status effect stops, the local player gets a message naming the effect,
 * but only if the ready-message setting is on.
 */
using Jotunn.Configs;
using System;
using UnityEngine;

namespace RacesOfValheim
{
	public class SE_FormCooldown : StatusEffect
	{
		public override void Stop()
		{
			base.Stop();
			if ((UnityEngine.Object)Player.m_localPlayer != (UnityEngine.Object)null && FenrirConfig.ReadyMessage.Value)
				((Character)Player.m_localPlayer).Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_ready", new object[] { m_name }), 0, (Sprite)null);
		}
	}
}
