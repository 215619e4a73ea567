/*
 * Calls obsolete Player.Refresh directly, on a call's result and under a condition.
 */
using GameEngine;

public class Cleaner
{
    Player Find() => null;
    int Frames() => 1;

    void Tidy(Player player, bool ready)
    {
        player.Refresh(2);
        Find().Refresh(Frames());
        if (ready) player.Refresh(3);
    }
}
