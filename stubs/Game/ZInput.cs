// Stand-in for the game's ZInput.
public class ZInput
{
}
