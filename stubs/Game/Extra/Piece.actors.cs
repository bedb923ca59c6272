// Stand-in for the game's own assembly: Piece members the actor stand-ins need (until the owner's are on main).
public partial class Piece
{
    public long m_creator;

    public partial class Requirement
    {
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }
}
