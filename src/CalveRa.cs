/*
 * Coordinates networked bell chimes. Bell controllers (buttons) near each other merge into groups.
 * Each bell attaches to the nearest controller in range. The controller with the lowest ordinal
 * ZDO id leads its group and schedules rounds in which the group's bells strike one after another.
 * Loop state, round start and queued one-shot rounds live on ZDOs, so every peer derives the same
 * strike times from the shared network clock, while only the leader's owner writes them. A toggle
 * goes from an interaction through an RPC to the leader, which then broadcasts a click sound. A
 * separate component lengthens or shortens each bell's rope, rigid or skinned, so it hangs just
 * above the first surface below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalveRa
{
    /// <summary>
    /// Registry entry for a bell. It keeps which controller it is linked to and remembers the last
    /// round it struck, so a strike isn't repeated.
    /// </summary>
    internal sealed class ControllerBell : MonoBehaviour
    {
        /// <summary>
        /// Every enabled bell. BellController.Refresh walks this set on each pass, and
        /// BellController.OnDisable unlinks them all when no ready controller is left.
        /// </summary>
        internal static readonly HashSet<ControllerBell> Instances = new HashSet<ControllerBell>();

        [SerializeField] private GameObject rope;
        [SerializeField] private BellStrikePreview playback;
        [SerializeField] private int order;
        private ZNetView view;
        private BellController controller;
        /// <summary>
        /// Together with lastConductor, this identifies the round last struck: the round's start in
        /// milliseconds and the controller leading it.
        /// </summary>
        private long lastRound;
        private BellController lastConductor;

        internal int Order => order;
        /// <summary>
        /// Seconds one strike occupies in a round. UpdateGroup uses it for the round's span and for
        /// the window in which this bell may strike.
        /// </summary>
        internal float Duration => playback.Duration;
        internal string Id => view.GetZDO().m_uid.ToString();
        internal bool Ready => view && view.IsValid();
        internal bool Linked => controller;

        internal void Configure(GameObject ropeObject, BellStrikePreview preview, int size)
        {
            rope = ropeObject;
            playback = preview;
            order = size;
        }

        private void OnEnable()
        {
            view = GetComponent<ZNetView>();
            Instances.Add(this);
        }

        private void OnDisable() => Instances.Remove(this);

        internal void SetController(BellController next)
        {
            controller = next;
            // The rope is shown only while the bell has no controller. The check skips SetActive
            // when the state already matches.
            if (rope.activeSelf == Linked) rope.SetActive(!Linked);
        }

        /// <summary>
        /// Called on every refresh while this bell's window in a round is open, and returns true
        /// once the strike for this conductor and start has happened. The round is recorded only
        /// after playback accepts the strike, so a refused attempt is retried on the next refresh
        /// inside the window.
        /// </summary>
        internal bool TryStrikeInRound(BellController conductor, long start, double elapsed)
        {
            if (lastConductor == conductor && lastRound == start) return true;
            if (!playback.TryStrikeAfter(elapsed)) return false;
            lastConductor = conductor;
            lastRound = start;
            return true;
        }
    }

    /// <summary>
    /// Controller button. Whichever instance is its group's leader drives rounds from its own ZDO
    /// keys, while the other members' ZDOs still count in the toggle-time comparison of IsLooping.
    /// </summary>
    internal sealed class BellController : MonoBehaviour
    {
        /// <summary>
        /// Compared, squared, with the distance from the sending player to the pressed button in
        /// OnToggle.
        /// </summary>
        private const float ButtonUseRange = 6f;
        /// <summary>
        /// Delay between consecutive bells of a round: the bell at index 2 starts 3 s after the
        /// round start.
        /// </summary>
        private const double StaggerSeconds = 1.5;
        /// <summary>
        /// Rounds are scheduled this many seconds after the current network time.
        /// </summary>
        private const double NetworkLead = 0.35;
        private const string ToggleRpc = "PeldevikBellController.Toggle";
        private const string ClickRpc = "PeldevikBellController.Click";
        /// <summary>
        /// ZDO keys: loop flag, millisecond time of the last toggle, millisecond start of the
        /// current round (0 for none), and count of queued one-shot rounds.
        /// </summary>
        private const string LoopKey = "mf_bell_loop";
        private const string ToggleTimeKey = "mf_bell_toggle_time";
        private const string RoundKey = "mf_bell_round";
        private const string PendingKey = "mf_bell_pending";

        private static readonly HashSet<BellController> Instances = new HashSet<BellController>();
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Static, so the 0.1 s throttle in Update is shared. However many controllers exist,
        /// Refresh runs at most once per interval, started by whichever Update gets there first.
        /// </summary>
        private static float nextRefresh;

        [SerializeField] private Renderer[] buttonRenderers;
        [SerializeField] private AudioSource click;
        [SerializeField] private bool detectPlayers;
        [SerializeField] private bool linkControllers;
        [SerializeField] private float linkRange;
        [SerializeField] private float detectionRange;
        [SerializeField] private float controllerLinkRange;
        private MaterialPropertyBlock emissionBlock;
        private ZNetView view;
        private bool lit;
        private bool glowInitialized;
        /// <summary>
        /// Per-leader player tracking for ObserveArrivals: ids currently inside detection range
        /// (inside) and ids present on the previous pass (observed).
        /// </summary>
        private HashSet<long> inside = new HashSet<long>();
        private HashSet<long> observed = new HashSet<long>();

        private bool Ready => view && view.IsValid();
        private string Id => view.GetZDO().m_uid.ToString();

        internal void Configure(Renderer[] renderers, AudioSource clickSource, bool detection, bool link, float range, float playerRange, float buttonRange)
        {
            buttonRenderers = renderers;
            click = clickSource;
            detectPlayers = detection;
            linkControllers = link;
            linkRange = range;
            detectionRange = playerRange;
            controllerLinkRange = buttonRange;
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
        }

        private void Start()
        {
            if (!Ready) return;
            view.Register<ZDOID>(ToggleRpc, OnToggle);
            view.Register<ZDOID>(ClickRpc, OnClick);
        }

        private void OnEnable() => Instances.Add(this);

        /// <summary>
        /// Once the last ready controller is gone, no Update calls Refresh any more, so the bells
        /// are unlinked here and their ropes are shown again.
        /// </summary>
        private void OnDisable()
        {
            Instances.Remove(this);
            if (Instances.Any(controller => controller.Ready)) return;
            foreach (var bell in ControllerBell.Instances)
                if (bell.Ready) bell.SetController(null);
        }

        private void Update()
        {
            if (!(Ready && ZNet.instance) || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.1f;
            Refresh();
        }

        private static void Refresh()
        {
            // Ordinal id order makes the first controller reached in each group its leader, the
            // same controller that OnToggle accepts.
            var controllers = Instances.Where(controller => controller.Ready).OrderBy(controller => controller.Id, StringComparer.Ordinal).ToArray();
            var leaders = new Dictionary<BellController, BellController>();
            var bellsByLeader = new Dictionary<BellController, List<ControllerBell>>();
            var groups = new Dictionary<BellController, List<BellController>>();
            foreach (var controller in controllers)
            {
                // Controllers already claimed by an earlier leader are skipped. The link test in
                // GetGroup is symmetric, so groups are connected sets that don't overlap.
                if (leaders.ContainsKey(controller)) continue;
                bellsByLeader.Add(controller, new List<ControllerBell>());
                groups.Add(controller, controller.GetGroup(controllers));
                foreach (var member in groups[controller]) leaders.Add(member, controller);
            }
            // Each ready bell goes to the closest controller whose linkRange covers it, and
            // through that controller into its leader's list. A bell outside every range is
            // unlinked.
            foreach (var bell in ControllerBell.Instances)
            {
                if (!bell.Ready) continue;
                var closest = ClosestButton(bell.transform.position, controllers);
                bell.SetController(closest);
                if (closest) bellsByLeader[leaders[closest]].Add(bell);
            }
            var now = ZNet.instance.GetTimeSeconds();
            // Every leader is updated, even one with no bells, so its pending count and its
            // members' glow still follow the shared state.
            foreach (var entry in bellsByLeader)
            {
                var group = groups[entry.Key];
                var loop = IsLooping(group);
                entry.Key.UpdateGroup(entry.Value, group, now, loop);
                foreach (var member in group) member.SetGlow(loop);
            }
        }

        /// <summary>
        /// Compares squared distances, each against that controller's own linkRange, so a nearer
        /// controller with a short range can lose to a farther one. On a tie, &gt;= keeps the
        /// earlier, lower-id controller.
        /// </summary>
        private static BellController ClosestButton(Vector3 position, BellController[] controllers)
        {
            BellController closest = null;
            var closestDistance = float.PositiveInfinity;
            foreach (var controller in controllers)
            {
                var distance = (controller.transform.position - position).sqrMagnitude;
                if (distance > controller.linkRange * controller.linkRange || distance >= closestDistance) continue;
                closest = controller;
                closestDistance = distance;
            }
            return closest;
        }

        /// <summary>
        /// Breadth-first closure from this controller. It adds any linking controller that lies
        /// within the smaller controllerLinkRange of it and a member already listed, so links
        /// chain: with ranges of 5 m, A–B at 4 m and B–C at 4 m join A and C, which are 8 m apart.
        /// A non-linking controller forms a group of one.
        /// </summary>
        private List<BellController> GetGroup(BellController[] controllers)
        {
            var group = new List<BellController> { this };
            if (!linkControllers) return group;
            for (var index = 0; index < group.Count; index++)
            {
                var current = group[index];
                foreach (var other in controllers)
                {
                    var range = Mathf.Min(current.controllerLinkRange, other.controllerLinkRange);
                    if (other.linkControllers && !group.Contains(other) && (other.transform.position - current.transform.position).sqrMagnitude <= range * range) group.Add(other);
                }
            }
            return group;
        }

        /// <summary>
        /// The group's loop state is the flag of the member with the latest toggle time, with ties
        /// going to the lowest ordinal id. Before any toggle all times are 0, so the lowest id's
        /// flag, false by default, decides.
        /// </summary>
        private static bool IsLooping(List<BellController> group) =>
            group.OrderByDescending(button => button.view.GetZDO().GetLong(ToggleTimeKey, 0L))
                .ThenBy(button => button.Id, StringComparer.Ordinal)
                .First().view.GetZDO().GetBool(LoopKey, false);

        /// <summary>
        /// Runs on the interacting peer. It needs access at this position and sends the pressed
        /// button's id to the leader. True means the request was sent, not that the state changed.
        /// </summary>
        internal bool Toggle()
        {
            if (!Ready || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            var group = GetGroup(Instances.Where(controller => controller.Ready).ToArray());
            var leader = group.OrderBy(controller => controller.Id, StringComparer.Ordinal).First();
            leader.view.InvokeRPC(ToggleRpc, view.GetZDO().m_uid);
            return true;
        }

        private void OnToggle(long sender, ZDOID buttonId)
        {
            // Only the owner of the leader's ZDO applies a toggle.
            if (!(Ready && view.IsOwner()) || !ZNet.instance) return;
            var group = GetGroup(Instances.Where(controller => controller.Ready).ToArray());
            var button = group.Find(controller => controller.view.GetZDO().m_uid == buttonId);
            // Drops the request if the button isn't in this group, or if some member has a lower
            // id, meaning this controller isn't the leader.
            if (!button || group.Any(controller => string.CompareOrdinal(controller.Id, Id) < 0)) return;
            // The sender must own the ZDO of a player standing within ButtonUseRange of the
            // pressed button.
            var nearby = Player.GetAllPlayers().Any(player =>
            {
                var playerView = player.GetComponent<ZNetView>();
                return playerView && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender
                    && (player.transform.position - button.transform.position).sqrMagnitude <= ButtonUseRange * ButtonUseRange;
            });
            if (!nearby) return;
            var zdo = view.GetZDO();
            var loop = !IsLooping(group);
            var toggleTime = ToMilliseconds(ZNet.instance.GetTimeSeconds());
            // Makes this toggle strictly the newest in the group. With now at 4.2 s (4200) and a
            // member's stored 5000, the time becomes 5001, so IsLooping reads this ZDO's new flag.
            foreach (var member in group) toggleTime = Math.Max(toggleTime, member.view.GetZDO().GetLong(ToggleTimeKey, 0L) + 1L);
            zdo.Set(LoopKey, loop);
            zdo.Set(ToggleTimeKey, toggleTime);
            // A toggle clears queued one-shot rounds. Switching on starts a round NetworkLead
            // ahead, and switching off cancels the current round.
            zdo.Set(PendingKey, 0);
            zdo.Set(RoundKey, loop ? ToMilliseconds(ZNet.instance.GetTimeSeconds() + NetworkLead) : 0L);
            // Sent to every peer, each of which plays the click through OnClick.
            if (button.click) view.InvokeRPC(0L, ClickRpc, buttonId);
        }

        private void OnClick(long sender, ZDOID buttonId)
        {
            // Accepts the click only from the peer owning this ZDO, the one that applied the
            // toggle.
            if (!Ready || view.GetZDO().GetOwner() != sender) return;
            var button = GetGroup(Instances.Where(controller => controller.Ready).ToArray()).Find(controller => controller.view.GetZDO().m_uid == buttonId);
            if (button && button.click) button.click.PlayOneShot(button.click.clip);
        }

        /// <summary>
        /// Runs on every peer for each leader. The owner advances the schedule, then every peer
        /// strikes from the same round start, so bells ring at matching times everywhere.
        /// </summary>
        private void UpdateGroup(List<ControllerBell> bells, List<BellController> buttons, double now, bool loop)
        {
            var zdo = view.GetZDO();
            var round = zdo.GetLong(RoundKey, 0L);
            var ordered = bells.OrderBy(bell => bell.Order).ThenBy(bell => bell.Id, StringComparer.Ordinal).ToArray();
            var span = 0d;
            // The span ends when the last bell finishes. Durations of 2, 2 and 1 s give 2, 3.5 and
            // 4, so the round lasts 4 s.
            for (var index = 0; index < ordered.Length; index++) span = Math.Max(span, index * StaggerSeconds + ordered[index].Duration);
            if (view.IsOwner())
            {
                // Arrivals are counted only on the owner and are added to the queue of one-shot
                // rounds.
                var pending = zdo.GetInt(PendingKey, 0) + ObserveArrivals(buttons, bells.Count > 0, loop);
                // A new round is chosen only when none is set or the current one has run its full
                // span.
                if (round == 0L || now >= round / 1000d + span)
                {
                    // A round starts if there are bells and either looping is on or a one-shot
                    // round is queued. Otherwise the round is cleared to 0. Each one-shot round
                    // uses up one queued entry.
                    round = ordered.Length != 0 && (loop || pending > 0) ? ToMilliseconds(now + NetworkLead) : 0L;
                    if (round != 0L && !loop) pending--;
                    // The ZDO is written only when the value differs.
                    if (zdo.GetLong(RoundKey, 0L) != round) zdo.Set(RoundKey, round);
                }
                if (zdo.GetInt(PendingKey, 0) != pending) zdo.Set(PendingKey, pending);
            }
            // Non-owners use the round read from the ZDO at the top of this method.
            if (round == 0L) return;
            for (var index = 0; index < ordered.Length; index++)
            {
                // Each bell's window opens index × StaggerSeconds after the round start and lasts
                // its Duration. TryStrikeInRound limits it to one strike per round, even though
                // this code runs every 0.1 s.
                var elapsed = now - round / 1000d - index * StaggerSeconds;
                if (elapsed >= 0d && elapsed < ordered[index].Duration) ordered[index].TryStrikeInRound(this, round, elapsed);
            }
        }

        /// <summary>
        /// Counts players who step into range of a detecting button in the group while the loop is
        /// off. With no bells or no detecting button, the tracking resets and nothing counts.
        /// </summary>
        private int ObserveArrivals(List<BellController> buttons, bool hasBells, bool loop)
        {
            if (!hasBells || !buttons.Any(button => button.detectPlayers))
            {
                inside.Clear();
                observed.Clear();
                return 0;
            }
            var arrivals = 0;
            var present = new HashSet<long>();
            foreach (var player in Player.GetAllPlayers())
            {
                var id = player.GetPlayerID();
                present.Add(id);
                // A player counts as seen only if they were also present on the previous pass, so
                // one who first appears already in range triggers nothing. Example: a player first
                // appears 20 m away; on the next pass they are in range, so arrivals becomes 1;
                // staying adds nothing until they leave and return.
                var seen = !observed.Add(id);
                var near = buttons.Any(button => button.detectPlayers
                    && (player.transform.position - button.transform.position).sqrMagnitude <= button.detectionRange * button.detectionRange);
                if (near)
                {
                    var entered = inside.Add(id);
                    // Entries made while looping still mark the player as inside, so they don't
                    // count later when the loop stops.
                    if (entered && seen && !loop) arrivals++;
                }
                else
                {
                    inside.Remove(id);
                }
            }
            // Players no longer present are forgotten, so their return counts as a first sighting.
            observed.IntersectWith(present);
            inside.IntersectWith(present);
            return arrivals;
        }

        /// <summary>
        /// Truncates toward zero: 12.3456 s becomes 12345 ms.
        /// </summary>
        private static long ToMilliseconds(double time) => (long)(time * 1000d);

        private void SetGlow(bool value)
        {
            // The first call always writes, so the renderers start from a known state. Later calls
            // write only when the value changes.
            if (glowInitialized && lit == value) return;
            glowInitialized = true;
            lit = value;
            if (emissionBlock == null) emissionBlock = new MaterialPropertyBlock();
            foreach (var renderer in buttonRenderers)
            {
                if (!renderer) continue;
                // Reads the renderer's current block first, so its other per-renderer properties
                // are kept.
                renderer.GetPropertyBlock(emissionBlock);
                emissionBlock.SetColor(Emission, value ? new Color(0.1f, 0.38f, 1f) * 2f : Color.black);
                renderer.SetPropertyBlock(emissionBlock);
            }
        }
    }

    /// <summary>
    /// Passes the use action to the controller. Held presses and users that aren't players are
    /// ignored, and no item can be used on it.
    /// </summary>
    internal sealed class ControllerInteraction : MonoBehaviour, Interactable, Hoverable
    {
        [SerializeField] private BellController controller;

        internal void Configure(BellController value) => controller = value;

        public float GetHoverOffset() => 0f;

        public string GetHoverName() => "Bell Controller";

        public string GetHoverText() => "Bell Controller\n[<color=yellow><b>E</b></color>] Toggle chime";

        public bool Interact(Humanoid user, bool hold, bool alt) => !hold && user is Player && controller && controller.Toggle();

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Every 0.5 s, keeps a rope hanging just above the nearest surface below its top. A rigid mesh
    /// is scaled along its longest axis and moved so its top stays put. A skinned rig is stretched
    /// by scaling the rig transform, and RemoveExtension and ApplyExtension undo and redo that
    /// stretch.
    /// </summary>
    internal sealed class BellRopeLength : MonoBehaviour
    {
        private const float MaximumDrop = 30f;
        private const float FloorClearance = 0.15f;
        private const float MinimumLength = 0.05f;

        [SerializeField] private MeshFilter ropeMesh;
        [SerializeField] private SkinnedMeshRenderer skinnedRope;
        [SerializeField] private Transform ropeRoot;
        [SerializeField] private bool preserveBend;
        private Transform[] ropeBones;
        private Vector3[] sampledBonePositions;
        private Vector3[] jointPositions;
        private bool bendApplied;
        private Transform rope;
        private BoxCollider ropeCollider;
        private Vector3 sampledScale;
        private bool extensionApplied;
        private bool ringing;
        private Vector3 originalScale;
        private Vector3 topInMesh;
        private Vector3 bottomInMesh;
        private int lengthAxis;
        private ZNetView view;
        private bool ready;
        /// <summary>
        /// Factor applied along the skinned rope's length axis. A value of 1 means no change, and
        /// ApplyExtension then does nothing.
        /// </summary>
        private float extension = 1f;
        /// <summary>
        /// Raycast buffer. AdjustLength doubles it whenever a cast fills it.
        /// </summary>
        private RaycastHit[] hits = new RaycastHit[16];

        public void Configure(MeshFilter mesh)
        {
            ropeMesh = mesh;
        }

        public void Configure(SkinnedMeshRenderer mesh, Transform root, bool keepBend)
        {
            skinnedRope = mesh;
            ropeRoot = root;
            preserveBend = keepBend;
        }

        private void Start()
        {
            view = GetComponent<ZNetView>();
            if (!(view && view.IsValid()) || !TryGetRopeBounds(out var bounds)) return;
            originalScale = rope.localScale;
            lengthAxis = 0;
            // The length axis is the bounds axis with the largest extent.
            for (var axis = 1; axis < 3; axis++)
                if (bounds.size[axis] > bounds.size[lengthAxis]) lengthAxis = axis;
            var low = bounds.center;
            var high = bounds.center;
            low[lengthAxis] = bounds.min[lengthAxis];
            high[lengthAxis] = bounds.max[lengthAxis];
            // Whichever end is higher in world space becomes the top.
            var lowIsTop = rope.TransformPoint(low).y > rope.TransformPoint(high).y;
            topInMesh = lowIsTop ? low : high;
            bottomInMesh = lowIsTop ? high : low;
            // For a rig, the top is the rig origin and the bottom sits on the length axis at the
            // tip's extent.
            if (skinnedRope)
            {
                topInMesh = Vector3.zero;
                var bottom = bottomInMesh[lengthAxis];
                bottomInMesh = Vector3.zero;
                bottomInMesh[lengthAxis] = bottom;
            }
            ready = true;
            InvokeRepeating(nameof(AdjustLength), 0f, 0.5f);
        }

        /// <summary>
        /// A mesh filter wins. Otherwise the skinned rope needs a root bone whose parent is named
        /// "RopeRig", at least two bones, and every bone under that parent.
        /// </summary>
        private bool TryGetRopeBounds(out Bounds bounds)
        {
            if (ropeMesh && ropeMesh.sharedMesh)
            {
                rope = ropeMesh.transform;
                bounds = ropeMesh.sharedMesh.bounds;
                return true;
            }
            bounds = default;
            if (!skinnedRope || !skinnedRope.sharedMesh) return false;
            var rootBone = skinnedRope.rootBone;
            var bones = skinnedRope.bones;
            rope = rootBone ? rootBone.parent : null;
            if (!rope || rope.name != "RopeRig" || bones.Length < 2 || Array.Exists(bones, bone => !bone || !bone.IsChildOf(rope))) return false;
            var last = bones[bones.Length - 1].position;
            var previous = bones[bones.Length - 2].position;
            // The tip is extrapolated one segment past the last bone: bones at y 0 and −1 give a
            // tip at −2, in rig space.
            var tip = rope.InverseTransformPoint(last + (last - previous));
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            bounds.Encapsulate(tip);
            ropeCollider = ropeRoot.GetComponent<BoxCollider>();
            if (preserveBend)
            {
                ropeBones = bones;
                sampledBonePositions = new Vector3[bones.Length];
                jointPositions = new Vector3[bones.Length];
            }
            skinnedRope.updateWhenOffscreen = true;
            return true;
        }

        /// <summary>
        /// While ringing, AdjustLength leaves the length alone.
        /// </summary>
        public void SetRinging(bool value)
        {
            ringing = value;
        }

        /// <summary>
        /// Restores the bone positions and scale recorded by the last ApplyExtension. Bone 0 is
        /// never moved.
        /// </summary>
        public void RemoveExtension()
        {
            if (bendApplied)
            {
                for (var index = 1; index < ropeBones.Length; index++) ropeBones[index].localPosition = sampledBonePositions[index];
                bendApplied = false;
            }
            if (extensionApplied)
            {
                rope.localScale = sampledScale;
                extensionApplied = false;
            }
        }

        /// <summary>
        /// Stretches the rig along its length axis by extension, recording the prior scale first.
        /// When animatedPose is set, the bend arrays exist and the rope gets longer, the pose is
        /// also re-spread. Each joint keeps its rig-space position along the axis, which the new
        /// scale stretches, while its sideways offset from the root bone grows by the square root
        /// of extension: extension 4 makes the rope 4× longer and doubles the sideways bend.
        /// </summary>
        public void ApplyExtension(bool animatedPose = false)
        {
            if (!(ready && skinnedRope && !extensionApplied) || extension == 1f) return;
            var bend = animatedPose && ropeBones != null && extension > 1f;
            if (bend)
            {
                for (var index = 1; index < ropeBones.Length; index++)
                {
                    sampledBonePositions[index] = ropeBones[index].localPosition;
                    // Joint positions are sampled in rig space before the scale changes.
                    jointPositions[index] = rope.InverseTransformPoint(ropeBones[index].position);
                }
            }
            sampledScale = rope.localScale;
            var scale = sampledScale;
            scale[lengthAxis] *= extension;
            rope.localScale = scale;
            extensionApplied = true;
            if (!bend) return;
            var origin = rope.InverseTransformPoint(ropeBones[0].position);
            var spread = Mathf.Sqrt(extension);
            for (var index = 1; index < ropeBones.Length; index++)
            {
                var offset = jointPositions[index] - origin;
                var along = offset[lengthAxis];
                offset *= spread;
                offset[lengthAxis] = along;
                ropeBones[index].position = rope.TransformPoint(origin + offset);
            }
            bendApplied = true;
        }

        /// <summary>
        /// Maps the rope's top and bottom into the collider's space. Only the collider's z size and
        /// its center are fitted between them; x and y size are kept.
        /// </summary>
        private void ResizeRopeCollider()
        {
            if (!ropeCollider) return;
            var colliderTransform = ropeCollider.transform;
            var top = colliderTransform.InverseTransformPoint(rope.TransformPoint(topInMesh));
            var bottom = colliderTransform.InverseTransformPoint(rope.TransformPoint(bottomInMesh));
            var size = ropeCollider.size;
            size.z = Mathf.Abs(top.z - bottom.z);
            ropeCollider.center = (top + bottom) * 0.5f;
            ropeCollider.size = size;
        }

        private void AdjustLength()
        {
            if (ringing) return;
            var top = rope.TransformPoint(topInMesh);
            var length = top.y - rope.TransformPoint(bottomInMesh).y;
            if (length < 0.001f) return;
            int count;
            // RaycastNonAlloc returns at most the buffer length, so a full buffer may have dropped
            // hits. The buffer is then doubled and the cast repeated.
            while ((count = Physics.RaycastNonAlloc(top, Vector3.down, hits, MaximumDrop, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) == hits.Length)
                Array.Resize(ref hits, hits.Length * 2);
            var distance = float.PositiveInfinity;
            for (var index = 0; index < count; index++)
            {
                var hit = hits[index];
                // Ignores hits on this object's own hierarchy and on characters, and keeps the
                // nearest remaining hit.
                if (!hit.transform.IsChildOf(transform) && !hit.collider.GetComponentInParent<Character>() && hit.distance < distance) distance = hit.distance;
            }
            if (skinnedRope)
            {
                // The length was measured with the current extension applied, so dividing by it
                // gives the unstretched length. With a base of 2 m and a floor 3.15 m below the
                // top, extension becomes (3.15 − 0.15) / 2 = 1.5. With no hit within MaximumDrop,
                // extension returns to 1.
                var baseLength = length / extension;
                extension = float.IsPositiveInfinity(distance) ? 1f : Mathf.Max(MinimumLength, distance - FloorClearance) / baseLength;
                RemoveExtension();
                ApplyExtension();
                ResizeRopeCollider();
                return;
            }
            // Without a hit, the target is the original length: 4 m measured at scale 2, with an
            // original scale of 1, gives 2 m.
            var target = length * Mathf.Abs(originalScale[lengthAxis] / rope.localScale[lengthAxis]);
            if (!float.IsPositiveInfinity(distance)) target = Mathf.Max(MinimumLength, distance - FloorClearance);
            // Changes under 5 mm are skipped.
            if (Mathf.Abs(target - length) < 0.005f) return;
            var scale = rope.localScale;
            scale[lengthAxis] *= target / length;
            rope.localScale = scale;
            // Scaling about the pivot moves the top, so the rope is shifted back to keep its top
            // where it was.
            rope.position += top - rope.TransformPoint(topInMesh);
        }
    }
}
