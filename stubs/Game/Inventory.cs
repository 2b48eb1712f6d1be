// Stand-in for the game's Inventory.
public class Inventory
{
}
