/*
 * Declares fields of the obsolete Sword type, by simple and qualified name.
 */
using GameEngine;

public class Knight
{
    Sword sword = new Sword();
    GameEngine.Sword spare;
}
