// Stand-in for the game's EffectList.
public class EffectList
{
}
