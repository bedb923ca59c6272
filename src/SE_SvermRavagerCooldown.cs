namespace RacesOfValheim
{
    /// <summary>
    /// The cooldown after the Ravager form, lasting
    /// <c>SvermConfig.RavagerCooldownSeconds</c>.
    /// </summary>
    public class SE_SvermRavagerCooldown : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_name = "$rov_se_sverm_ravagercd_name";
            m_tooltip = "$rov_se_sverm_ravagercd_tooltip";
            m_ttl = SvermConfig.RavagerCooldownSeconds;
        }
    }
}
