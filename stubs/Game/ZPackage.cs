// Stand-in for the game's ZPackage.
public class ZPackage
{
}
