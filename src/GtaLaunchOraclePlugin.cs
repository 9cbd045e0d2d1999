/*
 * Registers a buildable hammer piece that renders as a glass orb with layered artwork inside, and
 * when used it plays an audio clip and shows a fading countdown to a configurable local date.
 * Awake binds config, loads embedded textures and starts the audio coroutine. Building and
 * registering the piece then waits for Jotunn's vanilla-prefab event, and if any texture fails to
 * load, none of this is set up. Announce stores a deadline in unscaled time, and OnGUI draws the
 * countdown until that deadline passes, fading it over ten seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace GtaLaunchOracle
{
    /// <summary>
    /// A BepInEx plugin that requires Jotunn to be loaded first; Unity calls Awake, OnGUI and
    /// OnDestroy on it as a MonoBehaviour.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class GtaLaunchOraclePlugin : BaseUnityPlugin
    {
        public const string ModGuid = "valsato.valheim.gtalaunchoracle";
        public const string ModName = "GTA Launch Oracle";
        public const string ModVersion = "1.1.9";
        public const string PieceName = "piece_nova_gta_oracle";
        /// <summary>
        /// Fallback used whenever the configured date does not parse exactly as yyyy-MM-dd.
        /// </summary>
        private const string DefaultLaunchDate = "2026-11-19";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, exposing
        /// the plugin to other types in the assembly.
        /// </summary>
        internal static GtaLaunchOraclePlugin Instance { get; private set; }

        private ConfigEntry<string> _launchDateLocal;
        private ConfigEntry<float> _soundVolume;
        private ConfigEntry<bool> _flipLogo;
        private ConfigEntry<float> _glassOpacity;

        private Texture2D _icon;
        private Texture2D _background;
        private Texture2D _logo;
        private Texture2D _logoShadow;
        private Texture2D _smoke;
        private AudioClip _useSoundClip;
        private AudioSource _audioSource;
        /// <summary>
        /// Unscaled-time deadline set by Announce; OnGUI draws nothing once the clock reaches it,
        /// and the default 0 means nothing shows before the first use.
        /// </summary>
        private float _messageEndsAt;
        /// <summary>
        /// Built lazily on the first visible OnGUI call because they copy GUI.skin, then kept, so
        /// later resolution changes do not rescale them.
        /// </summary>
        private GUIStyle _titleStyle;
        private GUIStyle _countdownStyle;

        private void Awake()
        {
            // Assigned first so the instance exists even when artwork loading aborts below.
            Instance = this;
            _launchDateLocal = Config.Bind(
                "Countdown",
                "LaunchDateLocal",
                DefaultLaunchDate,
                "Date in YYYY-MM-DD. The timer ends at midnight on this date in the player's desktop local time zone.");
            // Values outside 0..1 are clamped when Announce plays the clip.
            _soundVolume = Config.Bind("Audio", "UseSoundVolume", 1f, "Volume for the 10-second GTA audio clip, from 0 to 1.");
            _flipLogo = Config.Bind("Visual", "FlipLogoHorizontally", true, "Flip the GTA VI wordmark's UVs. If the lettering appears mirrored, change this value and restart Valheim.");
            // Clamped to 0..0.2 in BuildCrystalBall; at or below 0.001 the shell is not created at
            // all.
            _glassOpacity = Config.Bind("Visual", "GlassOpacity", 0.04f, "Opacity of the glass shell, 0 to 0.2 recommended. The interior art is rendered after the shell for visibility.");

            _icon = LoadPng("GtaLaunchOracle.Assets.gta_icon.png");
            _background = LoadPng("GtaLaunchOracle.Assets.gta_background_disc.png");
            _logo = LoadPng("GtaLaunchOracle.Assets.gta_logo_float.png");
            _logoShadow = LoadPng("GtaLaunchOracle.Assets.gta_logo_shadow.png");
            _smoke = LoadPng("GtaLaunchOracle.Assets.smoke_soft.png");
            // Every texture feeds the orb geometry, so one missing texture leaves the audio
            // source, clip and piece registration unset; Announce then returns before playing
            // anything.
            if (_icon == null || _background == null || _logo == null || _logoShadow == null || _smoke == null)
            {
                Logger.LogError("GTA Launch Oracle: an embedded artwork texture is missing. Registration aborted.");
                return;
            }
            // A 2D source (spatialBlend 0) on the plugin's own object, so the clip plays at the
            // same loudness wherever the player stands.
            _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;
            _audioSource.loop = false;
            _audioSource.spatialBlend = 0f;
            StartCoroutine(LoadUseSound());
            // Registration waits for this event, which fires once vanilla prefabs exist;
            // RegisterPiece unsubscribes itself when it runs.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
            Logger.LogInfo("GTA Launch Oracle " + ModVersion + " ready to register.");
        }

        /// <summary>
        /// Coroutine that loads an MP3 placed beside the plugin assembly through UnityWebRequest;
        /// on a missing file or request error it logs and leaves the clip null, which Announce
        /// treats as silent.
        /// </summary>
        private IEnumerator LoadUseSound()
        {
            string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            string path = Path.Combine(pluginDirectory, "gta-san-andreas-abertura-oficial.mp3");
            if (!File.Exists(path))
            {
                Logger.LogWarning("GTA Oracle audio missing: " + path);
                yield break;
            }

            // AbsoluteUri turns the local path into a file URI for UnityWebRequest; the using
            // block disposes the request once the clip has been extracted.
            using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                // Suspends the coroutine until the request finishes, without blocking Awake or the
                // game loop.
                yield return request.SendWebRequest();
                if (request.isNetworkError || request.isHttpError)
                {
                    Logger.LogWarning("GTA Oracle audio load failed: " + request.error);
                    yield break;
                }
                // GetContent can still yield null, so the success message is logged only for a
                // real clip.
                _useSoundClip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                if (_useSoundClip != null) Logger.LogInfo("GTA Oracle 10-second audio loaded.");
            }
        }

        /// <summary>
        /// Builds a Jotunn CustomPiece costing one Wood on the hammer's Furniture tab, hides any
        /// placeholder mesh, sets a box collider, attaches the orb visuals and the interaction
        /// component, then hands it to PieceManager. Any exception is logged and the piece is then
        /// not registered.
        /// </summary>
        private void RegisterPiece()
        {
            // Unsubscribing first keeps the piece from being built twice if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            try
            {
                // The sprite covers the whole icon texture with a centre pivot at 100 pixels per
                // unit.
                Sprite icon = Sprite.Create(_icon, new Rect(0, 0, _icon.width, _icon.height), new Vector2(0.5f, 0.5f), 100f);
                var pieceConfig = new PieceConfig
                {
                    Name = ModName,
                    Description = "A magical orb with GTA art floating inside. Press E for the release countdown.",
                    PieceTable = "Hammer",
                    Category = "Furniture",
                    Usage = new[] { PieceUsages.Decor, PieceUsages.Furniture },
                    Icon = icon,
                    AllowedInDungeons = true
                };
                pieceConfig.AddRequirement("Wood", 1, true);

                var piece = new CustomPiece(PieceName, true, pieceConfig);
                var root = piece.PiecePrefab;
                if (root == null) throw new InvalidOperationException("Jotunn did not make an oracle prefab.");

                // Any default mesh on the generated prefab is hidden so only the orb built below
                // is visible.
                MeshRenderer placeholder = root.GetComponent<MeshRenderer>();
                if (placeholder != null) placeholder.enabled = false;

                // Reuses an existing box collider or adds one; the 1.02m cube centred 0.5m up
                // encloses the 1.0m orb, which spans 0 to 1.0m high, with a 1cm margin per side,
                // and it is solid rather than a trigger.
                BoxCollider collider = root.GetComponent<BoxCollider>();
                if (collider == null) collider = root.AddComponent<BoxCollider>();
                collider.center = new Vector3(0f, 0.5f, 0f);
                collider.size = new Vector3(1.02f, 1.02f, 1.02f);
                collider.isTrigger = false;

                // With no graphics device, as in batch mode, no meshes, materials or particles are
                // made, but the collider and interaction component still are.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    BuildCrystalBall(root);

                root.AddComponent<CrystalBallInteraction>();
                // A false return is only logged; the catch below handles failures thrown while
                // building.
                if (!PieceManager.Instance.AddPiece(piece))
                    Logger.LogError("Jotunn rejected GTA Launch Oracle " + ModVersion + ".");
                else
                    Logger.LogInfo("Registered GTA Launch Oracle " + ModVersion + ": 1.0m crystal with cleaner floating logo and fixed countdown text.");
            }
            catch (Exception ex)
            {
                Logger.LogError("GTA Oracle prefab registration failed: " + ex);
            }
        }

        /// <summary>
        /// Tries each name through Shader.Find in order and returns the first supported match.
        /// Failing that, it scans every loaded material for a supported shader with any listed
        /// name, taking the first such material found rather than the first name. Returns null when
        /// nothing matches.
        /// </summary>
        private static Shader AvailableShader(params string[] names)
        {
            foreach (var name in names)
            {
                Shader s = Shader.Find(name);
                if (s != null && s.isSupported) return s;
            }
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material == null || material.shader == null || !material.shader.isSupported) continue;
                foreach (var name in names)
                    if (material.shader.name == name) return material.shader;
            }
            return null;
        }

        /// <summary>
        /// Builds an alpha-blended, non-depth-writing material by setting only the properties the
        /// shader declares, so one call serves Standard and the simpler fallbacks. With Standard,
        /// _Mode 3 is its Transparent mode. Because none of these layers write depth, the explicit
        /// render queue alone decides which draws over which.
        /// </summary>
        private static Material AlphaMaterial(string name, Shader shader, Texture texture, Color tint, int queue)
        {
            var material = new Material(shader);
            material.name = name;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3f);
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", 5); // SrcAlpha
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", 10); // OneMinusSrcAlpha
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", 2); // Back
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.9f);
            // Keywords match Standard's transparent mode; emission is switched off so nothing is
            // added on top of the tinted texture.
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = queue;
            return material;
        }

        /// <summary>
        /// Solid-colour material with a white texture so the colour alone shows; queue 2500 sits in
        /// the opaque range, before every alpha layer here (2910 and up), and depth writing stays
        /// on.
        /// </summary>
        private static Material OpaqueColour(string name, Shader shader, Color color)
        {
            var material = new Material(shader);
            material.name = name;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.65f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            material.renderQueue = 2500;
            return material;
        }

        /// <summary>
        /// Builds the orb under an origin 0.5m above the piece root: an optional glass sphere, a
        /// scene of back disc, logo shadow and logo stacked along local z, three rim arcs, a point
        /// light, and mist around the root. It throws when no transparent shader exists, and
        /// RegisterPiece catches that, so the piece is not registered. Queues rise from glass 2910
        /// to background 3020, shadow 3050, logo 3070 and smoke 3150, so each later layer draws
        /// over the earlier ones.
        /// </summary>
        private void BuildCrystalBall(GameObject root)
        {
            Shader opaqueShader = AvailableShader("Standard");
            Shader transparentShader = AvailableShader("Standard", "Unlit/Transparent", "Legacy Shaders/Transparent/Diffuse");
            Shader smokeShader = AvailableShader("Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Sprites/Default");
            if (transparentShader == null)
                throw new InvalidOperationException("No supported transparent material shader is available. Refusing pink/opaque fallback.");
            // The rims fall back to the transparent shader when Standard is unavailable;
            // OpaqueColour still gives them an opaque queue.
            if (opaqueShader == null) opaqueShader = transparentShader;
            Logger.LogInfo("Oracle shaders: glass=" + transparentShader.name
                + ", art=" + transparentShader.name
                + ", smoke=" + (smokeShader == null ? "unavailable" : smokeShader.name));
            GameObject origin = new GameObject("Oracle 1.0m crystal origin");
            origin.layer = root.layer;
            origin.transform.SetParent(root.transform, false);
            // The orb centre sits 0.50m above the piece origin.
            origin.transform.localPosition = new Vector3(0f, 0.5f, 0f);

            // A faintly tinted 1.0m glass shell, skipped when the configured opacity is near zero.
            float glassAlpha = Mathf.Clamp(_glassOpacity.Value, 0f, 0.2f);
            if (glassAlpha > 0.001f)
            {
                Material glassMaterial = AlphaMaterial("Very faint cyan crystal glass", transparentShader, Texture2D.whiteTexture, new Color(0.66f, 0.88f, 1f, glassAlpha), 2910);
                // Unity's default sphere primitive has a 0.5m radius, so scale one gives the 1.0m
                // shell that the rim arcs at about 0.5m outline.
                GameObject clearGlass = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                clearGlass.name = "Single transparent crystal surface";
                clearGlass.layer = root.layer;
                clearGlass.transform.SetParent(origin.transform, false);
                clearGlass.transform.localScale = Vector3.one;
                // The primitive's own sphere collider is disabled so only the root box collider
                // takes hits.
                Collider sphereCollider = clearGlass.GetComponent<Collider>();
                if (sphereCollider != null) sphereCollider.enabled = false;
                clearGlass.GetComponent<MeshRenderer>().sharedMaterial = glassMaterial;
            }
            GameObject sceneParent = new GameObject("GTA interior parallax scene");
            sceneParent.layer = root.layer;
            sceneParent.transform.SetParent(origin.transform, false);
            Material backgroundMaterial = AlphaMaterial("Interior GTA scenery", transparentShader, _background, new Color(0.9f, 0.95f, 1f, 1f), 3020);
            Material shadowMaterial = AlphaMaterial("Floating logo depth", transparentShader, _logoShadow, Color.white, 3050);
            Material logoMaterial = AlphaMaterial("Full resolution floating GTA VI logo", transparentShader, _logo, Color.white, 3070);
            // Back disc radius 0.39 sits at z -0.11, its rim dropping a further 0.03 to -0.14. The
            // shadow sits at 0.065, nudged 1cm left and 8mm down. The logo sits at 0.105, and its
            // bowed centre reaches about 0.122; the spacing along z gives the depth between
            // layers.
            GameObject scenery = MeshObject(sceneParent.transform, "Concave scenic circular back wall", BuildCircularDisk(0.39f, 96, 0.03f), backgroundMaterial, new Vector3(0f, 0f, -0.11f));
            // The shadow uses its own texture and slightly larger half-extents (0.31 by 0.238
            // against 0.305 by 0.232), with the same flip setting as the logo.
            GameObject logoShadow = MeshObject(sceneParent.transform, "Extruded wordmark shadow layer", BuildLogoMesh(_logoShadow, 0.31f, 0.238f, 140, 110, _flipLogo.Value), shadowMaterial, new Vector3(-0.01f, -0.008f, 0.065f));
            GameObject logo = MeshObject(sceneParent.transform, "Separate floating GTA VI wordmark", BuildLogoMesh(_logo, 0.305f, 0.232f, 140, 110, _flipLogo.Value), logoMaterial, new Vector3(0f, 0f, 0.105f));
            // The component sits on the logo but receives the scene pivot and all three layer
            // transforms, assigned here because it is added at runtime.
            CrystalInteriorFacing facing = logo.AddComponent<CrystalInteriorFacing>();
            facing.Pivot = sceneParent.transform;
            facing.Scenery = scenery.transform;
            facing.Logo = logo.transform;
            facing.LogoShadow = logoShadow.transform;
            Material rimMaterial = OpaqueColour("Prismatic crystal rim", opaqueShader, new Color(0.33f, 0.79f, 0.99f));
            Material rimGlint = OpaqueColour("Pale blue rim glint", opaqueShader, new Color(0.68f, 0.91f, 1f));
            // The full ring of radius 0.498 and tube 0.01 traces the outline. The glints cover 40
            // to 139 and 215 to 274 degrees at slightly different radii, and sit further along z
            // than the base ring.
            CreateArc(sceneParent.transform, "Glass crystal edge", 0.498f, 0.01f, rimMaterial, 0f, 360f, 0.010f);
            CreateArc(sceneParent.transform, "Glass edge upper glint", 0.502f, 0.016f, rimGlint, 40f, 139f, 0.018f);
            CreateArc(sceneParent.transform, "Glass edge lower glint", 0.498f, 0.007f, rimGlint, 215f, 274f, 0.014f);
            AddBlueLight(origin.transform);
            // Smoke is parented to the root, not the origin, so the 0.5 centre height is passed in
            // to put the emitter at the orb centre.
            AddSmoke(root.transform, smokeShader, 0.5f);
            Logger.LogInfo("Oracle geometry: 1.0m orb, interior disc r=.39 z=-.11; logo at z=.105; outer radius .50; logo flip=" + _flipLogo.Value);
        }

        /// <summary>
        /// Creates a child holding the mesh and material at the given local position with the
        /// parent's layer; both are assigned as shared references.
        /// </summary>
        private static GameObject MeshObject(Transform parent, string name, Mesh mesh, Material material, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Interior back wall as a triangle fan whose rim is pushed back by the curvature.
        /// UVs cover the full source image. Normals are recalculated after the rim is offset.
        /// </summary>
        private static Mesh BuildCircularDisk(float radius, int segments, float curvature)
        {
            // The centre plus segments+1 rim vertices: the last rim vertex repeats the first
            // angle, so the final fan triangle (0, segments, segments+1) closes without wrapping
            // the index. With 96 segments that is 98 vertices and 288 indices.
            Vector3[] vertices = new Vector3[segments + 2];
            Vector2[] uv = new Vector2[vertices.Length];
            int[] triangles = new int[segments * 3];
            vertices[0] = Vector3.zero; uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i <= segments; i++)
            {
                // The angle runs from 0 to exactly 2π in equal steps.
                float a = i * Mathf.PI * 2f / segments;
                float x = Mathf.Cos(a) * radius;
                float y = Mathf.Sin(a) * radius;
                // The centre stays at z 0 while the rim sits at -curvature, making a shallow cone
                // rather than a flat disc.
                vertices[i + 1] = new Vector3(x, y, -curvature);
                // This maps the disc onto the texture's inscribed circle: a rim point at x =
                // radius gives u = 1 and the centre gives (0.5, 0.5), so the image's square
                // corners are never shown.
                uv[i + 1] = new Vector2(0.5f + x / (radius * 2f), 0.5f + y / (radius * 2f));
                if (i < segments)
                {
                    int o = i * 3;
                    triangles[o] = 0; triangles[o + 1] = i + 1; triangles[o + 2] = i + 2;
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "Interior GTA background disc";
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Logo surface grid whose cells are kept only where the PNG's alpha is visible.</summary>
        private static Mesh BuildLogoMesh(Texture2D image, float halfWidth, float halfHeight, int columns, int rows, bool flipUV)
        {
            // At 140 by 110 cells this is 141 × 111 = 15,651 vertices, under the 65,535 limit of
            // Unity's default 16-bit index format; a finer grid past that would need a 32-bit
            // index format.
            int vertexCount = (columns + 1) * (rows + 1);
            Vector3[] vertices = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            List<int> triangles = new List<int>(columns * rows * 4);
            for (int y = 0; y <= rows; y++)
            {
                for (int x = 0; x <= columns; x++)
                {
                    float u = (float)x / columns, v = (float)y / rows;
                    int i = y * (columns + 1) + x;
                    // The grid spans ±halfWidth by ±halfHeight around the layer's origin.
                    float fx = (2f * u - 1f) * halfWidth, fy = (2f * v - 1f) * halfHeight;
                    // Very mild horizontal bow.
                    float fz = 0.017f * (1f - (fx / halfWidth) * (fx / halfWidth));
                    // The bow is 0.017 on the centre column and 0 at both side edges; for example,
                    // fx at half of halfWidth gives 0.017 × 0.75 ≈ 0.0128.
                    vertices[i] = new Vector3(fx, fy, fz);
                    // Flipping u mirrors only the art horizontally; the geometry is unchanged.
                    uv[i] = new Vector2(flipUV ? 1f - u : u, v);
                }
            }
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    int i = y * (columns + 1) + x;
                    int right = i + 1, top = i + columns + 1, diag = top + 1;
                    // The alpha test samples each cell's centre with the same flip as the UVs, so
                    // dropped cells line up with the clear parts of the drawn image.
                    float su = flipUV ? 1f - (x + .5f) / columns : (x + .5f) / columns;
                    float sv = (y + .5f) / rows;
                    // Cells under alpha 0.11 get no triangles, leaving holes. GetPixelBilinear
                    // needs the texture to stay CPU-readable, which LoadPng's LoadImage call keeps
                    // by default.
                    if (image.GetPixelBilinear(su, sv).a < 0.11f) continue;
                    // Two triangles per kept cell, wound the same way so their normals face the
                    // same side.
                    triangles.Add(i); triangles.Add(right); triangles.Add(top);
                    triangles.Add(right); triangles.Add(diag); triangles.Add(top);
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "GTA logo alpha-trimmed floating 3D surface";
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a partial torus from startDegrees to endDegrees in the xy plane, where radius is
        /// the ring's centre line and tube the cross-section radius. It is placed by depth along z.
        /// </summary>
        private static void CreateArc(Transform parent, string name, float radius, float tube, Material mat, float startDegrees, float endDegrees, float depth)
        {
            float span = endDegrees - startDegrees;
            // This gives about 128 segments per full circle with a minimum of 8. For example, 360°
            // gives 128, the 99° upper glint ceil(35.2) = 36, and the 59° lower glint ceil(20.98)
            // = 21.
            int ringSegments = Mathf.Max(8, Mathf.CeilToInt(128f * span / 360f)), crossSectionVertices = 9;
            // The tube has 8 sides, so each cross-section has 9 vertices; the ninth repeats the
            // first so the seam closes.
            Vector3[] vertices = new Vector3[(ringSegments + 1) * crossSectionVertices];
            Vector2[] uv = new Vector2[vertices.Length];
            // Each ring segment has 8 quads of 2 triangles, so 6 indices per quad.
            int[] triangles = new int[ringSegments * 8 * 6];
            for (int r = 0; r <= ringSegments; r++)
            {
                float centreAngle = (startDegrees + span * r / ringSegments) * Mathf.Deg2Rad;
                for (int t = 0; t <= 8; t++)
                {
                    float tubeAngle = Mathf.PI * 2f * t / 8;
                    // The cross-section circle lies in the plane of the ring radius and the z
                    // axis: cos moves the point in and out of the ring, and sin moves it along z.
                    float x = radius + tube * Mathf.Cos(tubeAngle);
                    int index = r * crossSectionVertices + t;
                    vertices[index] = new Vector3(x * Mathf.Cos(centreAngle), x * Mathf.Sin(centreAngle), tube * Mathf.Sin(tubeAngle));
                    uv[index] = new Vector2((float)r / ringSegments, t / 8f);
                }
            }
            int q = 0;
            for (int r = 0; r < ringSegments; r++) for (int t = 0; t < 8; t++)
            {
                // b is the same tube position one ring step on. Since t stops at 7, a + 1 reaches
                // at most the repeated ninth vertex, so no index leaves its cross-section.
                int a = r * crossSectionVertices + t, b = a + crossSectionVertices;
                triangles[q++] = a; triangles[q++] = b; triangles[q++] = a + 1;
                triangles[q++] = a + 1; triangles[q++] = b; triangles[q++] = b + 1;
            }
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            MeshObject(parent, name, mesh, mat, new Vector3(0f, 0f, depth));
        }

        /// <summary>
        /// Adds a dim, shadowless point light at the orb centre; its 1.1m range only just exceeds
        /// the 0.5m shell radius.
        /// </summary>
        private static void AddBlueLight(Transform parent)
        {
            GameObject lightGO = new GameObject("Subtle blue crystal light");
            lightGO.layer = parent.gameObject.layer;
            lightGO.transform.SetParent(parent, false);
            Light light = lightGO.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.38f, 0.73f, 1f);
            light.intensity = 0.10f;
            light.range = 1.1f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Sets up a looping particle system emitting from a thin outer band of a 0.52m sphere
        /// around the orb, drifting upward in local space and fading in and out over each
        /// particle's life. It logs a warning and adds nothing when no particle shader was found.
        /// </summary>
        private void AddSmoke(Transform parent, Shader shader, float centerY)
        {
            if (shader == null)
            {
                Logger.LogWarning("Oracle blue mist disabled: no supported particle shader.");
                return;
            }
            GameObject smokeGO = new GameObject("Feathered exterior blue mist");
            smokeGO.layer = parent.gameObject.layer;
            smokeGO.transform.SetParent(parent, false);
            ParticleSystem particles = smokeGO.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = true;
            // At 15 per second with at most 2.8s of life, about 42 particles are alive at once,
            // under the cap of 90.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.10f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.17f, 0.28f);
            // The start alpha of 0.22 is multiplied by the lifetime gradient, whose alpha peaks at
            // 0.34 a quarter of the way in, so visible alpha tops out near 0.075.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.52f, 0.80f, 1f, 0.22f));
            // Local simulation keeps the mist attached to the piece when its transform moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 90;
            main.gravityModifier = 0f;
            var emission = particles.emission;
            emission.rateOverTime = 15f;
            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.52f;
            shape.radiusThickness = 0.11f;
            shape.position = new Vector3(0f, centerY, 0f);
            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // An upward drift of 0.08 to 0.16 m/s is added to the random start speed, with gravity
            // off.
            velocity.y = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            var colour = particles.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(0.55f, 0.81f, 1f), 0f), new GradientColorKey(new Color(0.55f, 0.81f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.34f, 0.25f), new GradientAlphaKey(0.12f, 0.7f), new GradientAlphaKey(0f, 1f) });
            colour.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // maxParticleSize is a fraction of the screen, so up close each billboard is capped at
            // 7% of the view despite the 0.17 to 0.28m start size.
            renderer.maxParticleSize = 0.07f;
            renderer.sharedMaterial = AlphaMaterial("Soft edge blue smoke particle", shader, _smoke, Color.white, 3150);
            smokeGO.AddComponent<OracleSmokeStarter>();
        }

        /// <summary>
        /// Reads a manifest resource into memory and decodes it with LoadImage, which resizes the
        /// 2×2 placeholder to the image's size. It returns null for a missing resource, an
        /// undecodable image or any exception, and Awake treats that as fatal for registration.
        /// </summary>
        private Texture2D LoadPng(string resource)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) { Logger.LogError("Embedded oracle resource missing: " + resource); return null; }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!texture.LoadImage(ms.ToArray())) return null;
                        // Clamp keeps bilinear sampling at an edge from blending in the opposite
                        // side of the image.
                        texture.name = resource; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
                        return texture;
                    }
                }
            }
            catch (Exception ex) { Logger.LogError("Could not load embedded oracle artwork: " + ex); return null; }
        }

        /// <summary>
        /// Opens the ten-second display window even when no sound is available, then restarts the
        /// clip from the start; Stop cuts a one-shot still playing, so repeated uses do not stack.
        /// </summary>
        internal void Announce()
        {
            // Unscaled time keeps the window at ten real seconds when the game is paused or time
            // is scaled.
            _messageEndsAt = Time.unscaledTime + 10f;
            if (_audioSource == null || _useSoundClip == null) return;
            _audioSource.Stop();
            _audioSource.PlayOneShot(_useSoundClip, Mathf.Clamp01(_soundVolume.Value));
        }

        /// <summary>
        /// Parses the configured value strictly as yyyy-MM-dd with the invariant culture, falling
        /// back to the built-in default for anything else, such as slashes instead of dashes or an
        /// empty value.
        /// </summary>
        private DateTime GetLocalLaunchDate()
        {
            DateTime parsed;
            if (!DateTime.TryParseExact(_launchDateLocal.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                parsed = DateTime.ParseExact(DefaultLaunchDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Keeping only the date gives midnight, and the Unspecified kind lets ConvertTimeToUtc
            // read it as a wall-clock time in the zone it is given.
            return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Unspecified);
        }

        private static TimeSpan Remaining(DateTime localDate)
        {
            // Converting local midnight to UTC before subtracting keeps a clock change before the
            // date from skewing the result, which turns negative once the date passes.
            // ConvertTimeToUtc throws ArgumentException for a wall-clock time the local zone
            // skips, and plain local subtraction is used then.
            try { return TimeZoneInfo.ConvertTimeToUtc(localDate, TimeZoneInfo.Local) - DateTime.UtcNow; }
            catch (ArgumentException) { return localDate - DateTime.Now; }
        }

        /// <summary>
        /// Runs on every GUI event while the window is open, recomputing the countdown each time
        /// rather than caching it.
        /// </summary>
        private void OnGUI()
        {
            if (Time.unscaledTime >= _messageEndsAt) return;
            if (_titleStyle == null) InitStyles();
            TimeSpan left = Remaining(GetLocalLaunchDate());
            string countdown;
            if (left.TotalSeconds > 0)
            {
                // This rounds up, so zero shows only when time is really up. For example, 93,784.2
                // s left becomes 93,785, giving d 1, h 7,385 / 3,600 = 2, m 185 / 60 = 3 and s 5.
                long seconds = (long)Math.Ceiling(left.TotalSeconds);
                long d = seconds / 86400; long h = (seconds % 86400) / 3600; long m = (seconds % 3600) / 60; long s = seconds % 60;
                countdown = string.Format(CultureInfo.InvariantCulture, "{0} DAYS  {1:00} HOURS  {2:00} MINUTES  {3:00} SECONDS", d, h, m, s);
            }
            else countdown = "0 DAYS  00 HOURS  00 MINUTES  00 SECONDS";
            // Fades linearly from 1 to 0 across the window; for example, 2.5 s after Announce
            // gives 7.5 / 10 = 0.75.
            float opacity = Mathf.Clamp01((_messageEndsAt - Time.unscaledTime) / 10f);
            // The rows sit at 32% and 42% of screen height and span the full width, with the
            // styles centring the text.
            Outlined(new Rect(0f, Screen.height * 0.32f, Screen.width, 88f), "GTA VI RELEASE", _titleStyle, opacity);
            Outlined(new Rect(0f, Screen.height * 0.42f, Screen.width, 62f), countdown, _countdownStyle, opacity);
        }

        private void InitStyles()
        {
            // Fonts scale by screen height against 1080, clamped to 0.8..1.5. A 720 px screen
            // gives 0.8 and sizes 42 and 26, while 2160 px caps at 1.5 and gives 78 and 48.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.5f);
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(52f * scale), fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Overflow,
                normal = { textColor = new Color(1f, 0.69f, 0.13f, 1f) }
            };
            // Starts from the title style, so alignment, bold and overflow clipping carry over
            // while only size and colour are set.
            _countdownStyle = new GUIStyle(_titleStyle)
            {
                fontSize = Mathf.RoundToInt(32f * scale),
                normal = { textColor = Color.white }
            };
        }

        /// <summary>
        /// Draws the text eight times in black, offset 3 px in every direction, then once on top in
        /// the style's colour. Both passes use the fade opacity, with the outline at 96% of it.
        /// </summary>
        private static void Outlined(Rect rect, string value, GUIStyle style, float opacity)
        {
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, opacity * 0.96f);
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) if (x != 0 || y != 0)
                    GUI.Label(new Rect(rect.x + x * 3, rect.y + y * 3, rect.width, rect.height), value, style);
            GUI.color = new Color(style.normal.textColor.r, style.normal.textColor.g, style.normal.textColor.b, opacity);
            GUI.Label(rect, value, style);
            // Restores GUI.color so later GUI drawing is not tinted or faded.
            GUI.color = previous;
        }

        /// <summary>
        /// Removes the handler in case prefabs never became available, and clears Instance only
        /// when it still refers to this plugin.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            if (Instance == this) Instance = null;
        }
    }
}
