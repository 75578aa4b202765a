/*
 * Builds the mod's visual effect prefabs and records an EffectDef for each one. RegisterEffects
 * calls one Create method per public field. Each Create method clones a game prefab through
 * CloneObject, which loads the asset synchronously by address, clones it, then recolors and
 * resizes it and passes it to CreateEffectFromObject. That step attaches a timer, a network
 * identity and EffectComponent settings. CreateAndAddEffectDef then appends the EffectDef to the
 * shared effectDefs list, which ContentPacks copies into the content pack, so RegisterEffects has
 * to run before content loading reads that list.
 */
using Path = System.IO.Path;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace BetterMithrix.Modules
{
    public static class Effects
    {
        /// <summary>
        /// Each of these fields holds a prefab built once by RegisterEffects. It is null before
        /// that call, and it is set to null if its asset address loaded nothing.
        /// </summary>
        public static GameObject hammerBlastPrefab;
        public static GameObject pillarWarningEffect;
        public static GameObject gravityImpactEffect;
        public static GameObject gravityCleanseEffect;
        public static GameObject gravityOrbEffect;
        public static GameObject gravityOrbArrivalEffect;
        public static GameObject fireWaveEffect;
        public static GameObject fireWaveEffect2;
        public static GameObject crawlerGhostPrefab;
        public static GameObject shockwaveEffect;

        /// <summary>
        /// Each Create call also appends one EffectDef to effectDefs, so running this method a
        /// second time would register every definition again.
        /// </summary>
        internal static void RegisterEffects()
        {
            hammerBlastPrefab = CreateHammerBlastEffect();
            pillarWarningEffect = CreatePillarWarningEffect();
            gravityImpactEffect = CreateGravityImpactEffect();
            gravityCleanseEffect = CreateGravityCleanseEffect();
            gravityOrbEffect = CreateGravityOrbEffect();
            gravityOrbArrivalEffect = CreateGravityOrbArrivalEffect();
            fireWaveEffect = CreateFireWaveEffect();
            fireWaveEffect2 = CreateFireWaveEffect2();
            crawlerGhostPrefab = CreateCrawlerGhost();
            shockwaveEffect = CreateShockwaveEffect();
        }

        private static GameObject CreateShockwaveEffect()
        {
            // overrideEffect is true, so CreateEffectFromObject rewrites the clone's
            // EffectComponent settings. scaleMult is 1, so Resize is skipped and the start-size
            // curves stay as loaded.
            GameObject shockwave = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Common_VFX.OmniExplosionVFXSoft_prefab, "BraleriaMithrixShockwaveEffect", new Color(0.5f, 0.7f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 1, 0, true, "", false, true, true);
            return shockwave;
        }

        private static GameObject CreateCrawlerGhost()
        {
            // recolor is false, so the two colors passed here are ignored and the ghost keeps its
            // loaded colors. overrideEffect is false, so its EffectComponent keeps its existing
            // settings.
            GameObject ghost = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarCrawlerGhost_prefab, "BraleriaMithrixCrawlerGhostPrefab", new Color(0.3f, 0.5f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 1, 0, true, "", false, false, false);
            // The Dust and Debris children under Container are removed only when present; a
            // missing Container or child is skipped without error.
            var container = ghost.transform.Find("Container");
            if (container != null)
            {
                var dust = container.Find("Dust");
                if (dust != null)
                {
                    GameObject.DestroyImmediate(dust.gameObject);
                }
                var debris = container.transform.Find("Debris");
                if (debris != null)
                {
                    GameObject.DestroyImmediate(debris.gameObject);
                }
            }
            return ghost;
        }

        private static GameObject CreateFireWaveEffect2()
        {
            // scaleMult 1.25 sends the clone through Resize, so a particle start size of 2 becomes
            // 2.5 and each light range grows by the same factor. Because overrideEffect is true,
            // this sound name is written into the EffectComponent.
            GameObject wave = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC2_Items_ExtraStatsOnLevelUp.ExtraStatsOnLevelUpEffect_prefab, "BraleriaMithrixFireWaveEffect2", new Color(0.5f, 0.7f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 1.25f, 0, true, "Play_voidJailer_death", false, true, true);
            return wave;
        }

        private static GameObject CreateFireWaveEffect()
        {
            // scaleMult 0.75 shrinks sizes through Resize; for example, a light range of 8 becomes
            // 6.
            GameObject wave = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC2_Seeker.Meditate7thGateVFX_prefab, "BraleriaMithrixFireWaveEffect", new Color(0.5f, 0.7f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 0.75f, 0, true, "Play_voidDevastator_spawn_close", false, true, true);
            return wave;
        }

        private static GameObject CreateGravityOrbArrivalEffect()
        {
            // The two colors differ, so enabled particle trails and any line or trail renderers
            // blend from the first color to the second.
            GameObject impact = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Common_VFX.OmniImpactVFXLightning_prefab, "BraleriaMithrixGravityOrbArrivalEffect", new Color(0.5f, 0.7f, 1, 1), new Color(0.2f, 0.3f, 1, 1), 1, 0, true, "", false, true, false);
            return impact;
        }

        private static GameObject CreateGravityOrbEffect()
        {
            // scaleMult 2 doubles particle start sizes and light ranges. overrideEffect is false,
            // so the EffectComponent keeps its loaded settings.
            GameObject ball = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_LunarSkillReplacements.LunarDetonatorOrbEffect_prefab, "BraleriaMithrixGravityOrbEffect", new Color(0.4f, 0.6f, 1f, 1), new Color(0.4f, 0.6f, 1, 1), 2, 0, true, "", false, true, false);
            return ball;
        }

        private static GameObject CreateGravityCleanseEffect()
        {
            // scaleMult 0.5 already halves sizes through Resize inside CloneObject; the steps
            // below shrink the clone further.
            GameObject explosion = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarGolemDisappearFX_prefab, "BraleriaMithrixGravityCleanseEffect", new Color(0.3f, 0.5f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 0.5f, 0, true, "Play_env_meridian_geode_cleanse_debuff", false, true, true);
            explosion.transform.localScale *= 0.6f;
            // Resize already halved these renderer size limits, so halving them again leaves a
            // quarter: a maxParticleSize of 0.5 becomes 0.125.
            foreach (var particleRenderer in explosion.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                particleRenderer.minParticleSize *= 0.5f;
                particleRenderer.maxParticleSize *= 0.5f;
            }
            foreach (var particle in explosion.GetComponentsInChildren<ParticleSystem>())
            {
                // main is a struct view onto the particle system, so setting its properties
                // changes the system itself even though the local is a copy.
                var moduleMain = particle.main;
                moduleMain.startSizeMultiplier = 0.5f;
                // This replaces the start size Resize computed with a constant 0.5 for every child
                // system.
                moduleMain.startSize = new ParticleSystem.MinMaxCurve(0.5f);
                moduleMain.startSpeed = new ParticleSystem.MinMaxCurve(0.75f);
                moduleMain.emitterVelocity *= 0.5f;
                particle.startSize *= 0.5f;
            }
            // The component is added to the prefab, so each spawned instance carries its own copy.
            explosion.AddComponent<Changes.Main.GravityCleanseEffectManager>();
            return explosion;
        }

        private static GameObject CreateGravityCleanseEffectOld3()
        {
            GameObject explosion = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Medkit.MedkitHealEffect_prefab, "BraleriaMithrixGravityCleanseEffect", new Color(0.3f, 0.5f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 1, 0, true, "Play_env_meridian_geode_cleanse_debuff", false, true, true);
            return explosion;
        }

        private static GameObject CreateGravityCleanseEffectOld2()
        {
            GameObject explosion = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Common_VFX.LightningFlash_prefab, "BraleriaMithrixGravityCleanseEffect", new Color(0.3f, 0.5f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 1, 0, true, "Play_env_meridian_geode_cleanse_debuff", false, true, true);
            explosion.AddComponent<Changes.Main.GravityCleanseEffectManager>();
            explosion.transform.localScale *= 2;
            foreach (var timer in explosion.GetComponentsInChildren<RoR2.DestroyOnTimer>())
            {
                timer.duration = 1.5f;
            }
            var particle = explosion.GetComponent<ParticleSystem>();
            var moduleMain = particle.main;
            moduleMain.startLifetime = new ParticleSystem.MinMaxCurve()
            {
                mode = ParticleSystemCurveMode.Constant,
                constant = 0.6f
            };
            return explosion;
        }

        private static GameObject CreateGravityCleanseEffectOld()
        {
            GameObject pulse = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_moon2.MoonBatteryDesignPulse_prefab, "BraleriaMithrixGravityCleanseEffect", new Color(0.3f, 0.5f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 0.5f, 0, true, "Play_env_meridian_geode_cleanse_debuff", false, true, true);
            GameObject effect = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_moon2.MoonBatteryDesignPulse_prefab, "BraleriaMithrixGravityCleanseChildEffect", new Color(0.3f, 0.5f, 1, 1), new Color(0.3f, 0.5f, 1, 1), 1, 0, true, "", false, true, false);
            var pulseController = pulse.GetComponent<RoR2.PulseController>();
            pulseController.finalRadius = 8f;
            pulseController.duration = 1;
            pulse.transform.localScale *= 0.5f;
            return pulse;
        }

        private static GameObject CreateGravityImpactEffect()
        {
            // scaleMult 1.5 enlarges particle start sizes, light ranges and renderer widths
            // through Resize.
            GameObject impact = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Bandit2.Bandit2ResetEffect_prefab, "BraleriaMithrixGravityImpactEffect", new Color(0, 0, 1, 1), new Color(0, 0, 1, 1), 1.5f, 0, true, "", false, true, false);
            return impact;
        }

        private static GameObject CreatePillarWarningEffect()
        {
            // recolor is false, so the given colors have no effect on this clone.
            GameObject warning = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother.BrotherRing_prefab, "BraleriaMithrixPillarWarningEffect", new Color(0, 0.3f, 1, 1), new Color(0, 0.3f, 1, 1), 1, 0, true, "", false, false, false);
            // CloneObject has already attached a 6-second DestroyOnTimer. This second timer is set
            // to 0.5 seconds, so it elapses first.
            var destroyTimer = warning.AddComponent<RoR2.DestroyOnTimer>();
            destroyTimer.duration = 0.5f;
            return warning;
        }

        private static GameObject CreateHammerBlastEffect()
        {
            // recolor is false, so the colors passed here are ignored.
            GameObject hammerGhost = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother.BrotherUltTubeGhost_prefab, "BraleriaMithrixHammerBlastEffect", new Color(0, 0.3f, 1, 1), new Color(0, 0.3f, 1, 1), 1, 0, true, "", false, false, false);
            // The clone's ProjectileGhostController is removed before the object is registered as
            // an effect.
            GameObject.DestroyImmediate(hammerGhost.GetComponent<RoR2.Projectile.ProjectileGhostController>());
            // GetComponent returns the first DestroyOnTimer on the root. CreateEffectFromObject
            // has already added one at 6 seconds, and whichever timer is returned is set to 1
            // second.
            var destroyTimer = hammerGhost.GetComponent<RoR2.DestroyOnTimer>();
            Log.Message(destroyTimer.duration);
            destroyTimer.duration = 1f;
            var delayedEvent = hammerGhost.GetComponent<RoR2.EntityLogic.DelayedEvent>();
            Log.Message(delayedEvent.action.GetType());
            // The IndicatorFX and EarlySFX children under Size are removed only when present;
            // missing ones are skipped.
            var size = hammerGhost.transform.Find("Size");
            if (size != null)
            {
                var indicatorFX = size.Find("IndicatorFX");
                if (indicatorFX != null)
                {
                    GameObject.DestroyImmediate(indicatorFX.gameObject);
                }
                var earlySFX = size.transform.Find("EarlySFX");
                if (earlySFX != null)
                {
                    Log.Message("Success");
                    GameObject.DestroyImmediate(earlySFX.gameObject);
                }
            }
            return hammerGhost;
        }

        private static GameObject CreateHammerBlastEffectOld()
        {
            GameObject hammerGhost = CloneObject(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother.BrotherFirePillarGhost_prefab, "BraleriaMithrixHammerBlastEffect", new Color(0, 0.3f, 1, 1), new Color(0, 0.3f, 1, 1), 1, 0, true, "", false, false, false);
            GameObject.DestroyImmediate(hammerGhost.GetComponent<RoR2.Projectile.ProjectileGhostController>());
            var effect = hammerGhost.AddComponent<RoR2.Projectile.ProjectileScaleOverLifetime>();
            effect.maxXScale = 5f;
            effect.maxZScale = 5;
            effect.expandX = true;
            effect.expandZ = true;
            effect.scaleRate = 7.5f;
            var destroyTimer = hammerGhost.AddComponent<RoR2.DestroyOnTimer>();
            destroyTimer.duration = 0.75f;
            return hammerGhost;
        }

        private static GameObject CreateTracer()
        {
            GameObject tracer = CloneTracer("RoR2/Base/Huntress/TracerHuntressSnipe.prefab", "TracerStormboundAurelioniteLaser", new Color(1, 0f, 0f, 1), new Color(1, 0.04f, 0.04f, 1), 2);
            GameObject.Destroy(tracer.transform.Find("TracerHead").gameObject);
            return tracer;
        }

        /// <summary>
        /// Loads the prefab at the given address synchronously and clones it with R2API's
        /// InstantiateClone. When nothing loads, it logs a warning and returns null. The clone
        /// always gets an EffectComponent and a VFXAttributes set to priority Always with pooling
        /// off. recolor and scaleMult gate the calls to Recolor and Resize, and
        /// CreateEffectFromObject then finishes setup and registers the EffectDef.
        /// </summary>
        private static GameObject CloneObject(string originalObjectName, string newObjectName, Color color1, Color color2, float scaleMult = 1, float colorTemp = 0, bool colorMesh = true, string soundName = "", bool parentToTransform = false, bool recolor = true, bool overrideEffect = false)
        {
            var originalObject = Addressables.LoadAssetAsync<GameObject>(originalObjectName).WaitForCompletion();
            if (originalObject == null)
            {
                Log.Warning($"{originalObjectName} is null!");
                return null;
            }
            GameObject newObject = R2API.PrefabAPI.InstantiateClone(originalObject, newObjectName, false);
            // An EffectComponent is guaranteed from here on. In CreateEffectFromObject, only
            // overrideEffect then decides whether soundName and parentToTransform are applied.
            if (newObject.GetComponent<RoR2.EffectComponent>() == null)
            {
                newObject.AddComponent<RoR2.EffectComponent>();
            }
            if (newObject.GetComponent<RoR2.VFXAttributes>() == null)
            {
                newObject.AddComponent<RoR2.VFXAttributes>();
            }
            newObject.GetComponent<RoR2.VFXAttributes>().vfxPriority = RoR2.VFXAttributes.VFXPriority.Always;
            newObject.GetComponent<RoR2.VFXAttributes>().DoNotPool = true;
            if (recolor) newObject.Recolor(color1, color2, colorTemp, colorMesh);
            // Skipping at exactly 1 leaves the start-size curves untouched, because Resize
            // rebuilds each one as a constant.
            if (scaleMult != 1) newObject.Resize(scaleMult);
            CreateEffectFromObject(newObject, soundName, parentToTransform, overrideEffect);
            return newObject;
        }

        private static GameObject CloneTracer(string originalTracerName, string newTracerName, Color color1, Color color2, float widthMult = 1, float? speed = null, float? length = null)
        {
            var originalObject = Addressables.LoadAssetAsync<GameObject>(originalTracerName).WaitForCompletion();
            if (originalObject == null)
            {
                Log.Warning($"{originalTracerName} is null!");
                return null;
            }
            GameObject newObject = R2API.PrefabAPI.InstantiateClone(originalObject, newTracerName, false);
            if (!newObject.GetComponent<RoR2.EffectComponent>())
            {
                newObject.AddComponent<RoR2.EffectComponent>();
            }
            if (!newObject.GetComponent<RoR2.VFXAttributes>())
            {
                newObject.AddComponent<RoR2.VFXAttributes>();
            }
            newObject.GetComponent<RoR2.VFXAttributes>().vfxPriority = RoR2.VFXAttributes.VFXPriority.Always;
            newObject.GetComponent<RoR2.VFXAttributes>().DoNotPool = true;
            if (!newObject.GetComponent<UnityEngine.Networking.NetworkIdentity>())
            {
                newObject.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            }
            newObject.GetComponent<RoR2.Tracer>().speed = speed.HasValue ? speed.Value : newObject.GetComponent<RoR2.Tracer>().speed;
            newObject.GetComponent<RoR2.Tracer>().length = length.HasValue ? length.Value : newObject.GetComponent<RoR2.Tracer>().length;
            newObject.Recolor(color1, color2);
            newObject.Resize(widthMult);
            CreateAndAddEffectDef(newObject);
            return newObject;
        }

        /// <summary>
        /// Applies the first color as the main color of particles, lights and renderer materials.
        /// The second color is used as the material tint and as the end of trail and line
        /// gradients. Mesh renderers are recolored only when colorMesh is true.
        /// </summary>
        public static void Recolor(this GameObject thingToColor, Color color1, Color color2, float colorTemp = 0f, bool colorMesh = true)
        {
            foreach (var particle in thingToColor.GetComponentsInChildren<ParticleSystem>())
            {
                var main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(color1);
                var trail = particle.trails;

                // Only trail modules that are already enabled get a gradient; disabled ones are
                // left off and unchanged.
                if (trail.enabled)
                {
                    Gradient gradient = new Gradient();
                    gradient.SetKeys(new GradientColorKey[]
                    {
                new GradientColorKey(color1, 0.0f),
                new GradientColorKey(color2, 1.0f)
                    }, new GradientAlphaKey[]
                    {
                new GradientAlphaKey(color1.a, 0.0f),
                new GradientAlphaKey(color2.a, 1.0f)
                    });
                    trail.colorOverLifetime = new ParticleSystem.MinMaxGradient(gradient);
                }
            }
            foreach (var light in thingToColor.GetComponentsInChildren<Light>())
            {
                // A colorTemp above 0 turns on color temperature for the light. Zero or below
                // turns it off. The light color is set to color1 in both cases.
                if (colorTemp > 0)
                {
                    light.colorTemperature = colorTemp;
                    light.useColorTemperature = true;
                }
                else
                {
                    light.useColorTemperature = false;
                }
                light.color = color1;
            }
            foreach (var particleRenderer in thingToColor.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                // Both the materials array and the single material are written. Unity's renderer
                // material getters return per-renderer instances, so these writes land on the
                // clone's own materials.
                foreach (var material in particleRenderer.materials)
                {
                    material.color = color1;
                    material.SetColor("_MainColor", color1);
                    material.SetColor("_Color", color1);
                    material.SetColor("_TintColor", color2);
                }
                particleRenderer.material.color = color1;
                particleRenderer.material.SetColor("_MainColor", color1);
                particleRenderer.material.SetColor("_Color", color1);
                particleRenderer.material.SetColor("_TintColor", color2);
            }
            foreach (var line in thingToColor.GetComponentsInChildren<LineRenderer>())
            {
                foreach (var material in line.materials)
                {
                    material.color = color1;
                    material.SetColor("_MainColor", color1);
                    material.SetColor("_Color", color1);
                    material.SetColor("_TintColor", color2);
                }
                line.material.color = color1;
                line.material.SetColor("_MainColor", color1);
                line.material.SetColor("_Color", color1);
                line.material.SetColor("_TintColor", color2);
                // The gradient blends from color1 at the start to color2 at the end, with alpha
                // taken from each color. A color1 alpha of 1 and a color2 alpha of 0 would fade
                // the line out along its length.
                line.colorGradient = new Gradient
                {
                    colorKeys = new GradientColorKey[] {
                        new GradientColorKey {
                            color = color1,
                            time = 0f
                        },
                        new GradientColorKey {
                            color = color2,
                            time = 1f
                        }
                    },
                    alphaKeys = new GradientAlphaKey[] {
                        new GradientAlphaKey {
                            alpha = color1.a,
                            time = 0f
                        },
                        new GradientAlphaKey {
                            alpha = color2.a,
                            time = 1f
                        }
                    },
                    mode = GradientMode.Blend
                };
                line.startColor = color1;
                line.endColor = color2;
            }
            foreach (var trail in thingToColor.GetComponentsInChildren<TrailRenderer>())
            {
                foreach (var material in trail.materials)
                {
                    material.color = color1;
                    material.SetColor("_MainColor", color1);
                    material.SetColor("_Color", color1);
                    material.SetColor("_TintColor", color2);
                }
                trail.material.color = color1;
                trail.material.SetColor("_MainColor", color1);
                trail.material.SetColor("_Color", color1);
                trail.material.SetColor("_TintColor", color2);
                // Same start-to-end blend as for lines, applied along the trail.
                trail.colorGradient = new Gradient
                {
                    colorKeys = new GradientColorKey[] {
                        new GradientColorKey {
                            color = color1,
                            time = 0f
                        },
                        new GradientColorKey {
                            color = color2,
                            time = 1f
                        }
                    },
                    alphaKeys = new GradientAlphaKey[] {
                        new GradientAlphaKey {
                            alpha = color1.a,
                            time = 0f
                        },
                        new GradientAlphaKey {
                            alpha = color2.a,
                            time = 1f
                        }
                    },
                    mode = GradientMode.Blend
                };
                trail.startColor = color1;
                trail.endColor = color2;
            }
            // When colorMesh is false, mesh renderers keep their loaded materials and colors.
            if (colorMesh)
            {
                foreach (var mesh in thingToColor.GetComponentsInChildren<MeshRenderer>())
                {
                    foreach (var material in mesh.materials)
                    {
                        material.color = color1;
                        material.SetColor("_MainColor", color1);
                        material.SetColor("_Color", color1);
                        material.SetColor("_TintColor", color2);
                    }
                    mesh.material.color = color1;
                    mesh.material.SetColor("_MainColor", color1);
                    mesh.material.SetColor("_Color", color1);
                    mesh.material.SetColor("_TintColor", color2);
                }
            }
        }

        /// <summary>
        /// Scales visual sizes by widthMult without touching the transform. Particle start sizes,
        /// light ranges, renderer particle size limits, line width multipliers and trail widths all
        /// take the same factor.
        /// </summary>
        public static void Resize(this GameObject thingToResize, float widthMult)
        {
            foreach (var particle in thingToResize.GetComponentsInChildren<ParticleSystem>())
            {
                var main = particle.main;
                // Each start size is rebuilt as a constant from the curve's constant value, so a
                // start size of 2 with widthMult 0.5 becomes 1. A non-constant start-size curve is
                // replaced by a single constant.
                main.startSize = new ParticleSystem.MinMaxCurve(main.startSize.constant * widthMult);
            }
            foreach (var light in thingToResize.GetComponentsInChildren<Light>())
            {
                light.range *= widthMult;
            }
            foreach (var particleRenderer in thingToResize.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                particleRenderer.maxParticleSize *= widthMult;
                particleRenderer.minParticleSize *= widthMult;
            }
            foreach (var line in thingToResize.GetComponentsInChildren<LineRenderer>())
            {
                line.widthMultiplier *= widthMult;
            }
            foreach (var trail in thingToResize.GetComponentsInChildren<TrailRenderer>())
            {
                // Both trail ends are scaled, so the taper ratio between start and end width is
                // kept.
                trail.endWidth *= widthMult;
                trail.startWidth *= widthMult;
            }
        }

        /// <summary>
        /// Appends without checking for duplicates, so adding the same definition twice lists it
        /// twice.
        /// </summary>
        internal static void AddEffectDef(RoR2.EffectDef effectDef)
        {
            effectDefs.Add(effectDef);
        }

        /// <summary>
        /// With donotPool true, a VFXAttributes component is found or added and its pooling is
        /// turned off. The EffectDef is then built from the prefab and appended to effectDefs.
        /// Callers in this class leave donotPool false, since CloneObject already turns pooling
        /// off.
        /// </summary>
        internal static RoR2.EffectDef CreateAndAddEffectDef(GameObject effectPrefab, bool donotPool = false)
        {
            if (donotPool)
            {
                var vfxAttributes = effectPrefab.GetComponent<RoR2.VFXAttributes>();
                if (vfxAttributes == null)
                {
                    vfxAttributes = effectPrefab.AddComponent<RoR2.VFXAttributes>();
                }
                vfxAttributes.DoNotPool = true;
            }
            RoR2.EffectDef effectDef = new RoR2.EffectDef(effectPrefab);
            AddEffectDef(effectDef);
            return effectDef;
        }

        /// <summary>
        /// Adds a 6-second DestroyOnTimer and a NetworkIdentity to every effect, plus a
        /// VFXAttributes with priority Always when none exists. A missing EffectComponent is
        /// created with scale applied, an Invalid index, positioning at the referenced transform,
        /// and the given parenting and sound. An existing one is rewritten the same way only when
        /// overrideEffect is true. In every case the EffectDef is registered last.
        /// </summary>
        internal static void CreateEffectFromObject(GameObject newEffect, string soundName, bool parentToTransform, bool overrideEffect)
        {
            newEffect.AddComponent<RoR2.DestroyOnTimer>().duration = 6;
            newEffect.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            if (!newEffect.GetComponent<RoR2.VFXAttributes>())
            {
                newEffect.AddComponent<RoR2.VFXAttributes>().vfxPriority = RoR2.VFXAttributes.VFXPriority.Always;
            }

            RoR2.EffectComponent effectComponent = newEffect.GetComponent<RoR2.EffectComponent>();
            if (!effectComponent)
            {
                effectComponent = newEffect.AddComponent<RoR2.EffectComponent>();
                effectComponent.applyScale = true;
                effectComponent.effectIndex = RoR2.EffectIndex.Invalid;
                effectComponent.parentToReferencedTransform = parentToTransform;
                effectComponent.positionAtReferencedTransform = true;
                effectComponent.soundName = soundName;
            }
            else if (overrideEffect)
            {
                effectComponent.applyScale = true;
                effectComponent.effectIndex = RoR2.EffectIndex.Invalid;
                effectComponent.parentToReferencedTransform = parentToTransform;
                effectComponent.positionAtReferencedTransform = true;
                effectComponent.soundName = soundName;
            }

            CreateAndAddEffectDef(newEffect);
        }

        #region alloyThings
        /// <summary>
        /// Filled by CreateAndAddEffectDef and copied into the content pack by
        /// ContentPacks.LoadStaticContentAsync. The static initializer creates the list before any
        /// registration runs, so appending never meets a null list.
        /// </summary>
        public static System.Collections.Generic.List<RoR2.EffectDef> effectDefs = new System.Collections.Generic.List<RoR2.EffectDef>();
        #endregion
    }
}
