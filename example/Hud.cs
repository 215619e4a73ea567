/*
 * Uses obsolete Player members (health accessors, static Spawn, Heal) and Settings.OldSize in an
 * initializer.
 */
using GameEngine;

public class Hud
{
    void Show(Player player)
    {
        int health = player.GetHealth();
        player.SetHealth(health + 1);
        Player other = Player.Spawn();
        player.Heal(5);
        var settings = new Settings { OldSize = 1, Size = 2 };
    }
}
