/*
 * Runs a cosmetic lightning storm attached to a ship: a continuous particle effect at the mast
 * plus periodic bolts that hit the ship or the water nearby, each with a brief point light and
 * delayed thunder. Create builds an inactive holder under the ship, and Initialize gathers
 * colliders, cloned unlit materials and thunder clips, throwing if any native asset is absent.
 * OnEnable spawns the particle effect and schedules the first strike. Update then fires Strike
 * every three to six seconds and drives the flash and thunder timers. OnDisable clears per-enable
 * state, and OnDestroy frees the materials and shader reference.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LanbeNor
{
    internal sealed class SailingStorm : MonoBehaviour
    {
        /// <summary>
        /// One generator shared by strike timing, target choice, bolt jitter and clip selection.
        /// </summary>
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Bolt vertex buffer reused by every strike; 19 points make 18 segments over the 45-unit
        /// height, so each segment rises 2.5 units.
        /// </summary>
        private readonly Vector3[] points = new Vector3[19];
        /// <summary>
        /// Enabled, non-trigger colliders on the ship's own rigidbody; these are the raycast
        /// targets and set the height rays start from.
        /// </summary>
        private Collider[] shipColliders;
        private MeshCollider[] hull;
        private Collider[] mast;
        private LineRenderer bolt;
        private Material boltMaterial;
        private Material thorMaterial;
        private SoftReferenceableAssets.SoftReference<Shader> particleShaderReference;
        /// <summary>
        /// Records that Load was called, so Release is paired with it exactly once.
        /// </summary>
        private bool particleShaderLoaded;
        private ParticleSystem thorLightningTemplate;
        private ParticleSystem thorLightning;
        /// <summary>
        /// Effect position in this object's local space, computed once so it moves with the ship.
        /// </summary>
        private Vector3 lightningAnchor;
        private Light flash;
        private AudioSource thunder;
        private AudioClip[] thunderClips;
        private WaterVolume previousWater;
        /// <summary>
        /// Time.time stamps; zero in flashUntil and thunderAt means nothing is pending.
        /// </summary>
        private float nextStrike, flashUntil, thunderAt;

        internal static SailingStorm Create(Ship ship)
        {
            var holder = new GameObject("Sysaro sailing storm");
            // The holder stays inactive so OnEnable cannot run before Initialize has filled the
            // template and materials; the caller must activate it.
            holder.SetActive(false);
            holder.transform.SetParent(ship.transform, false);
            var storm = holder.AddComponent<SailingStorm>();
            // On failure, cloned materials and the shader reference are released and the holder
            // destroyed before rethrowing, so no half-built storm stays on the ship.
            try { storm.Initialize(ship); } catch { storm.ReleaseMaterials(); UnityEngine.Object.Destroy(holder); throw; }
            return storm;
        }

        private void Initialize(Ship ship)
        {
            var body = ship.GetComponent<Rigidbody>();
            shipColliders = ship.GetComponentsInChildren<Collider>()
                .Where(collider => collider.enabled && !collider.isTrigger && collider.attachedRigidbody == body)
                .ToArray();
            // The hull is only the mesh colliders with these exact names among the solid ship
            // colliders.
            hull = shipColliders.OfType<MeshCollider>().Where(collider => new[] { "hullcullider", "front_collider", "aft_collider" }.Contains(collider.name)).ToArray();
            mast = ship.m_mastObject.GetComponentsInChildren<Collider>().Where(collider => shipColliders.Contains(collider)).ToArray();
            // Convexity is required because MeshCollider.ClosestPoint, used by NearbyStrike, works
            // only on convex meshes.
            if (hull.Length == 0 || hull.Any(collider => !collider.convex)) throw new InvalidOperationException("Native convex ship hull unavailable for sailing lightning.");

            var vanillaBolt = ZNetScene.instance.GetPrefab("lightningAOE").transform.Find("Lighting").GetComponent<ParticleSystemRenderer>().sharedMaterial;
            particleShaderReference = Jotunn.Managers.AssetManager.Instance.GetSoftReference<Shader>("Particle Standard Unlit");
            Shader unlit = null;
            // The flag is set right after Load, so ReleaseMaterials still calls Release if the
            // asset is null and the next line throws.
            if (particleShaderReference.IsValid) { particleShaderReference.Load(); particleShaderLoaded = true; unlit = particleShaderReference.Asset; }
            if (unlit == null) throw new InvalidOperationException("Native unlit particle shader unavailable for sailing lightning.");
            boltMaterial = LightningMaterial(vanillaBolt, unlit);
            bolt = CreateLine("Nearby lightning", boltMaterial, 0.16f);
            bolt.enabled = false;

            var flashObject = new GameObject("Local storm flash");
            flashObject.transform.SetParent(transform, false);
            flash = flashObject.AddComponent<Light>();
            flash.type = LightType.Point; flash.color = new Color(0.65f, 0.8f, 1f); flash.range = 40f; flash.shadows = LightShadows.None; flash.enabled = false;
            var thunders = Resources.FindObjectsOfTypeAll<Thunder>();
            // Takes the first Thunder whose prefab has a "Particle System" child carrying a
            // ParticleSystem.
            thorLightningTemplate = thunders.Where(source => source.m_thorPrefab != null).Select(source => source.m_thorPrefab.transform.Find("Particle System")).Where(child => child != null).Select(child => child.GetComponent<ParticleSystem>()).FirstOrDefault(particles => particles != null);
            if (thorLightningTemplate == null) throw new InvalidOperationException("Native Thor lightning unavailable for sailing storm.");
            var particleRenderer = thorLightningTemplate.GetComponent<ParticleSystemRenderer>();
            var materials = particleRenderer.sharedMaterials;
            // When the renderer has two material slots the second, the trail slot, is used;
            // otherwise the main material.
            thorMaterial = LightningMaterial(materials.Length > 1 ? materials[1] : particleRenderer.sharedMaterial, unlit);
            // The anchor keeps the mast object's horizontal position but is raised to at least the
            // lowest mast collider point, or the float collider's top without mast colliders; a
            // mast origin at y 0.5 with colliders starting at 2.0 gives y 2.0.
            var mastTop = ship.m_mastObject.transform.position; mastTop.y = Mathf.Max(mastTop.y, mast.Length > 0 ? mast.Min(collider => collider.bounds.min.y) : ship.m_floatCollider.bounds.max.y);
            lightningAnchor = transform.InverseTransformPoint(mastTop);

            var thunderEffect = thunders.SelectMany(source => source.m_thunderEffect.m_effectPrefabs).Select(effect => effect.m_prefab).FirstOrDefault(prefab => prefab != null && prefab.name == "sfx_thunder");
            if (thunderEffect == null) throw new InvalidOperationException("Native thunder audio unavailable for sailing storm.");
            // Clips from all ZSFX children, inactive included, with nulls and duplicates removed
            // so each clip is equally likely.
            thunderClips = thunderEffect.GetComponentsInChildren<ZSFX>(true).SelectMany(sound => sound.m_audioClips).Where(clip => clip != null).Distinct().ToArray();
            if (thunderClips.Length == 0) throw new InvalidOperationException("Native thunder audio has no clips.");
            var sound = new GameObject("Local storm thunder"); sound.transform.SetParent(transform, false);
            // Fully 3D sound with linear falloff from 12 to 120 units and no pitch shift from
            // movement.
            thunder = sound.AddComponent<AudioSource>(); thunder.playOnAwake = false; thunder.loop = false; thunder.spatialBlend = 1f; thunder.rolloffMode = AudioRolloffMode.Linear; thunder.minDistance = 12f; thunder.maxDistance = 120f; thunder.volume = 0.5f; thunder.dopplerLevel = 0f;
            if (AudioMan.instance != null) thunder.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
        }

        /// <summary>
        /// Builds a local-space line so positions written by Strike follow the ship; its point
        /// count is fixed to the buffer length.
        /// </summary>
        private LineRenderer CreateLine(string name, Material material, float lineWidth)
        {
            var holder = new GameObject(name); holder.transform.SetParent(transform, false); var line = holder.AddComponent<LineRenderer>();
            line.sharedMaterial = material; line.useWorldSpace = false; line.alignment = LineAlignment.View; line.textureMode = LineTextureMode.Stretch; line.positionCount = points.Length; line.startWidth = line.endWidth = lineWidth; line.endColor = line.startColor = new Color(0.75f, 0.9f, 1f, 0.9f); line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; return line;
        }

        private static Material LightningMaterial(Material source, Shader shader)
        {
            // The copy keeps the source's texture, tiling and color, but gets the new shader with
            // its keywords cleared.
            var material = new Material(source);
            material.name = "Sysaro sailing " + source.name;
            material.shader = shader;
            material.shaderKeywords = Array.Empty<string>();
            material.mainTexture = source.mainTexture;
            material.mainTextureScale = source.mainTextureScale;
            material.mainTextureOffset = source.mainTextureOffset;
            material.SetColor("_Color", source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white);
            // The following values force a transparent, blended, unlit setup with depth writes,
            // culling, emission, distortion, soft particles and camera fading off.
            material.SetFloat("_Mode", 2f);
            material.SetFloat("_ColorMode", 0f);
            material.SetFloat("_SrcBlend", 5f);
            material.SetFloat("_DstBlend", 10f);
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.SetFloat("_LightingEnabled", 0f);
            material.SetFloat("_EmissionEnabled", 0f);
            material.SetFloat("_DistortionEnabled", 0f);
            material.SetFloat("_SoftParticlesEnabled", 0f);
            material.SetFloat("_CameraFadingEnabled", 0f);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.SetShaderPassEnabled("ShadowCaster", false);
            material.SetShaderPassEnabled("GrabPass", false);
            material.SetShaderPassEnabled("Always", false);
            // Restored last so the clone draws in the source's queue rather than the new shader's.
            material.renderQueue = source.renderQueue;
            return material;
        }

        private void OnEnable()
        {
            // A fresh instance per enable, destroyed in OnDisable; the template itself is never
            // changed.
            thorLightning = Instantiate(thorLightningTemplate, transform, false);
            thorLightning.name = "Thor sailing lightning";
            var renderer = thorLightning.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = renderer.trailMaterial = thorMaterial;
            thorLightning.transform.localPosition = lightningAnchor;
            thorLightning.Play(true);
            // First strike 0.8 seconds after enabling; timers are cleared so a stale flash or
            // thunder cannot fire.
            nextStrike = Time.time + 0.8f;
            flashUntil = thunderAt = 0f;
        }

        private void Update()
        {
            float now = Time.time;
            // The next strike is scheduled before Strike runs, so an exception still advances the
            // timer; intervals are uniform between 3 and 6 seconds.
            if (now >= nextStrike) { nextStrike = now + 3f + (float)random.NextDouble() * 3f; Strike(); }
            bool visible = now < flashUntil;
            bolt.enabled = flash.enabled = visible;
            // Intensity falls linearly from 3 to 0 over the 0.16-second window; 0.08 seconds left
            // gives 1.5.
            if (visible) flash.intensity = 3f * Mathf.Clamp01((flashUntil - now) / 0.16f);
            // Reset to zero first so each queued thunder plays once.
            if (thunderAt > 0f && now >= thunderAt) { thunderAt = 0f; thunder.clip = thunderClips[random.Next(thunderClips.Length)]; thunder.Play(); }
        }

        private Vector3 ShipStrike()
        {
            // Use the world-space collision bounds. Ship part transform origins
            // are frequently near the waterline, even when the actual mast
            // collider extends far above it.
            var target = (mast.Length > 0 && random.NextDouble() < 0.5
                ? mast.OrderByDescending(collider => collider.bounds.max.y).First()
                : hull.FirstOrDefault(collider => collider.name == "hullcullider") ?? hull[0]).bounds;
            // Rays start one unit above the highest ship collider, so every ship surface lies
            // below the origin.
            var above = target.center; above.y = shipColliders.Max(collider => collider.bounds.max.y) + 1f;
            var ray = new Ray(above, Vector3.down);
            float distance = float.PositiveInfinity; Vector3 point = target.center;
            // The nearest hit among all ship colliders within 100 units wins, so a deck or sail
            // above the target is struck first.
            foreach (var collider in shipColliders) if (collider.Raycast(ray, out var hit, 100f) && hit.distance < distance) { distance = hit.distance; point = hit.point; }
            if (float.IsPositiveInfinity(distance)) throw new InvalidOperationException("Could not locate a ship surface for cosmetic lightning.");
            return point;
        }

        private Vector3 NearbyStrike()
        {
            // Combined bounds of every hull collider.
            var bounds = hull[0].bounds; foreach (var collider in hull.Skip(1)) bounds.Encapsulate(collider.bounds);
            // A point on a random horizontal heading, the half-diagonal plus 16 units from the
            // center; extents of (3, 4, 12) give a 13-unit half-diagonal and a 29-unit distance.
            float angle = (float)random.NextDouble() * Mathf.PI * 2f; var outward = bounds.center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (bounds.extents.magnitude + 16f);
            var shipPoint = hull.Select(collider => collider.ClosestPoint(outward)).OrderBy(point => (point - outward).sqrMagnitude).First();
            var direction = (outward - shipPoint).normalized;
            // Exact hull distance varies with the ship's position and bow
            // angle. Sample along the chosen hull normal instead of assuming a
            // fixed entry radius from the ellipsoid's longest axis.
            float near = 0f, far = (outward - shipPoint).magnitude, radius = 5f + (float)random.NextDouble() * 10f;
            // Bisects the distance along the outward direction until the ground-or-water point
            // lies 5 to 15 units from the hull; with radius 12 measuring 17 units, far becomes 12
            // and radius 6.
            for (int iteration = 0; iteration < 16; iteration++)
            {
                var candidate = shipPoint + direction * radius;
                candidate.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(candidate), Floating.GetWaterLevel(candidate, ref previousWater));
                float shipDistance = hull.Min(collider => Vector3.Distance(candidate, collider.ClosestPoint(candidate)));
                if (shipDistance >= 5f && shipDistance <= 15f) return candidate;
                if (shipDistance < 5f) near = radius; else far = radius;
                radius = (near + far) * 0.5f;
            }
            // After 16 unsuccessful tries, strikes the ship instead.
            return ShipStrike();
        }

        private void Strike()
        {
            // One strike in five hits the ship; the target is made local so bolt, flash and sound
            // follow the ship.
            var target = transform.InverseTransformPoint(random.NextDouble() < 0.2 ? ShipStrike() : NearbyStrike());
            // Points rise evenly 45 units; inner points are jittered up to 2.5 units sideways,
            // endpoints never, so the bolt touches the target exactly.
            for (int i = 0; i < points.Length; i++) { float progress = i / (float)(points.Length - 1); var jitter = i == 0 || i == points.Length - 1 ? Vector3.zero : new Vector3((float)random.NextDouble() - .5f, 0f, (float)random.NextDouble() - .5f) * 5f; points[i] = target + Vector3.up * (45f * progress) + jitter; }
            bolt.SetPositions(points); flash.transform.localPosition = target + Vector3.up * 8f; thunder.transform.localPosition = target;
            // The flash lasts 0.16 seconds and thunder follows at 0.2 seconds.
            flashUntil = Time.time + 0.16f; thunderAt = Time.time + 0.2f;
        }

        /// <summary>
        /// The instance is hidden at once because Destroy only takes effect later; template and
        /// materials remain for the next enable.
        /// </summary>
        private void OnDisable() { if (thorLightning != null) { thorLightning.gameObject.SetActive(false); UnityEngine.Object.Destroy(thorLightning.gameObject); thorLightning = null; } if (thunder != null) thunder.Stop(); if (bolt != null) bolt.enabled = false; if (flash != null) flash.enabled = false; flashUntil = thunderAt = 0f; }
        /// <summary>
        /// Materials are freed only on destroy, since re-enabling reuses them.
        /// </summary>
        private void OnDestroy() { ReleaseMaterials(); }
        /// <summary>
        /// Nulling fields and clearing the flag let this run twice, from Create's failure path and
        /// OnDestroy.
        /// </summary>
        private void ReleaseMaterials() { if (boltMaterial != null) { UnityEngine.Object.Destroy(boltMaterial); boltMaterial = null; } if (thorMaterial != null) { UnityEngine.Object.Destroy(thorMaterial); thorMaterial = null; } if (particleShaderLoaded) { particleShaderReference.Release(); particleShaderLoaded = false; } }
    }
}
