// Stand-in for the game's HitData: the damage of one hit.
public class HitData
{
    public float m_damage;
}
