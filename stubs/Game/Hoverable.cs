// Stand-in for the game's Hoverable: something the crosshair can rest on.
public interface Hoverable
{
    float GetHoverOffset();
}
