// Stand-in for the game's own types (Assembly-CSharp), written from what the plugin calls: a block world that
// the host fills, the player's camera and body, and the console. The game itself is not rebuilt.
using System;
using UnityEngine;

public class WorldGeneration
{
    public static WorldGeneration world;

    private readonly ushort[,] _blocks;

    public WorldGeneration(int width, int height)
    {
        this.width = width;
        this.height = height;
        _blocks = new ushort[width, height];
        worldExists = true;
    }

    public bool worldExists;
    public int width, height;

    public void SetBlock(int x, int y, ushort id) => _blocks[x, y] = id;

    /// <summary>
    /// Gives 0, air, outside the world.
    /// </summary>
    public ushort GetBlock(Vector2Int pos) =>
        pos.x >= 0 && pos.x < width && pos.y >= 0 && pos.y < height ? _blocks[pos.x, pos.y] : (ushort)0;

    /// <summary>
    /// One unit is one block.
    /// </summary>
    public Vector2Int WorldToBlockPos(Vector3 position) => new Vector2Int((int)Math.Floor(position.x), (int)Math.Floor(position.y));
}

public class PlayerCamera
{
    public static PlayerCamera main;
    public Body body;
}

public class Body : MonoBehaviour
{
}

public class ConsoleScript
{
    public static ConsoleScript instance;
    public bool active;
}
