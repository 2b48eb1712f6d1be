// Stand-in for the game's EffectList: the effects a piece plays, data only.
public class EffectList
{
    public class EffectData { }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}
