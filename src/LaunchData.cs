/*
 * Bundles a map position and an integer tile index, copied as one value.
 */
namespace PhyDrop
{
    using UnityEngine;

    internal struct LaunchData
    {
        public Vector3 mapPos;

        public int originTile;
    }
}
