/*
 * Registers a set of bell building pieces and a bell controller piece for the Valheim hammer
 * through Jotunn, all built from prefabs, sounds and icons in an asset bundle embedded in the
 * assembly. Awake loads the bundle and binds the configuration, then waits for Jotunn's prefab
 * registration event. That event starts a coroutine which waits for the game's network scene,
 * registers every bell, and registers the controller last. Each bell prefab is fitted in place
 * with networking, piece, wear, sound, rope and interaction components, then handed to the piece
 * manager with a recipe parsed from config. PlayerEntryTracker separately reports when a known
 * player crosses into a fixed radius.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CalveRa
{
    /// <summary>
    /// BepInEx loads this plugin only after Jotunn because of the dependency attribute. Config
    /// entries are read once, during registration, so changing them needs a restart, as their
    /// descriptions say.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class CalveRaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "CalveRa";
        public const string PluginName = "CalveRa";
        public const string PluginVersion = "1.0.0";
        private const string SmallChurchBellPrefabName = "M_Church_Bell_2m";
        private const string SmallChurchBellClipAssetName =
            "Assets/CalveRa/Models/Ding Dong bell/Churchbell4_Three_Strikes_Extended_Decay.ogg";
        private const string MediumChurchBellPrefabName = "M_Church_Bell_4m";
        private const string MediumChurchBellClipAssetName =
            "Hells_Bell_4m_Three_Strikes.ogg";
        private const string LargeChurchBellPrefabName = "M_Church_Bell_6m";
        private const string LargeChurchBellClipAssetName =
            "Assets/CalveRa/Models/Church Bell/model2/" +
            "Churchbell3_Three_Strikes.ogg";
        private const string GreatBellPrefabName = "M_Great_Bell";
        private const string DoorBellPrefabName = "M_Door_Bell";
        private const string ControllerPrefabName = "M_Controler";
        private const string ControllerClickAssetName =
            "Assets/CalveRa/Sound/button.ogg";
        private const string ChurchBellSoundPrefabName = "sfx_Hells_Bell";
        private const string GreatBellSoundPrefabName = "sfx_Great_Bell";
        /// <summary>
        /// Passed as the audioStartFrame argument of BellStrikePreview.Configure for the Great
        /// Bell. The Door Bell passes DoorBellAudioStartFrame and the church bells pass 1.
        /// </summary>
        private const int GreatBellImpactFrame = 48;
        private const int DoorBellAudioStartFrame = 1;
        /// <summary>
        /// Kept for the plugin's lifetime because every registration step loads assets from it; it
        /// is released in OnDestroy.
        /// </summary>
        private AssetBundle bundle;
        private ConfigEntry<bool> smallChurchBellEnabledInHammer;
        private ConfigEntry<bool> mediumChurchBellEnabledInHammer;
        private ConfigEntry<bool> largeChurchBellEnabledInHammer;
        private ConfigEntry<bool> greatBellEnabledInHammer;
        private ConfigEntry<bool> doorBellEnabledInHammer;
        /// <summary>
        /// Trimmed value of CustomHammerTab, or PluginName when that value is blank; it is the
        /// default tab for every piece.
        /// </summary>
        private string hammerTab;
        private ConfigEntry<bool> playerDetection;
        private ConfigEntry<bool> linkControllers;
        private ConfigEntry<float> linkRange;
        private ConfigEntry<float> detectionRange;
        private ConfigEntry<float> controllerLinkRange;
        /// <summary>
        /// Set by the first OnPrefabsRegistered call, so the coroutine, and with it each piece, is
        /// registered at most once even if the event is raised again.
        /// </summary>
        private bool registrationStarted;

        private void Awake()
        {
            bundle = LoadEmbeddedBundle();
            // When the resource is absent or Unity cannot read it, Awake stops here: no config is
            // bound and no handler is subscribed, so nothing is ever registered.
            if (!bundle)
            {
                Logger.LogError("Could not load the embedded bells bundle.");
                return;
            }

            smallChurchBellEnabledInHammer = Config.Bind(
                "Pieces",
                SmallChurchBellPrefabName,
                true,
                "Show the 2 m Church Bell in the hammer menu. Restart Valheim to apply. Existing bells stay registered. Local setting.");
            mediumChurchBellEnabledInHammer = Config.Bind(
                "Pieces",
                MediumChurchBellPrefabName,
                true,
                "Show the church bell in the hammer menu. Restart Valheim to apply. Existing bells stay registered. Local setting.");
            largeChurchBellEnabledInHammer = Config.Bind(
                "Pieces",
                LargeChurchBellPrefabName,
                true,
                "Show the 6 m Church Bell in the hammer menu. Restart Valheim to apply. Existing bells stay registered. Local setting.");
            greatBellEnabledInHammer = Config.Bind(
                "Pieces",
                GreatBellPrefabName,
                true,
                "Show the Great Bell in the hammer menu. Restart Valheim to apply. Existing bells stay registered. Local setting.");
            doorBellEnabledInHammer = Config.Bind(
                "Pieces",
                DoorBellPrefabName,
                true,
                "Show the Door Bell in the hammer menu. Restart Valheim to apply. Existing bells stay registered. Local setting.");
            hammerTab = Config.Bind(
                "Categories",
                "CustomHammerTab",
                PluginName,
                "Hammer tab for CalveRa pieces. Restart Valheim to apply.")
                .Value.Trim();
            // Example: a configured value of three spaces trims to empty and falls back to
            // "CalveRa".
            if (string.IsNullOrWhiteSpace(hammerTab)) hammerTab = PluginName;
            // Registers the tab name with Jotunn so pieces can name it as their Category.
            PieceManager.Instance.AddPieceCategory(hammerTab);
            playerDetection = Config.Bind(
                "Controller",
                "PlayerDetection",
                true,
                "Ring a linked bell group once when a player enters the detection range of a controller.");
            linkControllers = Config.Bind(
                "Controller",
                "LinkNearbyControllers",
                false,
                "Let nearby controllers operate one shared group of bells.");
            linkRange = Config.Bind(
                "Controller",
                "LinkRange",
                15f,
                new ConfigDescription("Maximum distance in metres between a bell and a controller.",
                    new AcceptableValueRange<float>(1f, 50f)));
            detectionRange = Config.Bind(
                "Controller",
                "PlayerDetectionRange",
                25f,
                new ConfigDescription("Player detection radius in metres around each controller.",
                    new AcceptableValueRange<float>(1f, 150f)));
            // The default comes from LinkRange at bind time, so it only matters when this entry is
            // not yet in the config file; an existing value is kept as it is.
            controllerLinkRange = Config.Bind(
                "Controller",
                "ControllerLinkRange",
                linkRange.Value,
                new ConfigDescription("Maximum distance in metres between controllers when linking is enabled.",
                    new AcceptableValueRange<float>(1f, 150f)));
            // Registration is deferred to this event. The handler is removed again in OnDestroy.
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
        }

        private void OnPrefabsRegistered()
        {
            if (registrationStarted) return;
            registrationStarted = true;
            StartCoroutine(RegisterWhenSceneIsReady());
        }

        private IEnumerator RegisterWhenSceneIsReady()
        {
            while (!ZNetScene.instance) yield return null;
            // The loop above yields one frame at a time until ZNetScene exists, because
            // RegisterBell and BuildSoundEffect read the iron grate and sound prefabs from it.
            // Each tuple is an item prefab ID and amount for that bell's default recipe.
            RegisterBell(LargeChurchBellPrefabName, "6 m Church Bell",
                ChurchBellSoundPrefabName, largeChurchBellEnabledInHammer.Value,
                1,
                LargeChurchBellClipAssetName, true,
                ("Bronze", 15), ("Tin", 10));
            RegisterBell(MediumChurchBellPrefabName, "4 m Church Bell",
                ChurchBellSoundPrefabName, mediumChurchBellEnabledInHammer.Value,
                1,
                MediumChurchBellClipAssetName, true, ("Iron", 10), ("Copper", 5));
            RegisterBell(SmallChurchBellPrefabName, "2 m Church Bell",
                ChurchBellSoundPrefabName, smallChurchBellEnabledInHammer.Value,
                1,
                SmallChurchBellClipAssetName, true,
                ("Silver", 10), ("Iron", 5));
            // The Door Bell reuses the church bell sound template but has no rope, so it is struck
            // directly and never gets a controller link.
            RegisterBell(DoorBellPrefabName, "Door Bell",
                ChurchBellSoundPrefabName, doorBellEnabledInHammer.Value,
                DoorBellAudioStartFrame,
                "M_Door_Bell.ogg", false, ("Tin", 2));
            RegisterBell(GreatBellPrefabName, "Great Bell", GreatBellSoundPrefabName,
                greatBellEnabledInHammer.Value, GreatBellImpactFrame,
                "Assets/CalveRa/Models/Great Bell/sounffx/Great_Bell.ogg",
                false, ("RoundLog", 10), ("Copper", 20), ("Wood", 10));
            // Runs after all bells. If the bundle lacks the controller prefab, the bells stay
            // registered and can still be rung by hand.
            RegisterController();
        }

        private void OnDestroy()
        {
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            ReleaseBundle();
        }

        private void ReleaseBundle()
        {
            if (bundle)
            {
                // Unload(false) frees the bundle data but keeps assets already loaded from it, so
                // the registered prefabs stay usable.
                bundle.Unload(false);
                bundle = null;
            }
        }

        private static AssetBundle LoadEmbeddedBundle()
        {
            Assembly assembly = typeof(CalveRaPlugin).Assembly;
            using Stream stream = assembly.GetManifestResourceStream("CalveRa.bells");
            // A missing resource yields null, which Awake treats as a failed load.
            if (stream == null) return null;
            using MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            // LoadFromMemory takes a byte array, so the whole resource stream is copied into
            // memory first.
            return AssetBundle.LoadFromMemory(memory.ToArray());
        }

        /// <summary>
        /// Fits one bell prefab from the bundle in place and registers it as a hammer piece. It
        /// needs the prefab, an Animation on the prefab root with a clip, and the strike audio
        /// clip. If any of these is missing, it logs which ones were found and registers nothing.
        /// The root animation is kept but disabled and not played automatically; its clip goes to
        /// BellStrikePreview together with the strike AudioSource and audioStartFrame. useRope
        /// selects the rope setup, the controller link and the interaction prompt.
        /// </summary>
        private void RegisterBell(
            string prefabName,
            string displayName,
            string soundPrefabName,
            bool enabled,
            int audioStartFrame,
            string clipAssetName,
            bool useRope,
            params (string Id, int Amount)[] requirements)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(prefabName);
            Animation animation = prefab ? prefab.GetComponent<Animation>() : null;
            AudioClip clip = bundle.LoadAsset<AudioClip>(clipAssetName);
            if (!prefab || !animation || !animation.clip || !clip)
            {
                Logger.LogError(
                    $"Could not register {prefabName}. Prefab found: {(bool)prefab}. Root animation clip found: {animation && animation.clip}. Audio clip {clipAssetName} found: {(bool)clip}.");
                return;
            }

            AudioSource template = FindAudioTemplate(soundPrefabName);
            // If the Great Bell template is also missing, template stays null and AddStrikeSource
            // uses its built-in defaults.
            if (!template && soundPrefabName != GreatBellSoundPrefabName)
            {
                // Fall back to the Great Bell sound template.
                template = FindAudioTemplate(GreatBellSoundPrefabName);
            }
            AnimationClip bellClip = animation.clip;
            animation.playAutomatically = false;
            animation.enabled = false;
            AudioSource strikeSound = AddStrikeSource(
                prefab, template, clip);

            // NameToLayer returns -1 for an unknown layer, and the prefab then keeps its own
            // layers.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
            {
                foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.layer = pieceLayer;
                }
            }

            // Loads the clip's sample data at registration rather than on first play.
            clip.LoadAudioData();

            ZNetView view = prefab.GetComponent<ZNetView>() ??
                prefab.AddComponent<ZNetView>();
            // A persistent view lets placed bells be saved with the world. The initial scale is
            // synced, and the ZSyncTransform below syncs only scale, leaving position, rotation
            // and velocity unsynced.
            view.m_persistent = true;
            view.m_syncInitialScale = true;
            ZSyncTransform scaleSync = prefab.GetComponent<ZSyncTransform>() ??
                prefab.AddComponent<ZSyncTransform>();
            scaleSync.m_syncPosition = false;
            scaleSync.m_syncRotation = false;
            scaleSync.m_syncScale = true;
            scaleSync.m_syncBodyVelocity = false;
            scaleSync.m_characterParentSync = false;

            // The iron grate's place and destroy effects are borrowed when they exist and are
            // non-empty. Otherwise BuildSoundEffect builds a one-sound fallback.
            GameObject grate = ZNetScene.instance.GetPrefab("iron_grate") ??
                PrefabManager.Instance.GetPrefab("iron_grate");
            Piece gratePiece = grate ? grate.GetComponent<Piece>() : null;
            WearNTear grateWear = grate ? grate.GetComponent<WearNTear>() : null;
            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_name = displayName;
            piece.m_description = useRope
                ? "Pull the rope to ring the bell three times."
                : "Interact with the bell to strike it.";
            piece.m_groundOnly = false;
            // Assigned even when the sprite is absent, in which case the icon is null; the
            // controller, by contrast, only sets an icon it finds.
            piece.m_icon = bundle.LoadAsset<Sprite>(
                $"Assets/CalveRa Icons/{prefabName}.png");
            piece.m_placeEffect = gratePiece?.m_placeEffect != null &&
                gratePiece.m_placeEffect.m_effectPrefabs?.Length > 0
                ? gratePiece.m_placeEffect
                : BuildSoundEffect("sfx_build_hammer_metal");
            WearNTear wear = prefab.GetComponent<WearNTear>() ??
                prefab.AddComponent<WearNTear>();
            // All bells get the same fixed health, and roof wear is disabled for them.
            wear.m_health = 1000f;
            wear.m_noRoofWear = true;
            wear.m_destroyedEffect = grateWear?.m_destroyedEffect != null &&
                grateWear.m_destroyedEffect.m_effectPrefabs?.Length > 0
                ? grateWear.m_destroyedEffect
                : BuildSoundEffect("sfx_metal_blocked");

            // Only rope bells get the automatic rope length. The Rope child is looked up again
            // below for the controller link.
            if (useRope) ConfigureChurchBellRope(prefab);

            // The bell rings through BellStrikePreview, by hand or from a controller.
            BellStrikePreview preview = prefab.AddComponent<BellStrikePreview>();
            // The collider actions and the controller link added below both reference this one
            // preview.
            preview.Configure(bellClip, strikeSound, audioStartFrame);

            // Only rope bells can be rung by a controller.
            if (useRope)
            {
                Transform rope = Array.Find(
                    prefab.GetComponentsInChildren<Transform>(true),
                    child => child.name == "Rope");
                // A rope bell without a Rope child still rings by hand but gets no ControllerBell,
                // so no controller can use it.
                if (rope)
                {
                    // Sizes are 2 for the 2 m bell, 4 for the 4 m bell and 6 for every other
                    // rope bell, which here is only the 6 m bell. Rounds ring smaller bells first.
                    int size = prefabName == SmallChurchBellPrefabName
                        ? 2
                        : prefabName == MediumChurchBellPrefabName
                            ? 4
                            : 6;
                    ControllerBell link = prefab.AddComponent<ControllerBell>();
                    link.Configure(rope.gameObject, preview, size);
                }
            }

            // Attach the action directly to each interactive collider.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                // A collider that already carries the action is reconfigured instead of getting a
                // second one. The true argument above also includes colliders on inactive
                // children.
                if (!collider.TryGetComponent(out BellPreviewInteraction previewAction))
                {
                    previewAction = collider.gameObject.AddComponent<BellPreviewInteraction>();
                }

                // The prompt names the bell and reads Pull rope for rope bells and Strike bell
                // otherwise.
                previewAction.Configure(
                    preview, displayName, useRope ? "Pull rope" : "Strike bell");
            }

            // Runs last, once the prefab carries all of its components.
            AddBuildPiece(prefab, prefabName, enabled, requirements);
        }

        /// <summary>
        /// Binds the per-piece tab and recipe entries, builds the requirement list and adds the
        /// prefab to the hammer with the Forge as its crafting station. A blank tab override uses
        /// the shared tab, and a different one is registered as a new category. The recipe text is
        /// parsed entry by entry. The first bad entry discards everything parsed so far, and the
        /// defaults are used instead.
        /// </summary>
        private void AddBuildPiece(
            GameObject prefab,
            string prefabName,
            bool enabled,
            (string Id, int Amount)[] defaults)
        {
            string pieceTab = Config.Bind(
                "Bell Hammer Tabs",
                prefabName,
                "",
                "Hammer tab override. Leave blank to use CustomHammerTab. Restart Valheim to apply.")
                .Value.Trim();
            if (string.IsNullOrEmpty(pieceTab)) pieceTab = hammerTab;
            else if (pieceTab != hammerTab) PieceManager.Instance.AddPieceCategory(pieceTab);
            // Example: defaults ("Iron", 10), ("Copper", 5) become "Iron:10, Copper:5", the text
            // written when the entry is first created.
            string defaultRecipe = string.Join(", ",
                Array.ConvertAll(defaults,
                    item => $"{item.Id}:{item.Amount}"));
            string configuredRecipe = Config.Bind(
                "Bell Recipes",
                prefabName,
                defaultRecipe,
                "Comma-separated item prefab IDs and quantities, e.g. Iron:10, Copper:5. Restart Valheim to apply.")
                .Value;
            List<(string Id, int Amount)> requirements =
                new List<(string Id, int Amount)>();
            ObjectDB objects = ObjectDB.instance;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Example: "Iron:10, Copper:5" splits into "Iron:10" and " Copper:5". Each id is
            // trimmed, and int.TryParse accepts the spaces around an amount, giving (Iron, 10) and
            // (Copper, 5).
            foreach (string part in configuredRecipe.Split(',' ))
            {
                string[] pair = part.Split(':');
                string id = pair[0].Trim();
                // An entry is rejected when it lacks exactly one colon, has an empty id, has a
                // non-integer or below-one amount, repeats an id already seen (case-sensitive), or
                // names an item ObjectDB does not know. The item check is skipped when ObjectDB
                // has no instance. An empty recipe splits into one empty part, so it also falls
                // back.
                if (pair.Length != 2 || string.IsNullOrEmpty(id) ||
                    !int.TryParse(pair[1], out int amount) || amount < 1 ||
                    !seen.Add(id) || objects && !objects.GetItemPrefab(id))
                {
                    Logger.LogWarning(
                        $"Invalid recipe for {prefabName}; using its default recipe.");
                    requirements.Clear();
                    requirements.AddRange(defaults);
                    break;
                }
                requirements.Add((id, amount));
            }
            // enabled comes from the Pieces config entry, and the prefab is passed to AddPiece
            // either way.
            PieceConfig config = new PieceConfig
            {
                Enabled = enabled,
                PieceTable = PieceTables.Hammer,
                Category = pieceTab,
                CraftingStation = CraftingStations.Forge,
                Usage = new[] { PieceUsages.Decor }
            };
            foreach ((string id, int amount) in requirements)
            {
                config.AddRequirement(id, amount, true);
            }

            CustomPiece customPiece = new CustomPiece(prefab, false, config);
            // A false result is only logged, and the prefab keeps the components already added to
            // it.
            if (!PieceManager.Instance.AddPiece(customPiece))
            {
                Logger.LogError($"Could not register {prefabName}.");
            }
        }

        /// <summary>
        /// Fits the controller prefab much like a bell: a persistent view, piece and wear settings
        /// with the iron grate effects, then a click sound on its Button child and a BellController
        /// set from the Controller config values. Unlike the bells, it sets no health and keeps a
        /// bundle icon only when one exists. A missing prefab is logged as info and skipped.
        /// </summary>
        private void RegisterController()
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(ControllerPrefabName);
            if (!prefab)
            {
                Logger.LogInfo("The bells bundle does not yet contain M_Controler. Rope operation is available.");
                return;
            }

            ZNetView view = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
            view.m_persistent = true;
            GameObject grate = ZNetScene.instance.GetPrefab("iron_grate") ??
                PrefabManager.Instance.GetPrefab("iron_grate");
            Piece gratePiece = grate ? grate.GetComponent<Piece>() : null;
            WearNTear grateWear = grate ? grate.GetComponent<WearNTear>() : null;
            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_name = "Bell Controller";
            // Player detection appears in the description only when that option is on at
            // registration time.
            piece.m_description = playerDetection.Value
                ? "Hides the ropes on nearby church bells and enables player detection. Press to toggle a repeating chime."
                : "Hides the ropes on nearby church bells. Press to toggle a repeating chime.";
            piece.m_groundOnly = false;
            Sprite icon = bundle.LoadAsset<Sprite>(
                "Assets/CalveRa Icons/M_Controler.png");
            if (icon) piece.m_icon = icon;
            piece.m_placeEffect = gratePiece?.m_placeEffect != null &&
                gratePiece.m_placeEffect.m_effectPrefabs?.Length > 0
                ? gratePiece.m_placeEffect
                : BuildSoundEffect("sfx_build_hammer_metal");
            WearNTear wear = prefab.GetComponent<WearNTear>() ?? prefab.AddComponent<WearNTear>();
            wear.m_noRoofWear = true;
            wear.m_destroyedEffect = grateWear?.m_destroyedEffect != null &&
                grateWear.m_destroyedEffect.m_effectPrefabs?.Length > 0
                ? grateWear.m_destroyedEffect
                : BuildSoundEffect("sfx_metal_blocked");

            Transform button = Array.Find(prefab.GetComponentsInChildren<Transform>(true), child => child.name == "Button");
            // With no Button child, the controller gets an empty renderer array and the click
            // source goes on the prefab root.
            Renderer[] visual = button ? button.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
            AudioClip click = bundle.LoadAsset<AudioClip>(ControllerClickAssetName);
            AudioSource clickSource = null;
            if (click)
            {
                click.LoadAudioData();
                clickSource = AddStrikeSource(button ? button.gameObject : prefab, null, click);
                // No template is passed, so the defaults apply, except that the hearing range is
                // cut from 40 to 10 metres.
                clickSource.maxDistance = 10f;
            }
            else
            {
                Logger.LogWarning($"The bells bundle does not contain {ControllerClickAssetName}. The controller will toggle silently.");
            }

            BellController controller = prefab.AddComponent<BellController>();
            // The config values are read here, so later changes take effect only after a restart.
            controller.Configure(
                visual,
                clickSource,
                playerDetection.Value,
                linkControllers.Value,
                linkRange.Value,
                detectionRange.Value,
                controllerLinkRange.Value);

            // Unlike RegisterBell, the layer check sits inside the loop; with an unknown layer, no
            // layer changes.
            int pieceLayer = LayerMask.NameToLayer("piece");
            foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true))
                if (pieceLayer >= 0) transform.gameObject.layer = pieceLayer;
            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            if (colliders.Length == 0) Logger.LogWarning("M_Controler has no interaction collider.");
            // Each collider gets one ControllerInteraction tied to the single BellController on
            // the root. With no colliders, the warning above is the only sign of the problem.
            foreach (Collider collider in colliders)
                if (!collider.GetComponent<ControllerInteraction>())
                    collider.gameObject.AddComponent<ControllerInteraction>().Configure(controller);

            // Bound here rather than in Awake, so this entry is only created when the bundle
            // contains the controller prefab.
            bool enabled = Config.Bind("Pieces", ControllerPrefabName, true,
                "Show the controller in the hammer menu. Restart Valheim to apply.").Value;
            AddBuildPiece(prefab, ControllerPrefabName, enabled,
                new[] { ("Bronze", 2), ("Wood", 1) });
        }

        /// <summary>
        /// Sound templates come from the bundle, not the game. Returns null when the prefab or its
        /// AudioSource is absent.
        /// </summary>
        private AudioSource FindAudioTemplate(string prefabName)
        {
            GameObject template = bundle.LoadAsset<GameObject>(prefabName);
            return template ? template.GetComponent<AudioSource>() : null;
        }

        /// <summary>
        /// Adds a new AudioSource to the given object. It copies mixer group, volume, distances and
        /// rolloff from the template when there is one; otherwise it uses volume 1, 1 to 40 metres
        /// and logarithmic rolloff. The source is always fully 3D, unlooped, not played on awake,
        /// at pitch 1 and without Doppler shift, so callers must start playback themselves.
        /// </summary>
        private static AudioSource AddStrikeSource(
            GameObject bell,
            AudioSource template,
            AudioClip clip)
        {
            AudioSource source = bell.AddComponent<AudioSource>();
            source.clip = clip;
            // Match the template sound rig as closely as possible.
            source.outputAudioMixerGroup = template ? template.outputAudioMixerGroup : null;
            source.volume = template ? template.volume : 1f;
            source.pitch = 1f;
            source.dopplerLevel = 0f;
            source.minDistance = template ? template.minDistance : 1f;
            source.maxDistance = template ? template.maxDistance : 40f;
            source.rolloffMode = template ? template.rolloffMode : AudioRolloffMode.Logarithmic;
            // The custom rolloff curve is copied only when the template uses it, since the other
            // modes need no curve.
            if (template && template.rolloffMode == AudioRolloffMode.Custom)
            {
                source.SetCustomCurve(
                    AudioSourceCurveType.CustomRolloff,
                    template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            return source;
        }

        /// <summary>
        /// Adds a BellRopeLength driven by the Rope child's mesh. A skinned mesh on Rope or below
        /// it is preferred and passed with the rope transform and a flag that is true only for the
        /// 2 m bell. Otherwise a MeshFilter on Rope itself is used. With neither, the bell gets no
        /// rope length component and a warning is logged.
        /// </summary>
        private void ConfigureChurchBellRope(GameObject bell)
        {
            Transform rope = Array.Find(
                bell.GetComponentsInChildren<Transform>(true),
                child => child.name == "Rope");
            MeshFilter meshFilter = rope ? rope.GetComponent<MeshFilter>() : null;
            SkinnedMeshRenderer skinned = rope
                ? rope.GetComponent<SkinnedMeshRenderer>() ??
                  rope.GetComponentInChildren<SkinnedMeshRenderer>(true)
                : null;
            if (skinned && skinned.sharedMesh)
            {
                bool small = bell.name == SmallChurchBellPrefabName;
                BellRopeLength length = bell.AddComponent<BellRopeLength>();
                length.Configure(skinned, rope, small);
            }
            else if (meshFilter && meshFilter.sharedMesh)
            {
                BellRopeLength length = bell.AddComponent<BellRopeLength>();
                length.Configure(meshFilter);
            }
            else
            {
                Logger.LogWarning("The church bell Rope child has no mesh for automatic length.");
            }
        }

        /// <summary>
        /// Builds an EffectList holding the named game sound prefab, looked up in ZNetScene first
        /// and then in Jotunn's prefabs. When neither has it, a warning is logged and the list is
        /// empty rather than null, so the piece gets an effect that plays nothing.
        /// </summary>
        private EffectList BuildSoundEffect(string soundName)
        {
            GameObject sound = ZNetScene.instance.GetPrefab(soundName) ??
                PrefabManager.Instance.GetPrefab(soundName);
            if (!sound)
            {
                Logger.LogWarning($"Could not find the bell build sound {soundName}.");
            }

            return new EffectList
            {
                m_effectPrefabs = sound
                    ? new[]
                    {
                        new EffectList.EffectData
                        {
                            m_prefab = sound,
                            m_enabled = true
                        }
                    }
                    : Array.Empty<EffectList.EffectData>()
            };
        }

    }

    /// <summary>
    /// Tracks, per player id, whether the player was within RadiusMeters at the last observation,
    /// and reports crossings from outside to inside. Callers pass squared distances. At 50 m the
    /// threshold is 2500, so a player 40 m away (1600) is inside and one 60 m away (3600) is
    /// outside. A first observation only records state and never counts as an entry, so a player
    /// already inside when first seen triggers nothing until they leave and return.
    /// </summary>
    internal sealed class PlayerEntryTracker
    {
        public const float RadiusMeters = 50f;
        public const int StrikesPerEntry = 3;

        private readonly Dictionary<long, bool> wasInside = new Dictionary<long, bool>();

        public bool Observe(long playerId, float squaredDistance)
        {
            bool inside = squaredDistance <= RadiusMeters * RadiusMeters;
            bool entered = wasInside.TryGetValue(playerId, out bool previous) && !previous && inside;
            wasInside[playerId] = inside;
            return entered;
        }

        /// <summary>
        /// After Forget, the next Observe for that id counts as a first sighting again and cannot
        /// report an entry.
        /// </summary>
        public void Forget(long playerId)
        {
            wasInside.Remove(playerId);
        }
    }
}
