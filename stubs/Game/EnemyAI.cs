// Stand-in for the host game's enemy base class (EnemyAI): a plain stand-in that senses players,
// searches from AI node to AI node, runs the AI interval on its owner, and dies.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class AISearchRoutine
{
    public bool inProgress;
    public readonly List<GameObject> visited = new List<GameObject>();
}

public abstract class EnemyAI : NetworkBehaviour
{
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public AudioClip dieSFX;
    public NavMeshAgent agent;
    public Transform eye;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public GameObject[] allAINodes = new GameObject[0];
    public PlayerControllerB targetPlayer;
    public Transform targetNode;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public int thisEnemyIndex;
    public int currentBehaviourStateIndex;
    public float stunNormalizedTimer;
    public float AIIntervalTime = 0.3f;
    public float updateDestinationInterval;
    public float mostOptimalDistance;
    public float tempDist;
    public bool gotFarthestNodeAsync;
    public AISearchRoutine currentSearch;
    public Coroutine searchCoroutine;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (eye == null) eye = transform;
        allAINodes = GameObject.FindGameObjectsWithTag("AINode");
    }

    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner) return;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval > 0) return;
        updateDestinationInterval = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval() { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        StopSearch(currentSearch);
        creatureAnimator?.SetTrigger("KillEnemy");
        creatureVoice?.PlayOneShot(dieSFX);
        if (destroy) Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner) KillEnemy(overrideDestroy);
    }

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => NetworkObject?.ChangeOwnership(newOwnerClientId);

    /// <summary>
    /// checkForPath is ignored and the call always goes through, whereas the game first checks that
    /// a path reaches the position.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) => agent.SetDestination(position);

    /// <summary>Within range of the eye, with no collider but a player's in between.</summary>
    public bool CheckLineOfSightForPosition(Vector3 position, float width = 45, int range = 60, float proximityAwareness = -1) =>
        Vector3.Distance(eye.position, position) < range && !Physics.Linecast(eye.position, position, ~(1 << 3), QueryTriggerInteraction.Ignore);

    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70)
    {
        var previous = targetPlayer;
        targetPlayer = null;
        mostOptimalDistance = 2000;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player.isPlayerDead || requireLineOfSight && !CheckLineOfSightForPosition(player.gameplayCamera.transform.position, viewWidth)) continue;
            tempDist = Vector3.Distance(transform.position, player.transform.position);
            // The previous target is kept unless another player is nearer by more than bufferDistance.
            if (player == previous) tempDist -= bufferDistance;
            if (tempDist < mostOptimalDistance) { mostOptimalDistance = tempDist; targetPlayer = player; }
        }
        return targetPlayer != null;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
        searchCoroutine = StartCoroutine(Search(currentSearch, startOfSearch));
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) search.visited.Clear();
        StopCoroutine(searchCoroutine);
        searchCoroutine = null;
    }

    /// <summary>Goes to the nearest node not yet visited, one after another; when all are visited it starts over.</summary>
    IEnumerator Search(AISearchRoutine search, Vector3 from)
    {
        while (search.inProgress && allAINodes.Length > 0)
        {
            if (search.visited.Count >= allAINodes.Length) search.visited.Clear();
            var node = allAINodes.Where(n => !search.visited.Contains(n)).OrderBy(n => Vector3.Distance(from, n.transform.position)).First();
            search.visited.Add(node);
            targetNode = node.transform;
            SetDestinationToPosition(node.transform.position);
            float start = Time.time;
            yield return new WaitUntil(() => Vector3.Distance(transform.position, node.transform.position) < 1 || Time.time - start > 10);
            from = transform.position;
        }
    }

    /// <summary>The AI node farthest from pos (offset steps nearer). With doAsync the answer is flagged in gotFarthestNodeAsync.</summary>
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0, bool doAsync = false, int maxAsyncIterations = 50)
    {
        // avoidLineOfSight, doAsync and maxAsyncIterations are ignored and the answer comes at
        // once, whereas the game with doAsync spreads the search over frames and clears this flag
        // until it is done.
        gotFarthestNodeAsync = true;
        var nodes = allAINodes.OrderByDescending(n => Vector3.Distance(pos, n.transform.position)).ToList();
        return nodes.Count == 0 ? null : nodes[System.Math.Min(offset, nodes.Count - 1)].transform;
    }

    /// <summary>
    /// Only a living player is checked here; the flags are ignored, and the game also refuses while
    /// the enemy is dead or stunned.
    /// </summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        var player = other.GetComponent<PlayerControllerB>();
        return player != null && !player.isPlayerDead ? player : null;
    }
}
