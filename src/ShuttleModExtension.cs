/*
 * Holds the tunable numbers read from XML defs. ShuttleModExtension sets a skyfaller's descent,
 * trail and impact, plus the sliding projectile's physics, damage and leftovers.
 * IncidentShuttleConfig sets what the crash incident puts aboard. Both are plain data: the
 * skyfaller falls back to matching literals when the extension is absent, and the projectile falls
 * back to a fresh instance.
 */
using UnityEngine;
using Verse;

namespace PhyDrop
{
    public class ShuttleModExtension : DefModExtension
    {
        public ThingDef projectileToSpawn;
        public float impactShakeAmount = 1.0f;
        public float impactDustScale = 4.0f;
        public float slideSpeed = 20f;
        public float collisionRadius = 0.5f;
        /// <summary>
        /// The projectile multiplies its velocity by this every tick, so only values below 1 make
        /// the slide slow down and stop. Values above 0.985 also make the skyfaller multiply its
        /// slide distance by bigShipSlideMultiplier.
        /// </summary>
        public float friction = 0.98f;
        public Vector2 effectScale = new Vector2(1f, 1f);
        public float textureRotationOffset = 0f;
        
        public bool explodeOnStop = false;
        public float explosionRadius = 2.9f;
        public int explosionDamage = 50;
        public float fireChance = 0.3f;

        public int flightDurationTicks = 250;
        public float flightStartDistance = 150f;
        public int tailDustInterval = 3;
        public int tailFireInterval = 10;
        public float impactSmokeRadius = 1.9f;
        public float slideDistanceMin = 10f;
        public float slideDistanceMax = 20f;
        public float bigShipSlideMultiplier = 1.5f;
        public float stopSpeedThreshold = 0.03f;

        public int crashDamageToPawn = 50;
        public int crashDamageToBuilding = 1000;
        public float speedRetainOnPawnHit = 0.9f;
        public float speedRetainOnBuildingHit = 0.3f;

        public int emptyScrapLarge = 50;
        public int emptyScrapSmall = 10;
    }

    public class IncidentShuttleConfig : DefModExtension
    {
        public ThingDef skyfallerToSpawn;
        public IntRange steelCount = new IntRange(30, 60);
        public int pawnCount = 1;
    }
}
