/*
 * Calls obsolete Player.Attack, and also takes it as a delegate.
 */
using GameEngine;

public class Duel
{
    void Fight(Player player, Enemy enemy)
    {
        player.Attack(enemy);
        System.Action<Enemy> hit = player.Attack;
    }
}
