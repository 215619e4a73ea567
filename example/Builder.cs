/*
 * Adds components by name: a literal, a constant and a runtime string.
 */
using GameEngine;

public class Builder
{
    const string Body = "Rigidbody";

    void Build(GameObject go, string name)
    {
        go.AddComponent("Rigidbody");
        go.AddComponent(Body);
        go.AddComponent(name);
    }
}
