/*
 * Calls obsolete two-argument Player.Move in several forms: plain, computed, conditional, method
 * group, expression body.
 */
using GameEngine;

public class Walker
{
    int Next() => 2;

    void Step(Player player, bool far)
    {
        player.Move(1, 2);
        player.Move(1, Next());
        if (far) player.Move(1, Next());
        System.Action<int, int> step = player.Move;
    }

    void Jump(Player player) => player.Move(1, Next());
}
