using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Sverm Ravager Strain status effect <c>SE_SvermRavagerForm</c>. It
    /// lasts <c>SvermConfig.RavagerDurationSeconds</c>.
    /// </summary>
    public class SE_SvermRavagerForm : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_name = "$rov_se_sverm_ravager_name";
            m_tooltip = "$rov_se_sverm_ravager_tooltip";
            m_ttl = SvermConfig.RavagerDurationSeconds;
        }
    }
}
