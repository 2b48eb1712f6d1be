// Stand-in for the game's DLCMan: which downloadable content is installed (none).
public class DLCMan
{
    public static DLCMan instance = new DLCMan();

    public bool IsDLCInstalled(string name) => false;
}
