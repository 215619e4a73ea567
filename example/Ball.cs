/*
 * Reads obsolete rigidbody on itself and another component; Count's local merely shares that name.
 */
using GameEngine;

public class Ball : Component
{
    void Roll(Component other)
    {
        Component body = rigidbody;
        Component theirs = other.rigidbody;
    }

    int Count()
    {
        int rigidbody = 1;
        return rigidbody;
    }
}
