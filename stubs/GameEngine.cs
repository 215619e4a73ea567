// Stand-in for the game engine's assembly that scripts compile against. The engine is a host that
// can't be had here: this holds only the types and members the example and the tests use, with
// bodies that do nothing. Old members carry [Obsolete(message, true)] whose message holds the
// upgradable marker the updater looks for; their replacements stand beside them.
using System;

namespace GameEngine
{
    internal static class Upgradable
    {
        public const string Marker = " (UnityUpgradable)";
    }

    public class Component
    {
        [Obsolete("Use GetComponent<Rigidbody>()" + Upgradable.Marker, true)]
        public Component rigidbody => null;

        [Obsolete("Use GetComponent<T>()" + Upgradable.Marker, true)]
        public Component GetComponent(string type) => null;

        public T GetComponent<T>() where T : Component => null;
    }

    public class Rigidbody : Component
    {
    }

    public class GameObject
    {
        [Obsolete("Use AddComponent<T>()" + Upgradable.Marker, true)]
        public Component AddComponent(string className) => null;

        public T AddComponent<T>() where T : Component => null;
    }

    public class Player : Component
    {
        public int Health { get; set; }

        [Obsolete("Use Health" + Upgradable.Marker, true)]
        public int GetHealth() => Health;

        [Obsolete("Use Health" + Upgradable.Marker, true)]
        public void SetHealth(int health) => Health = health;

        [Obsolete("Use World.Spawn()" + Upgradable.Marker, true)]
        public static Player Spawn() => null;

        [Obsolete("Use Enemy.TakeHitFrom(Player)" + Upgradable.Marker, true)]
        public void Attack(Enemy enemy) { }

        [Obsolete("Use GameEngine.Extras.PlayerExtensions.Heal(Player, int)" + Upgradable.Marker, true)]
        public void Heal(int amount) { }

        [Obsolete("No longer needed" + Upgradable.Marker, true)]
        public void Refresh(int frames) { }

        [Obsolete("Use Move(int)" + Upgradable.Marker, true)]
        public void Move(int x, int y) { }

        public void Move(int x) { }

        [Obsolete("Use World.PlayerDied" + Upgradable.Marker, true)]
        public event Action Died { add { } remove { } }

        public static Player operator ++(Player player) => player;
    }

    public class Enemy
    {
        public void TakeHitFrom(Player player) { }
    }

    public static class World
    {
        public static Player Spawn() => null;

        public static event Action PlayerDied { add { } remove { } }
    }

    [Obsolete("Use Weapon" + Upgradable.Marker, true)]
    public class Sword
    {
    }

    public class Weapon
    {
    }

    public class Settings
    {
        [Obsolete("Use Size" + Upgradable.Marker, true)]
        public int OldSize { get; set; }

        public int Size { get; set; }
    }
}

namespace GameEngine.Extras
{
    public static class PlayerExtensions
    {
        public static void Heal(this Player player, int amount) { }
    }
}

namespace GameEngine.Internal
{
    public static class APIUpdaterRuntimeHelper
    {
        public static Component AddComponent(GameObject go, string sourceInfo, string name) => null;
    }
}

namespace GameEngine.Physics
{
    public class Collider : Component
    {
    }
}
