/*
 * Declares a Collider field with only GameEngine.Legacy imported.
 */
using GameEngine.Legacy;

public class Shield
{
    Collider collider;
}
