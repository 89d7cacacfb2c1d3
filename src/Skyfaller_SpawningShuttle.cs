/*
 * Animates an incoming shuttle or pod that descends along a slanted line and then hands its cargo
 * to a sliding projectile. SpawnSetup fixes the approach angle, either forced by a caller or
 * random, and resets the countdown. DrawPos turns the remaining ticks into an offset along that
 * angle; Tick uses it for trail effects, and DrawAt and DrawDropSpotShadow use it for drawing.
 * Impact plays the landing effects, spawns the projectile, moves all cargo into it and launches it
 * onward along the approach line, then destroys the shuttle. Callers fill cargo and set
 * forcedAngle before spawning.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace PhyDrop
{
    [StaticConstructorOnStartup]
    public class Skyfaller_SpawningShuttle : RimWorld.Skyfaller, IThingHolder
    {
        /// <summary>
        /// This is null when the def carries no extension, so the reads below guard with ?. or a
        /// null check. Each fallback matches the extension's own default.
        /// </summary>
        private ShuttleModExtension Props => def.GetModExtension<ShuttleModExtension>();
        
        private int FlightDur => Props?.flightDurationTicks ?? 250;
        private float FlightDist => Props?.flightStartDistance ?? 150f;
        /// <summary>
        /// Stops SpawnSetup from rolling a second angle if the same object is spawned again without
        /// a load. It is saved together with the angle.
        /// </summary>
        private bool angleInitialized = false;
        /// <summary>
        /// Set by callers between MakeSkyfaller and spawning. Null lets SpawnSetup roll a random
        /// angle from 0 to 360.
        /// </summary>
        public float? forcedAngle = null;

        public Skyfaller_SpawningShuttle()
        {
            // Created in the constructor so AddCargo works between MakeSkyfaller and
            // GenSpawn.Spawn, before SpawnSetup has run.
            this.cargo = new ThingOwner<Thing>(this);
        }

        /// <summary>
        /// Must be called before Impact, because Impact transfers whatever cargo holds at that
        /// moment into the projectile.
        /// </summary>
        public void AddCargo(IEnumerable<Thing> things)
        {
            foreach (var thing in things)
            {
                this.cargo.TryAdd(thing);
            }
        }

        public ThingOwner GetDirectlyHeldThings()
        {
            return this.cargo;
        }

        /// <summary>
        /// Reports the holders nested inside the cargo as well as the base skyfaller's, so searches
        /// through the holder tree reach the carried things.
        /// </summary>
        public void GetChildHolders(List<IThingHolder> outChildren)
        {
            ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, GetDirectlyHeldThings());
            base.GetChildHolders(outChildren);
        }
        
        /// <summary>
        /// On a fresh spawn, ticksToImpact is reset to FlightDur so the descent length follows
        /// flightDurationTicks. On load, the angle and countdown come from saved data instead.
        /// </summary>
        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            if (!respawningAfterLoad)
            {
                if (!angleInitialized)
                {
                    this.angle = forcedAngle ?? Rand.Range(0f, 360f);
                    angleInitialized = true;
                }
                this.ticksToImpact = FlightDur;
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref this.angle, "incomingAngle");
            Scribe_Values.Look(ref this.angleInitialized, "angleInitialized", false);
            // Saved deeply with this shuttle as owner, so the carried things are restored inside
            // it.
            Scribe_Deep.Look(ref this.cargo, "cargo", this);
        }

        /// <summary>
        /// Position slides from FlightDist cells out onto the target cell as ticksToImpact falls.
        /// With the defaults, 125 of 250 ticks left gives 0.5 × 150 = 75 cells along angle+270, and
        /// 0 ticks gives the cell itself. Travel runs the opposite way, toward angle+90, which is
        /// the same direction Impact uses for the slide.
        /// </summary>
        public override Vector3 DrawPos
        {
            get
            {
                Vector3 centerPos = base.Position.ToVector3ShiftedWithAltitude(AltitudeLayer.MetaOverlays);
                float flightProgress = (float)this.ticksToImpact / FlightDur;
                float currentDistance = flightProgress * FlightDist;
                Vector3 flightOffset = (this.angle + 270f).FromAngleFlat() * currentDistance;
                return centerPos + flightOffset;
            }
        }
        
        protected override void Tick()
        {
            base.Tick();
            Map map = base.Map;
            if (map == null) return;

            // This runs only when the def has no floating sound of its own. It borrows the vanilla
            // drop pod's floating sound, or failing that its anticipation sound, and caches it in
            // a static field. The per-tick sustainer is recreated if it has ended and must be
            // maintained every tick to keep playing.
            if (this.def.skyfaller.floatingSound == null)
            {
                if (cachedVanillaFloatingSound == null)
                {
                    cachedVanillaFloatingSound = ThingDefOf.DropPodIncoming?.skyfaller?.floatingSound ?? 
                                                 ThingDefOf.DropPodIncoming?.skyfaller?.anticipationSound;
                }

                if (cachedVanillaFloatingSound != null)
                {
                    if (manualFloatingSound == null || manualFloatingSound.Ended)
                    {
                        manualFloatingSound = cachedVanillaFloatingSound.TrySpawnSustainer(
                            SoundInfo.InMap(new TargetInfo(this), MaintenanceType.PerTick));
                    }
                    manualFloatingSound?.Maintain();
                }
            }

            Vector3 drawPos = this.DrawPos;
            
            float scaleX = Props?.effectScale.x ?? 1f;
            int dustInterval = Props?.tailDustInterval ?? 3;
            int fireInterval = Props?.tailFireInterval ?? 10;

            // Effects fire on ticks where ticksToImpact is a multiple of the interval. With the
            // defaults of 3 and 10, dust appears every third tick, sparks every tenth, and both at
            // multiples of 30. Intervals must be positive, since a zero interval makes the modulo
            // throw.
            bool doDust = (this.ticksToImpact % dustInterval == 0);
            bool doFire = (this.ticksToImpact % fireInterval == 0);

            if (doDust || doFire)
            {
                // angle+90 is the travel direction, so stepping 1.5 cells backwards along it
                // places the trail behind the craft.
                Vector3 flightDir = Vector3Utility.FromAngleFlat(this.angle + 90f);
                Vector3 tailPos = drawPos + (flightDir * -1.5f);

                if (doDust)
                {
                    FleckMaker.ThrowDustPuffThick(
                        tailPos, 
                        map, 
                        2.0f * scaleX, 
                        new Color(0.8f, 0.8f, 0.8f, 0.6f)
                    );
                }

                if (doFire)
                {
                    FleckMaker.ThrowMicroSparks(tailPos, map);

                    // The reddish puff sits on the craft itself rather than on the tail.
                    FleckMaker.ThrowDustPuffThick(
                        drawPos, 
                        map, 
                        1.5f * scaleX, 
                        new Color(1f, 0.3f, 0.3f, 0.8f)
                    );
                }
            }
        }
        
        /// <summary>
        /// Angles below 180 use the mirrored mesh and subtract the texture offset rather than add
        /// it, so the sprite is mirrored for approaches from that half of the circle. With an
        /// offset of 0, angle 90 gives 270 on the flipped mesh, and angle 200 gives 380 on the
        /// normal mesh.
        /// </summary>
        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            this.DrawDropSpotShadow();

            if (this.def.graphic != null)
            {
                Material mat = this.def.graphic.MatSingle;
                float textureOffset = Props?.textureRotationOffset ?? 0f;

                float finalAngle;
                Mesh mesh = MeshPool.plane10;

                if (this.angle < 180f)
                {
                    finalAngle = this.angle - textureOffset + 180f;
                    mesh = MeshPool.plane10Flip;
                }
                else
                {
                    finalAngle = this.angle + 180f + textureOffset;
                }

                Quaternion quat = Quaternion.AngleAxis(finalAngle, Vector3.up);
                Vector2 drawSize = this.def.graphic.drawSize;
                Matrix4x4 matrix = Matrix4x4.TRS(drawLoc, quat, new Vector3(drawSize.x, 1f, drawSize.y));
                Graphics.DrawMesh(mesh, matrix, mat, 0);
            }
        }

        /// <summary>
        /// Shared by every instance. The property block is reused on each draw by overwriting its
        /// colour.
        /// </summary>
        private static readonly Material ShadowMat = MaterialPool.MatFrom("Things/Skyfaller/SkyfallerShadowCircle", ShaderDatabase.Transparent);
        private static readonly MaterialPropertyBlock ShadowPropBlock = new MaterialPropertyBlock();
        
        /// <summary>
        /// Shadow offset, darkness and size all follow progress, which runs from 0 at spawn to 1 at
        /// impact. The offset is the sun vector times drift, where drift = 10 × remaining fraction.
        /// The vector's x runs from -2 at day start to +2 at day end, and z is fixed at -1.5, so at
        /// noon on spawn the shadow lies 15 cells toward -z, and at impact it sits under the craft.
        /// Opacity is progress^0.3 times a noon factor floored at 0.9; at progress 0.5 that is
        /// about 0.81 × 0.9–1. Scale shrinks from 3.5 to 2.
        /// </summary>
        protected override void DrawDropSpotShadow()
        {
            Vector3 dynamicDrawPos = this.DrawPos;
            float progress = 1f - (float)this.ticksToImpact / FlightDur;
            float remainingFraction = (float)this.ticksToImpact / FlightDur; 

            float drift = remainingFraction * 10f;
            float currentTime = GenLocalDate.DayPercent(base.Map);
            float sunX = (currentTime - 0.5f) * 4f;  
            float sunZ = -1.5f;
            Vector3 sunDirection = new Vector3(sunX, 0f, sunZ);
            Vector3 shadowOffset = sunDirection * drift;
            Vector3 shadowPos = dynamicDrawPos + shadowOffset;
            shadowPos.y = Altitudes.AltitudeFor((AltitudeLayer)13);

            float noonFactor = Mathf.Clamp01(1f - Mathf.Abs(currentTime - 0.5f) * 2f);
            float safeNoonFactor = Mathf.Max(noonFactor, 0.9f); 

            float baseOpacity = Mathf.Pow(progress, 0.3f);
            float transparency = Mathf.Clamp01(baseOpacity * safeNoonFactor); 
            ShadowPropBlock.SetColor("_Color", new Color(0f, 0f, 0f, transparency));

            float scale = Mathf.Lerp(3.5f, 2f, progress);
            Matrix4x4 matrix = Matrix4x4.TRS(shadowPos, Quaternion.identity, new Vector3(scale, 1f, scale));
            
            Graphics.DrawMesh(
                MeshPool.plane10, 
                matrix, 
                ShadowMat, 
                0, 
                null, 
                0, 
                ShadowPropBlock
            );
        }
        
        protected override void Impact()
        {
            Map map = base.Map;
            IntVec3 cell = base.Position;
            
            float scale = Props?.impactDustScale ?? 4.0f;
            float shake = Props?.impactShakeAmount ?? 1.0f;
            // The cast below requires this def's thing class to be Projectile_SlidingShuttle.
            ThingDef projDef = Props?.projectileToSpawn ?? DefDatabase<ThingDef>.GetNamed("My_Sliding_Shuttle_Projectile");

            FleckMaker.ThrowDustPuffThick(cell.ToVector3(), map, scale, Color.grey);
            FleckMaker.ThrowSmoke(cell.ToVector3(), map, scale * 0.8f);
            Find.CameraDriver.shaker.DoShake(shake);
            
            // impactShakeAmount above 2 picks the thunder sound; anything else gets the
            // roof-collapse sound.
            if (shake > 2.0f) SoundDefOf.Thunder_OffMap.PlayOneShot(new TargetInfo(cell, map));
            else SoundDefOf.Roof_Collapse.PlayOneShot(new TargetInfo(cell, map));

            GenExplosion.DoExplosion(cell, map, Props?.impactSmokeRadius ?? 1.9f, DamageDefOf.Smoke, null);

            // The projectile starts at least 2 cells inside every map edge, so its first tick does
            // not leave the bounds.
            IntVec3 spawnCell = ClampToMap(cell, map);

            Projectile_SlidingShuttle projectile = (Projectile_SlidingShuttle)GenSpawn.Spawn(projDef, spawnCell, map);

            // All cargo moves into the projectile, which releases it when the slide ends.
            this.cargo.TryTransferAllToContainer(projectile.innerContainer, true);
            
            // The slide continues in the descent's travel direction, so the craft keeps moving the
            // same way after touching down.
            Vector3 slideDir = (this.angle + 90f).FromAngleFlat();
            
            float minDist = Props?.slideDistanceMin ?? 10f;
            float maxDist = Props?.slideDistanceMax ?? 20f;
            // Example: a roll of 14 between 10 and 20, with friction 0.99 and a multiplier of 1.5,
            // gives 21 cells. Launch uses the target only for direction; the distance actually
            // covered comes from slideSpeed, friction and the stop threshold.
            float targetDistance = Rand.Range(minDist, maxDist);
            
            Vector3 startPos = spawnCell.ToVector3();
            
            if (Props != null && Props.friction > 0.985f)
            {
                targetDistance *= Props.bigShipSlideMultiplier;
            }
            
            Vector3 targetPos = startPos + slideDir * targetDistance;
            // Clamping a target that lies off the map can bend the slide direction toward the map
            // interior.
            IntVec3 safeTargetCell = ClampToMap(targetPos.ToIntVec3(), map);

            projectile.Launch(null, startPos, new LocalTargetInfo(safeTargetCell), new LocalTargetInfo(safeTargetCell), ProjectileHitFlags.All);

            // Ends the borrowed sound so it does not outlive the shuttle.
            if (manualFloatingSound != null)
            {
                manualFloatingSound.End();
                manualFloatingSound = null;
            }

            this.Destroy();
        }
        
        /// <summary>
        /// Keeps x and z within [2, size−3] and leaves y unchanged. On a 250-wide map, x = −5
        /// becomes 2 and x = 260 becomes 247.
        /// </summary>
        private IntVec3 ClampToMap(IntVec3 cell, Map map)
        {
            int buffer = 2;
            int newX = Mathf.Clamp(cell.x, buffer, map.Size.x - 1 - buffer);
            int newZ = Mathf.Clamp(cell.z, buffer, map.Size.z - 1 - buffer);
            return new IntVec3(newX, cell.y, newZ);
        }

        private static SoundDef cachedVanillaFloatingSound;
        private Sustainer manualFloatingSound;
        public ThingOwner cargo;
    }
}
