// Stand-in for the game's small helpers (the game can't be had here).
using UnityEngine;

public static class Utils
{
    /// <summary>Distance on the ground plane, ignoring height.</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (32-bit FNV-1a), unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return unchecked((int)hash);
    }
}
