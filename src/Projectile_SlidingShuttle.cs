/*
 * Moves a landed shuttle across the ground with its own simple physics instead of ordinary
 * projectile flight. Launch sets a velocity of slideSpeed/60 cells per tick toward the target.
 * Each Tick adds that velocity to a float position and multiplies it by friction. On entering a
 * new cell, the projectile leaves filth and damages pawns and buildings within collisionRadius;
 * each thing is hit once, tracked by ID in hitTargets, and every hit cuts the speed. Once speed
 * drops under stopSpeedThreshold, FinishedSliding drops the cargo or steel scrap, optionally
 * explodes, and destroys the projectile.
 */
using RimWorld;
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace PhyDrop
{
    public class Projectile_SlidingShuttle : Projectile, IThingHolder
    {
        // 懒加载属性，防止SpawnSetup之前的访问出错
        public ShuttleModExtension Props
        {
            get
            {
                if (propsInt == null)
                {
                    // Without an extension, a fresh instance with the field defaults is used, so
                    // Props is never null in this class.
                    propsInt = def.GetModExtension<ShuttleModExtension>() ?? new ShuttleModExtension();
                }
                return propsInt;
            }
        }
        private ShuttleModExtension propsInt;

        private Vector3 exactPosition;
        private Vector3 velocity;
        public ThingOwner innerContainer;
        /// <summary>
        /// Holds the thingIDNumbers already damaged. It is saved so a reload does not hit the same
        /// thing a second time.
        /// </summary>
        private HashSet<int> hitTargets = new HashSet<int>();

        public Projectile_SlidingShuttle()
        {
            innerContainer = new ThingOwner<Thing>(this);
        }

        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        public void GetChildHolders(List<IThingHolder> outChildren) => ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, GetDirectlyHeldThings());

        public override void Launch(Thing launcher, Vector3 origin, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null, ThingDef targetCoverDef = null)
        {
            base.Launch(launcher, origin, usedTarget, intendedTarget, hitFlags, preventFriendlyFire, equipment, targetCoverDef);
            this.exactPosition = origin;
            
            // Example: slideSpeed 20 gives 0.333 cells per tick. With friction 0.98, speed falls
            // below 0.03 after about 119 ticks, having covered roughly 0.333 × (1 − 0.09) / 0.02 ≈
            // 15 cells.
            Vector3 dir = (usedTarget.CenterVector3 - origin).normalized;
            this.velocity = dir * (Props.slideSpeed / 60f);
            this.ticksToImpact = 99999;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref exactPosition, "exactPosition");
            Scribe_Values.Look(ref velocity, "velocity");
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
            Scribe_Collections.Look(ref hitTargets, "hitTargets", LookMode.Value);
            // Keeps the set usable when the save contained no entry for it.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && hitTargets == null)
            {
                hitTargets = new HashSet<int>();
            }
        }
        
        /// <summary>
        /// base.Tick is not called, so the base projectile's movement and impact never run.
        /// Position comes only from exactPosition and velocity.
        /// </summary>
        protected override void Tick()
        {
            Map map = base.Map;
            if (map == null) return;
            this.exactPosition += velocity;
            this.velocity *= Props.friction;
            // Truncation acts as floor for the non-negative coordinates inside the map.
            IntVec3 newPos = new IntVec3((int)exactPosition.x, 0, (int)exactPosition.z);
            // Leaving the map destroys the projectile without going through FinishedSliding, so no
            // drop or explosion happens on this path.
            if (!newPos.InBounds(map))
            {
                this.Destroy();
                return;
            }

            // Filth and collisions are handled only when the float position crosses into a new
            // cell, once per cell entered.
            if (newPos != Position)
            {
                Position = newPos;
                // Dirt is attempted once plus filthCount more times: two attempts for a small
                // craft, three when collisionRadius exceeds 1.5. Ash follows with a 20% chance.
                int filthCount = Props.collisionRadius > 1.5f ? 2 : 1;
                FilthMaker.TryMakeFilth(Position, map, ThingDefOf.Filth_Dirt, 1);
                for (int i = 0; i < filthCount; i++) FilthMaker.TryMakeFilth(Position, map, ThingDefOf.Filth_Dirt, 1);
                if (Rand.Chance(0.2f)) FilthMaker.TryMakeFilth(Position, map, ThingDefOf.Filth_Ash, 1);
                CheckCollision(newPos, map, Props.collisionRadius);
            }
            float scaleX = Props.effectScale.x;
            FleckMaker.ThrowDustPuff(exactPosition, map, 2f * scaleX);
            if (this.IsHashIntervalTick(5))
            {
                float r = Props.collisionRadius;
                Vector3 offset = new Vector3(Rand.Range(-r, r), 0, Rand.Range(-r, r)) * 0.5f;
                FleckMaker.ThrowMicroSparks(exactPosition + offset, map);
            }
            // The stop test comes after friction and any collision slowdowns in this tick, so a
            // heavy hit can end the slide on the spot.
            if (velocity.magnitude < Props.stopSpeedThreshold)
            {
                FinishedSliding(map);
            }
        }

        public override Vector3 DrawPos
        {
            get
            {
                Vector3 pos = exactPosition;
                pos.y = Altitudes.AltitudeFor((AltitudeLayer)22);
                return pos;
            }
        }

        /// <summary>
        /// A radius under 1, such as the default 0.5, checks only the centre cell. Larger radii
        /// check every in-bounds cell of the radial pattern, including the centre.
        /// </summary>
        private void CheckCollision(IntVec3 center, Map map, float radius)
        {
            if (radius < 1f) 
            {
                ProcessCollisionForCell(center, map);
                return;
            }
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(center, radius, true))
            {
                if (cell.InBounds(map)) ProcessCollisionForCell(cell, map);
            }
        }

        private void ProcessCollisionForCell(IntVec3 cell, Map map)
        {
            List<Thing> things = cell.GetThingList(map);
            // Iterates backwards because damage can destroy a thing and remove it from this list
            // during the loop.
            for (int i = things.Count - 1; i >= 0; i--)
            {
                Thing thing = things[i];
                // launcher is null when the skyfaller launches this projectile.
                if (thing == this || thing == launcher) continue;
                if (thing.Destroyed) continue;
                if (thing.def.category == ThingCategory.Pawn || thing.def.category == ThingCategory.Building)
                {
                    ApplyCrashDamage(thing, map);
                }
            }
        }

        /// <summary>
        /// Each thing is damaged at most once; a repeat returns before any damage or slowdown. With
        /// the defaults, a pawn takes 50 and speed keeps 90%, while a building takes 1000 and speed
        /// keeps 30%. Two buildings in a row leave 9% of the speed.
        /// </summary>
        private void ApplyCrashDamage(Thing hitThing, Map map)
        {
            if (!hitTargets.Add(hitThing.thingIDNumber)) return;

            int dmg = Props.crashDamageToPawn;
            float speedKeep = Props.speedRetainOnPawnHit;
            
            if (hitThing.def.category == ThingCategory.Building)
            {
                dmg = Props.crashDamageToBuilding;
                speedKeep = Props.speedRetainOnBuildingHit; 
            }
            
            // Blunt damage with zero armour penetration and an angle of −1, with this projectile
            // as the instigator.
            DamageInfo dInfo = new DamageInfo(DamageDefOf.Blunt, dmg, 0f, -1f, this);

            hitThing.TakeDamage(dInfo);
            FleckMaker.ThrowMicroSparks(exactPosition, map);
            this.velocity *= speedKeep;
        }

        /// <summary>
        /// Faces the sprite along the current velocity. Below a speed of 0.001 the angle falls back
        /// to 0. Headings strictly between 180 and 360 use the mirrored mesh and subtract the
        /// texture offset instead of adding it.
        /// </summary>
        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            float moveAngle = 0f;
            if (velocity.magnitude > 0.001f)
            {
                moveAngle = velocity.AngleFlat();
            }

            float textureOffset = Props.textureRotationOffset;
            float normalizedAngle = GenMath.PositiveMod(moveAngle, 360f);
            bool isLeftFacing = normalizedAngle > 180f && normalizedAngle < 360f;

            Mesh mesh = MeshPool.plane10;
            float finalAngle;

            if (isLeftFacing)
            {
                finalAngle = normalizedAngle - textureOffset;
                mesh = MeshPool.plane10Flip;
            }
            else
            {
                finalAngle = normalizedAngle + textureOffset; 
            }
            
            if (def.graphic != null)
            {
                Material mat = def.graphic.MatSingle;
                Quaternion quat = Quaternion.AngleAxis(finalAngle, Vector3.up);
                Vector2 drawSize = def.graphic.drawSize;
                Matrix4x4 matrix = Matrix4x4.TRS(drawLoc, quat, new Vector3(drawSize.x, 1f, drawSize.y));
                Graphics.DrawMesh(mesh, matrix, mat, 0);
            }
        }

        private void FinishedSliding(Map map)
        {
            IntVec3 pos = Position;
            // The same radius threshold as the filth count decides between the large and small
            // scrap amounts.
            bool isBig = Props.collisionRadius > 1.5f;
            // 如果有补给物资，釋放所有物品
            if (innerContainer.Count > 0)
            {
                innerContainer.TryDropAll(pos, map, ThingPlaceMode.Near);
            }
            // 否则生成废料
            else
            {
                Thing scrap = ThingMaker.MakeThing(ThingDefOf.Steel);
                scrap.stackCount = isBig ? Props.emptyScrapLarge : Props.emptyScrapSmall;
                GenSpawn.Spawn(scrap, pos, map);
            }
            
            // 自爆
            if (Props.explodeOnStop)
            {
                // Bomb damage of explosionDamage within explosionRadius, with fireChance passed as
                // the chance of starting fires. It runs once, because the projectile is destroyed
                // right after.
                GenExplosion.DoExplosion(
                    pos, 
                    map, 
                    Props.explosionRadius,
                    DamageDefOf.Bomb, 
                    this.launcher, 
                    Props.explosionDamage, 
                    -1f,                  
                    null, null,           
                    null, null,         
                    null, 0f, 1,         
                    null, null,
                    255,
                    false, 
                    null, 0f, 1, 
                    Props.fireChance,
                    true
                );
            }

            this.Destroy();
        }

        /// <summary>
        /// With this empty and base.Tick never called, damage comes only from ApplyCrashDamage
        /// during the slide.
        /// </summary>
        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            // 不使用撞击逻辑
        }
    }
}
