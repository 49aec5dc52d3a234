// Stand-in for the game's own assembly (Assembly-CSharp), which can't be had here. This file: the
// AI world the director works on — faction managers with agents and squads, outposts, campaigns,
// squad orders and formations, the overworld director that brings agents online near the player,
// and a walkable grid for the path finder's nearest-node query.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using __Scripts.AI;
using __Scripts.AI.Habitats;
using __Scripts.Systems;
using __Scripts.Systems.AIAgents;
using __Scripts.Ui.AIOutposts;
using Pathfinding;

namespace __Scripts
{
    public enum FactionName { player, bandits, gangsters_one }
}

namespace __Scripts.Systems
{
    public abstract class GameSystem : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Awake() => OnSystemAwake();
        private void Start() => OnSystemStart();
        private void Update() => OnSystemUpdate();
        private void OnDestroy() => OnSystemDestroy();
        protected virtual void OnSystemAwake() { }
        protected virtual void OnSystemStart() { }
        protected virtual void OnSystemUpdate() { }
        protected virtual void OnSystemDestroy() { }
    }

    public abstract class AIDirectorSystem<T> : GameSystem where T : AIDirectorSystem<T>
    {
        public static T Instance;
        public readonly List<AIAgent> Agents = new List<AIAgent>();
        protected override void OnSystemAwake() => Instance = (T)this;
        protected override void OnSystemDestroy() { if (Instance == this) Instance = null; }
    }

    /// <summary>Tracks every agent and brings offline ones online near the player.</summary>
    public class OverworldAIDirectorSystem : AIDirectorSystem<OverworldAIDirectorSystem>
    {
        public float onlineRadius = 40f;
        public float playerSpawnExclusionRadius = 15f;

        public bool IsInsidePlayerSpawnExclusion(Vector2 position)
        {
            GameManager game = TrueSingleton<GameManager>.Instance;
            return game != null && game.playerController != null &&
                (position - game.playerController.Transform.position).sqrMagnitude <
                playerSpawnExclusionRadius * playerSpawnExclusionRadius;
        }

        protected override void OnSystemUpdate()
        {
            GameManager game = TrueSingleton<GameManager>.Instance;
            if (game == null || game.playerController == null) return;
            Vector2 player = game.playerController.Transform.position;
            foreach (AIAgent agent in Agents.ToArray())
                if (!agent.IsDead && agent.SpawnedAgent == null && (agent.Position - player).sqrMagnitude <= onlineRadius * onlineRadius)
                    agent.TransitionToOnlineAI();
        }
    }
}

namespace __Scripts.Systems.AIAgents
{
    public class AIAgent
    {
        public enum Mode { Walk, Sprint }
        public readonly FactionName Faction;
        public readonly AISquad Squad;
        public Vector2 Position;
        public bool IsDead;
        public Mode CurrentMode;
        public AIHumanAgent SpawnedAgent;
        private float _lastTransitionTimestamp;

        public AIAgent(FactionName faction, AISquad squad, Vector2 position)
        { Faction = faction; Squad = squad; Position = position; }

        public void Teleport(Vector2 position)
        {
            Position = position;
            if (SpawnedAgent != null) SpawnedAgent.transform.position = position;
        }

        /// <summary>Gives the agent a body at its position and a place in its squad's formation.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Awaitable<bool> TransitionToOnlineAI()
        {
            AwaitableCompletionSource<bool> source = new AwaitableCompletionSource<bool>();
            _lastTransitionTimestamp = Time.time;
            SpawnedAgent = new GameObject(Faction + " agent").AddComponent<AIHumanAgent>();
            SpawnedAgent.transform.position = Position;
            if (Squad.Formation == null)
            {
                Squad.Formation = new GameObject("Squad formation").AddComponent<AIHumanSquadFormation>();
                Squad.Formation.transform.position = Position;
            }
            Squad.Formation.AssignMember(this);
            source.SetResult(true);
            return source.Awaitable;
        }
    }

    public class AIHumanAgent : MonoBehaviour
    {
        public TargetHandler TargetHandler = new TargetHandler();
    }

    public class TargetHandler
    {
        public Transform Target;
        public bool HasTarget => Target != null;
    }
}

namespace __Scripts.AI
{
    public class AISquad
    {
        public readonly FactionName Faction;
        public readonly List<AIAgent> Members = new List<AIAgent>();
        public AIHumanSquadFormation Formation;
        public AISquadOrder CurrentOrder;
        public bool IsQuestControlled, IsBoundToTask;
        public AISquad(FactionName faction) { Faction = faction; }
        public bool IsDead => Members.TrueForAll(member => member.IsDead);
    }

    public abstract class AISquadOrder
    {
        public readonly float Duration, EndTime;
        protected AISquadOrder(float duration) { Duration = duration; EndTime = Time.time + duration; }
        public bool IsFinished => Time.time >= EndTime;
    }
    public sealed class AISquadOrderGuardOutpost : AISquadOrder
    {
        public readonly AIOutpost Outpost;
        public AISquadOrderGuardOutpost(AIOutpost outpost) : base(float.PositiveInfinity) { Outpost = outpost; }
    }
    public sealed class AISquadOrderRestAtOutpost : AISquadOrder { public AISquadOrderRestAtOutpost(float duration) : base(duration) { } }
    public sealed class AISquadOrderInvestigatePOI : AISquadOrder { public AISquadOrderInvestigatePOI(float duration) : base(duration) { } }
    public sealed class AISquadOrderHunt : AISquadOrder { public AISquadOrderHunt(float duration) : base(duration) { } }

    public class AIHumanSquadFormation : MonoBehaviour
    {
        public sealed class FormationPoint
        {
            public readonly Transform Transform;
            public readonly Vector2 Offset;
            public AIAgent Agent;
            public FormationPoint(Transform transform, Vector2 offset) { Transform = transform; Offset = offset; }
        }

        private static readonly Vector2[] Slots = { new Vector2(0f, -2f), new Vector2(-2f, -4f), new Vector2(2f, -4f), new Vector2(0f, -6f) };
        private readonly List<FormationPoint> _formationPoints = new List<FormationPoint>();

        private void Awake()
        {
            foreach (Vector2 offset in Slots)
                _formationPoints.Add(new FormationPoint(new GameObject("Formation point").transform, offset));
        }

        /// <summary>The agent's point, else the first vacant one, else null when the formation is full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FormationPoint AssignMember(AIAgent agent)
        {
            FormationPoint point = _formationPoints.Find(p => p.Agent == agent) ?? _formationPoints.Find(p => p.Agent == null);
            if (point != null) point.Agent = agent;
            return point;
        }
    }
}

namespace __Scripts.AI.Habitats
{
    public class AIOutpost : MonoBehaviour
    {
        public sealed class SentinelPosition { public Vector2 Position; }
        public sealed class RestingPoint { public Vector2 Position; }
        public sealed class PatrolPoint { public int MaxAgents; public Vector2[] Points; }

        public FactionName faction;
        public int agentCapacity;
        public SentinelPosition[] SentinelPositions;
        public PatrolPoint[] PatrolPoints;
        public RestingPoint[] RestingPoints;

        public int GuardPositions => (SentinelPositions?.Length ?? 0) + (PatrolPoints?.Sum(p => p.MaxAgents) ?? 0);

        /// <summary>An outpost with no authored capacity holds as many as its guard positions.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { if (agentCapacity <= 0) agentCapacity = GuardPositions; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFaction(FactionName owner) => faction = owner;

        /// <summary>The outpost's spawn point, unless the player is inside its spawn exclusion.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetSpawnPoint(out Vector2 position)
        {
            position = transform.position;
            OverworldAIDirectorSystem world = AIDirectorSystem<OverworldAIDirectorSystem>.Instance;
            return world == null || !world.IsInsidePlayerSpawnExclusion(position);
        }
    }
}

namespace __Scripts.Ui.AIOutposts
{
    public class AIOutpostCampaignSettings
    {
        public int maxOutpostsPerFaction = 20;
        public int minOutpostsToBeAttacked = 2;
        public float minutesBetweenCampaignStarts = 30f;
    }

    public sealed class AIOutpostCampaign
    {
        public readonly FactionName Attacker;
        public readonly AIOutpost Target;
        public AIOutpostCampaign(FactionName attacker, AIOutpost target) { Attacker = attacker; Target = target; }
    }

    /// <summary>Starts campaigns against outposts, keeping a minimum time between any two starts.</summary>
    public class AIOutpostCampaignDirector : GameSystem
    {
        public static AIOutpostCampaignDirector Instance;
        public AIOutpostCampaignSettings settings = new AIOutpostCampaignSettings();
        public readonly List<AIOutpostCampaign> Campaigns = new List<AIOutpostCampaign>();
        private float _lastStartSeconds = float.NegativeInfinity;
        protected override void OnSystemAwake() => Instance = this;
        protected override void OnSystemDestroy() { if (Instance == this) Instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryBeginCampaign(FactionName faction, AIOutpost target)
        {
            if (GameManager.WorldSeconds < _lastStartSeconds + settings.minutesBetweenCampaignStarts * 60f) return false;
            _lastStartSeconds = GameManager.WorldSeconds;
            Campaigns.Add(new AIOutpostCampaign(faction, target));
            return true;
        }
    }
}

namespace __Scripts.Script_Managers.AI
{
    public abstract class AIFactionMangerSystem<T> : GameSystem where T : AIFactionMangerSystem<T>
    {
        public static T Instance;
        public List<AIAgent> Agents = new List<AIAgent>();
        public List<AISquad> Squads = new List<AISquad>();
        public abstract FactionName Faction { get; }
        protected override void OnSystemAwake() => Instance = (T)this;
        protected override void OnSystemDestroy() { if (Instance == this) Instance = null; }
    }

    /// <summary>
    /// A human faction: initial squads at its outposts, reinforcements paid for with game-time
    /// credit up to a population target, guard and roaming orders, and campaigns on other outposts.
    /// </summary>
    public abstract class AIHumanFactionManagerSystem<T> : AIFactionMangerSystem<T> where T : AIHumanFactionManagerSystem<T>
    {
        public Vector2Int minMaxSquadCapacity = new Vector2Int(3, 5);
        public int agentBufferOnTopOfMaxAllowedOnAllOutposts = 10;
        public float agentCapMultiplier = 1f;
        public float guardShare = 0.5f;
        public float reinforcementSecondsPerAgent = 6f;
        public float emptyFactionReinforcementSpeedup = 3f;
        public float heavyLossReinforcementCooldownMinutes = 20f;
        public bool canAttackOutposts = true;
        public Vector2 investigatePOIDurationInMinutes = new Vector2(10f, 20f);
        public float campaignCooldownMinutes = 30f;
        public float restDurationSeconds = 60f;
        public ulong _nextCampaignSeconds;
        public int _nextReinforcementSquadSize;
        public float _reinforcementCredit;
        private float _nextOrderSeconds;
        private readonly System.Random _random = new System.Random(7);

        protected override void OnSystemStart() => SpawnInitialSquads();
        protected override void OnSystemUpdate() => OnFactionSystemUpdate();

        public List<AIOutpost> OwnedOutposts() =>
            FindObjectsByType<AIOutpost>(FindObjectsSortMode.None).Where(post => post.faction == Faction).ToList();

        public float PopulationTarget() =>
            (OwnedOutposts().Sum(post => post.agentCapacity) + agentBufferOnTopOfMaxAllowedOnAllOutposts) * agentCapMultiplier;

        private int NextSquadSize() => _random.Next(minMaxSquadCapacity.x, minMaxSquadCapacity.y + 1);

        private AISquad NewSquad()
        {
            AISquad squad = new AISquad(Faction);
            Squads.Add(squad);
            return squad;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SpawnInitialSquads()
        {
            foreach (AIOutpost post in OwnedOutposts())
            {
                AISquad squad = NewSquad();
                for (int i = NextSquadSize(); i > 0; i--) _SpawnRandomAgent(squad, post.transform.position);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnFactionSystemUpdate()
        {
            _UpdateReinforcements();
            _UpdateCampaign();
            // A pass is never further off than one interval.
            float latest = Time.time + 10f;
            if (_nextOrderSeconds > latest) _nextOrderSeconds = latest;
            if (Time.time < _nextOrderSeconds) return;
            _nextOrderSeconds = Time.time + 10f;
            foreach (AISquad squad in Squads)
                if (!squad.IsDead && !squad.IsQuestControlled && !squad.IsBoundToTask &&
                    (squad.CurrentOrder == null || squad.CurrentOrder.IsFinished))
                    _AllocateOrder(squad);
        }

        private void _AllocateOrder(AISquad squad)
        {
            foreach (AIOutpost post in OwnedOutposts())
            {
                int guards = Squads.Where(s => s.CurrentOrder is AISquadOrderGuardOutpost order && order.Outpost == post)
                    .Sum(s => s.Members.Count(member => !member.IsDead));
                if (guards < GetGuardDemand(post)) { squad.CurrentOrder = new AISquadOrderGuardOutpost(post); return; }
            }
            _OrderSquadRoam(squad);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetGuardDemand(AIOutpost outpost) =>
            Math.Min(outpost.agentCapacity, (int)Math.Ceiling(outpost.GuardPositions * guardShare));

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void _UpdateReinforcements()
        {
            float target = PopulationTarget();
            int alive = Agents.Count(agent => !agent.IsDead);
            float missing = target <= 0f ? 0f : Math.Max(0f, 1f - alive / target);
            _reinforcementCredit += Time.deltaTime / reinforcementSecondsPerAgent * (1f + emptyFactionReinforcementSpeedup * missing);
            while (true)
            {
                if (_nextReinforcementSquadSize <= 0) _nextReinforcementSquadSize = NextSquadSize();
                int size = _nextReinforcementSquadSize;
                if (_reinforcementCredit < size || alive + size > target || !_TrySpawnReinforcementSquad(size)) return;
                _reinforcementCredit -= size;
                alive += size;
                _nextReinforcementSquadSize = 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool _TrySpawnReinforcementSquad(int size)
        {
            foreach (AIOutpost post in OwnedOutposts())
            {
                if (!post.TryGetSpawnPoint(out Vector2 position)) continue;
                AISquad squad = NewSquad();
                for (int i = 0; i < size; i++) _SpawnRandomAgent(squad, position);
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected AIAgent _SpawnRandomAgent(AISquad squad, Vector2 position)
        {
            AIAgent agent = new AIAgent(Faction, squad, position);
            Agents.Add(agent);
            squad.Members.Add(agent);
            OverworldAIDirectorSystem world = AIDirectorSystem<OverworldAIDirectorSystem>.Instance;
            if (world != null) world.Agents.Add(agent);
            return agent;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void _UpdateCampaign()
        {
            AIOutpostCampaignDirector director = AIOutpostCampaignDirector.Instance;
            if (!canAttackOutposts || director == null || GameManager.WorldSeconds < _nextCampaignSeconds) return;
            if (OwnedOutposts().Count >= director.settings.maxOutpostsPerFaction) return;
            foreach (AIOutpost target in FindObjectsByType<AIOutpost>(FindObjectsSortMode.None))
                if (target.faction != Faction && _IsTargetable(target) && director.TryBeginCampaign(Faction, target))
                {
                    _nextCampaignSeconds = GameManager.WorldSeconds + (ulong)(campaignCooldownMinutes * 60f);
                    return;
                }
        }

        /// <summary>An outpost is a target while its owner holds enough outposts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool _IsTargetable(AIOutpost target)
        {
            int held = FindObjectsByType<AIOutpost>(FindObjectsSortMode.None).Count(post => post.faction == target.faction);
            return held >= AIOutpostCampaignDirector.Instance.settings.minOutpostsToBeAttacked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void _OrderSquadRoam(AISquad squad)
        {
            if (_random.NextDouble() < 0.8)
            {
                Vector2 minutes = investigatePOIDurationInMinutes;
                squad.CurrentOrder = new AISquadOrderInvestigatePOI(60f * (minutes.x + (float)_random.NextDouble() * (minutes.y - minutes.x)));
            }
            else _OrderSquadRestAtOutpost(squad, restDurationSeconds);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void _OrderSquadRestAtOutpost(AISquad squad, float duration) =>
            squad.CurrentOrder = new AISquadOrderRestAtOutpost(duration);
    }

    public class AIGunnersFactionManagerSystem : AIHumanFactionManagerSystem<AIGunnersFactionManagerSystem>
    {
        public override FactionName Faction => FactionName.gangsters_one;
    }

    public class AIBanditsFactionManagerSystem : AIHumanFactionManagerSystem<AIBanditsFactionManagerSystem>
    {
        public override FactionName Faction => FactionName.bandits;
    }
}

namespace Pathfinding
{
    /// <summary>
    /// The pathfinding library's NNConstraint is a class with static None and Walkable instances
    /// and further filters such as tags and area; here it is an enum of just those two.
    /// </summary>
    public enum NNConstraint { None, Walkable }

    /// <summary>
    /// In the library, GraphNode is abstract and Walkable, Area, GraphIndex and Tag are properties;
    /// here they are plain fields set directly.
    /// </summary>
    public class GraphNode
    {
        public bool Walkable;
        public uint Area, GraphIndex, Tag;
        internal Vector2 min;
    }

    public struct NNInfo
    {
        public GraphNode node;
        public Vector3 position;
    }
}

/// <summary>The path finder: one grid graph of 1 m cells, scanned from a walkability test.</summary>
public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    private GraphNode[,] nodes = new GraphNode[0, 0];
    private Vector2 origin;

    private void Awake() => active = this;
    private void OnDestroy() { if (active == this) active = null; }

    /// <summary>Builds the grid and gives each connected walkable region its own area.</summary>
    public void Scan(Vector2 origin, int width, int depth, Func<Vector2, bool> walkable)
    {
        // The library's AstarPath scans the graphs configured on it; this stub takes no graph
        // settings and builds one grid of 1 m cells from the origin, size and walkability test
        // passed in.
        this.origin = origin;
        nodes = new GraphNode[width, depth];
        for (int x = 0; x < width; x++)
            for (int y = 0; y < depth; y++)
            {
                Vector2 min = origin + new Vector2(x, y);
                nodes[x, y] = new GraphNode { min = min, Walkable = walkable(min + new Vector2(0.5f, 0.5f)) };
            }
        uint area = 0;
        foreach (GraphNode seed in nodes)
        {
            if (!seed.Walkable || seed.Area != 0) continue;
            seed.Area = ++area;
            Stack<GraphNode> open = new Stack<GraphNode>();
            open.Push(seed);
            while (open.Count > 0)
            {
                GraphNode node = open.Pop();
                int x = (int)(node.min.x - origin.x), y = (int)(node.min.y - origin.y);
                foreach ((int nx, int ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                    if (nx >= 0 && ny >= 0 && nx < width && ny < depth && nodes[nx, ny].Walkable && nodes[nx, ny].Area == 0)
                    { nodes[nx, ny].Area = area; open.Push(nodes[nx, ny]); }
            }
        }
    }

    /// <summary>The nearest node that meets the constraint, and the closest point on it.</summary>
    public NNInfo GetNearest(Vector3 position, NNConstraint constraint)
    {
        NNInfo best = new NNInfo();
        float bestDistance = float.PositiveInfinity;
        foreach (GraphNode node in nodes)
        {
            if (constraint == NNConstraint.Walkable && !node.Walkable) continue;
            Vector2 point = new Vector2(Math.Clamp(position.x, node.min.x, node.min.x + 1f), Math.Clamp(position.y, node.min.y, node.min.y + 1f));
            float distance = (point - (Vector2)position).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = new NNInfo { node = node, position = point }; }
        }
        return best;
    }
}
