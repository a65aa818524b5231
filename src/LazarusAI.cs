/*
 * Runs a multi-phase enemy that chases players, fakes its own death and rises again stronger.
 * Behaviour state 0 is phase one, 1 is playing dead, and 2 to 4 are phases two to four. Start
 * copies every per-phase setting from the mod config. DoAIInterval sets speed and chase logic per
 * state, while Update runs the timers that trigger the fake death, the phase 2–3 floor blast and
 * the phase 4 charge. Each action follows a ServerRpc-to-ClientRpc relay so every client runs the
 * same coroutine and effects, but only the owner writes agent speed and the ability cooldown. A
 * charge that touches a player becomes a neck-grab kill, which ends through the KillFinished or
 * StopKillAnimation RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Dusk;
using DawnLib;
using GameNetcodeStuff;
using Lazarus;
using Netcode.Extensions;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Lazarus
{
    /// <summary>
    /// Overrides the EnemyAI hooks Start, Update, DoAIInterval, OnCollideWithPlayer, HitEnemy,
    /// SetEnemyOutside and OnDestroy, and moves between phases through the base
    /// SwitchToBehaviourState.
    /// </summary>
    public class LazarusAI : EnemyAI
    {
        public GameObject electricityPrefab;

        /// <summary>
        /// Holds the blast effect spawned by shockArea so it can be destroyed after the blast or in
        /// OnDestroy. It is instantiated locally on each client, not network-spawned.
        /// </summary>
        private GameObject currentElectricityPrefab;

        //audio
        [Header("Audio")]
        public AudioClip[] roamingNoises;
        public AudioClip[] painNoises;
        public AudioClip[] deathNoises;
        public AudioClip[] humanPainNoises;
        public AudioClip zombiebreathing;
        public AudioClip humanbreathing;
        public AudioClip defibNoise;
        public AudioSource breathingAudio;
        public AudioClip hitSpark;
        public AudioClip[] hitFlesh;
        public AudioSource bodyNoises;
        public AudioClip strangulation;
        public AudioClip humanDeath;
        public AudioClip[] chargeGrunt;
        public AudioSource footsteps;

        //Materials
        [Header("Level Materials")]
        public Material lvl1mat;
        public Material lvl2mat;
        public Material lvl3mat;
        public Material lvl4mat;
        public Material eyeMat;
        public Material[] overallsArray;
        
        //particles
        [Header("Particle Systems")]
        public ParticleSystem zombieRot;
        public ParticleSystem resurrectVFX;
        public ParticleSystem hitVFX;
        public ParticleSystem armElectric;

        //Other
        private System.Random enemyRandom;
        private bool chooseDeathAnim = false;
        /// <summary>
        /// True from the start of playDead until FinishResurrectClientRpc. While set, Update forces
        /// the stun timer to -1 each frame and HandlePlayerChase does nothing.
        /// </summary>
        private bool isResurrecting = false;
        /// <summary>
        /// Play-dead length sent to clients by fakeKillEnemy. It starts at the phase 1 value and is
        /// replaced on resurrecting into phases 2 and 3; phase 4 keeps the phase 3 value.
        /// </summary>
        private float deathTime;
        /// <summary>
        /// Seconds since the last melee hit or finished kill. OnCollideWithPlayer needs at least 2
        /// before it hits again.
        /// </summary>
        private float timeSinceLastAttack;
        private float randomGroanTimer;
        /// <summary>
        /// Owner-side time spent in a phase. Once it reaches that phase's natural death setting, a
        /// fake death is requested.
        /// </summary>
        private float naturalDeathTimer;
        /// <summary>
        /// State index in use just before the fake death. SetState, playDead and the skin
        /// transition all read it to pick the next phase.
        /// </summary>
        private int previousState;
        /// <summary>
        /// Server-side guard set by GrabPlayerByNeckServerRpc, so a burst of charge collisions
        /// starts only one grab.
        /// </summary>
        private bool serverIsGrabbing = false;
        /// <summary>
        /// Together with isExecutingKill, marks a neck-grab kill in progress. It is set on the
        /// server at grab time and on clients by GrabPlayerClientRpc, and cleared by both
        /// kill-ending RPCs.
        /// </summary>
        private bool hasStartedKillAnim = false;
        private bool isExecutingKill = false;
        /// <summary>
        /// Set on every client by startChargeClientRpc. While true, Update ramps the speed and
        /// animator speed, and OnCollideWithPlayer turns contact into a grab instead of a melee
        /// hit.
        /// </summary>
        private bool isCharging = false;
        /// <summary>
        /// Set by the colliding client when a charge reaches a player. chargeAtPlayer reads it to
        /// skip the recovery pause.
        /// </summary>
        private bool hasCollidedDuringCharge = false;
        /// <summary>
        /// True during the 1.5 s pause after a dash. DoAIInterval leaves agent speed alone so the
        /// reduced post-dash speed holds.
        /// </summary>
        private bool isChargeRecovering = false;
        /// <summary>
        /// True for the duration of a floor blast. It blocks melee collisions and the hurt
        /// animation, and lets the owner hold the agent still.
        /// </summary>
        private bool isCastingElectric = false;
        /// <summary>
        /// Counts toward a 5 s roll that may start playWithAlpha.
        /// </summary>
        private float alphaTimer;
        private Vector3 mainEntrancePosition;
        /// <summary>
        /// Real-time stamp of the last entrance teleport, written on every client. DoAIInterval
        /// uses it to require at least 3 s between entrance uses.
        /// </summary>
        private float timeAtLastUsingEntrance;
        /// <summary>
        /// Counts up in AI-interval steps while the current target is out of sight. It is reset
        /// whenever the target is seen or dropped.
        /// </summary>
        private float lostLOSTimer = 0f;
        /// <summary>
        /// Mirror of stunNormalizedTimer &gt;= 0, refreshed every frame in Update and read by the
        /// coroutines and collision handling.
        /// </summary>
        private bool isStunned = false;

        public AISearchRoutine zombSearch;

        /// <summary>
        /// Point the grabbed player is pinned to every frame of executionRoutine.
        /// </summary>
        public Transform grabPos;

        //Doors
        private DoorLock[] cachedDoors;
        /// <summary>
        /// Cached on first use by the entrance lookups. It is refilled only while null or empty.
        /// </summary>
        private EntranceTeleport[] allTeleports;

        // Kill Ability
        private PlayerControllerB targetPlayerHolder;
        /// <summary>
        /// Handle to executionRoutine, so either kill-ending RPC or a fresh grab can stop it.
        /// </summary>
        private Coroutine killPlayerCoroutine;
        private Coroutine chargeCoroutine;
        private Coroutine shockCoroutine;
        private Coroutine alphaCoroutine;
        /// <summary>
        /// Counts down in Update after a broken grab sets it to 3.
        /// </summary>
        private float killCooldown = 0f;

        /// <summary>
        /// Charge speed being ramped. Each new charge resets it to the phase 4 walking speed.
        /// </summary>
        private float currentChargeSpeed = 0f;
        private float maxChargeSpeed;
        private float chargeRampRate;
        private float dashDuration;
        private float electricAttackCooldown;
        private float grabAttackCooldown;

        //Renderers
        [Header("Renderers")]
        public SkinnedMeshRenderer skinRenderer;
        public SkinnedMeshRenderer overallsRenderer;

        /// <summary>
        /// Eye and skin emissive colours captured in Start. Glow effects multiply these and later
        /// restore the captured values.
        /// </summary>
        private Color baseEyeColor;
        private Color baseSkinEmis;

        private int startHP;
        private int lvl2HP;
        private int lvl3HP;
        private float lvl1NaturalDeathTimer;
        private float lvl2NaturalDeathTimer;
        private float lvl3NaturalDeathTimer;
        private float lvl1Speed;
        private float lvl2Speed;
        private float lvl3Speed;
        private float lvl4Speed;
        private float lvl1PlayDeadDuration;
        private float lvl2PlayDeadDuration;
        private float lvl3PlayDeadDuration;
        private int lvl1Damage;
        private int lvl2Damage;
        private int lvl3Damage;
        private int lvl4Damage;
        /// <summary>
        /// Static, so all instances share whichever value the most recent Start read.
        /// </summary>
        public static int electricAttackDamage;

        /// <summary>
        /// Melee damage for the current phase. It changes only in Start and
        /// FinishResurrectClientRpc.
        /// </summary>
        private int lvlDamageCurrent;
        private float lvl1doorspeedMult;
        private float lvl2doorspeedMult;
        private float lvl3doorspeedMult;
        private float lvl4doorspeedMult;

        private Vector3 lastSeenPlayerPos;
        /// <summary>
        /// Frames spent meeting the charge or blast conditions add up here. The ability fires once
        /// it passes 4 s. It is not cleared when the conditions lapse, so separate stretches of
        /// time add together.
        /// </summary>
        private float seeingPlayerTimer;
        /// <summary>
        /// Material whose emissive colour the glow effects change. It is refreshed from
        /// skinRenderer whenever a blast, charge or grab starts.
        /// </summary>
        private Material currentSkin;
        /// <summary>
        /// Owner-side time since the last blast or charge finished. It is compared with the phase's
        /// cooldown setting before another ability may start.
        /// </summary>
        private float abilityCooldown;

        public override void Start()
        {
            base.Start();
            // Every setting is read once here into plain value fields, so later config changes do
            // not affect an enemy that has already spawned.
            electricAttackDamage = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 2 & 3 electric attack damage").Value;
            startHP = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 1 HP").Value;
            lvl2HP = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 2 HP").Value;
            lvl3HP = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 3 HP").Value;
            lvl1NaturalDeathTimer = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 1 Natural death timer").Value;
            lvl2NaturalDeathTimer = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 2 Natural death timer").Value;
            lvl3NaturalDeathTimer = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 3 Natural death timer").Value;
            lvl1Speed = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 1 speed").Value;
            lvl2Speed = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 2 speed").Value;
            lvl3Speed = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 3 speed").Value;
            lvl4Speed = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 4 speed").Value;
            lvl1PlayDeadDuration = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 1 death duration").Value;
            lvl2PlayDeadDuration = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 2 death duration").Value;
            lvl3PlayDeadDuration = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 3 death duration").Value;
            lvl1Damage = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 1 damage").Value;
            lvl2Damage = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 2 damage").Value;
            lvl3Damage = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 3 damage").Value;
            lvl4Damage = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<int>("Level 4 damage").Value;
            lvl1doorspeedMult = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 1 door opening speed multiplier").Value;
            lvl2doorspeedMult = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 2 door opening speed multiplier").Value;
            lvl3doorspeedMult = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 3 door opening speed multiplier").Value;
            lvl4doorspeedMult = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 4 door opening speed multiplier").Value;

            maxChargeSpeed = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 4 Maximum charge speed").Value;
            chargeRampRate = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 4 Charge ramp rate").Value;
            dashDuration = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 4 Dash duration").Value;
            electricAttackCooldown = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 2 and 3 electric attack cooldown").Value;
            grabAttackCooldown = ContentHandler<ModContentHandler>.Instance.lazarusEnemyAssets.GetConfig<float>("Level 4 dash attack cooldown").Value;

            // Every client seeds from the same map seed and enemy index, so the overalls pick
            // below comes out the same everywhere.
            enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
            enemyHP = startHP;

            // Phase 1 values apply until the first resurrect swaps them in
            // FinishResurrectClientRpc.
            deathTime = lvl1PlayDeadDuration;

            lvlDamageCurrent = lvl1Damage;
            
            breathingAudio.clip = zombiebreathing;
            breathingAudio.Play();
            // Doors are captured once at spawn; doors that appear later are never checked for
            // bashing.
            cachedDoors = FindObjectsOfType<DoorLock>();

            //If spawned outside check outside nodes
            base.GetAINodes();
            // A spawn height above -80 counts as outside. The flag chooses which main entrance
            // position and which AI node tag are used below.
            isOutside = transform.position.y > -80;
            mainEntrancePosition = RoundManager.FindMainEntrancePosition(getTeleportPosition: true, isOutside);
            if (isOutside)
            {
                // Nodes are only looked up by tag when the base call left the array empty.
                if (allAINodes == null || allAINodes.Length == 0)
                {
                    allAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
                }
            }
            else
            {
                if (allAINodes == null || allAINodes.Length == 0)
                {
                    allAINodes = GameObject.FindGameObjectsWithTag("AINode");
                }
            }

            // Upper bound is exclusive, so every overalls material can be chosen. An empty array
            // would make the index invalid.
            overallsRenderer.SetMaterial(overallsArray[enemyRandom.Next(0, overallsArray.Length)]);

            agent.speed = lvl1Speed;

            baseEyeColor = eyeMat.GetColor("_EmissiveColor");
            baseSkinEmis = lvl4mat.GetColor("_EmissiveColor");

            openDoorSpeedMultiplier = lvl1doorspeedMult;

            zombieRot.Play();
            // The charge ramp starts from phase 4 walking speed rather than zero.
            currentChargeSpeed = lvl4Speed;
        }

        public override void Update()
        {
            base.Update();
            // Both timers advance on every client, independent of ownership.
            if (killCooldown > 0f)
                killCooldown -= Time.deltaTime;

            timeSinceLastAttack += Time.deltaTime;

            // These counters advance only on the owning client, so a client's values stand still
            // while it does not own the enemy.
            if (IsOwner)
            {
                abilityCooldown += Time.deltaTime;

                naturalDeathTimer += Time.deltaTime;

                // Example: with a phase 1 natural death setting of 60, after 60 s of owner time in
                // state 0 (not stunned or in a special animation) a fake death is requested and
                // the counter restarts. Phase 4 has no natural death.
                if (currentBehaviourStateIndex == 0 && !inSpecialAnimation && !isStunned)
                {
                    if (naturalDeathTimer >= lvl1NaturalDeathTimer)
                    {
                        killEnemyFakeServerRpc();
                        naturalDeathTimer = 0f;
                    }
                }
                if (currentBehaviourStateIndex == 2 && !inSpecialAnimation && !isStunned)
                {
                    if (naturalDeathTimer >= lvl2NaturalDeathTimer)
                    {
                        killEnemyFakeServerRpc();
                        naturalDeathTimer = 0f;
                    }
                }
                if (currentBehaviourStateIndex == 3 && !inSpecialAnimation && !isStunned)
                {
                    if (naturalDeathTimer >= lvl3NaturalDeathTimer)
                    {
                        killEnemyFakeServerRpc();
                        naturalDeathTimer = 0f;
                    }
                }
                // The charge needs a target, no charge or recovery in progress, and the cooldown
                // met. Then it fires after the shared 4 s sighting count.
                if(currentBehaviourStateIndex == 4 && targetPlayer != null && !inSpecialAnimation && !isCharging && !isChargeRecovering && abilityCooldown >= grabAttackCooldown && !isStunned)  
                {
                    seeingPlayerTimer += Time.deltaTime;
                    if(seeingPlayerTimer > 4f)
                    {
                        seeingPlayerTimer = 0f;
                        // The flag is set locally before the RPC round trip, so the next frame
                        // does not start a second charge.
                        isCharging = true;
                        currentChargeSpeed = lvl4Speed;
                        startChargeServerRpc();
                    }
                }

                // Phases 2 and 3 share the same sighting counter and cooldown logic for the floor
                // blast.
                if((currentBehaviourStateIndex == 2 || currentBehaviourStateIndex == 3) && targetPlayer != null && !isCastingElectric && !inSpecialAnimation && abilityCooldown >= electricAttackCooldown && !isStunned) 
                {
                    seeingPlayerTimer += Time.deltaTime;
                    if(seeingPlayerTimer > 4f)
                    {
                        seeingPlayerTimer = 0f;
                        isCastingElectric = true;
                        startBlastServerRpc();
                    }
                }

                // DoAIInterval keeps restoring the phase speed each interval, so the owner pins
                // the speed to zero every frame while the blast animation runs.
                if(isCastingElectric && inSpecialAnimation)
                {
                    agent.speed = 0f;
                }
            }

            if (isCharging)
            {
                // Example: walking speed 5, maximum 15, ramp rate 10 per second. The speed reaches
                // 15 after 1 s. At speed 10 the normalized value is 0.5, so the animator plays at
                // 1.5x.
                currentChargeSpeed = Mathf.MoveTowards(currentChargeSpeed, maxChargeSpeed, chargeRampRate * Time.deltaTime);
                if (IsOwner)
                {
                    // Only the owner moves the agent, but every client runs the ramp so its
                    // animator speed matches.
                    agent.speed = currentChargeSpeed;
                }

                float normalized = Mathf.InverseLerp(lvl4Speed, maxChargeSpeed, currentChargeSpeed);
                creatureAnimator.speed = Mathf.Lerp(1f, 2f, normalized);
            }

            // Random.Range with int arguments returns 1 to 9. A value above 6 (7, 8 or 9) starts a
            // fade unless one is running, a 3-in-9 chance every 5 s outside states 1 and 4.
            // UnityEngine.Random is not shared, so fades happen independently on each client.
            if(currentBehaviourStateIndex != 1 && currentBehaviourStateIndex != 4)
            {
                alphaTimer += Time.deltaTime;
                if (alphaTimer > 5f)
                {
                    alphaTimer = 0f;
                    if (Random.Range(1, 10) > 6 && alphaCoroutine == null)
                    {
                        alphaCoroutine = StartCoroutine(playWithAlpha());
                    }
                }
            }

            // A stun timer at zero or above counts as stunned. While resurrecting, the timer is
            // forced to -1 every frame, so stuns cannot take hold.
            creatureAnimator.SetBool("isStunned", (stunNormalizedTimer >= 0f));
            if(isResurrecting)
            {
                stunNormalizedTimer = -1;
            }

            // On a stun, the server breaks any neck-grab with hitter -1 (no retarget), the owner
            // halts the agent, and a running charge is cancelled on this client.
            if (stunNormalizedTimer > 0f)
            {
                footsteps.mute = true;
                if (hasStartedKillAnim && IsServer)
                {
                    StopKillAnimationServerRpc(-1);
                }
                if (IsOwner)
                {
                    agent.speed = 0f;
                    agent.velocity = Vector3.zero;
                }
                if (isCharging)
                {
                    isCharging = false;
                    creatureAnimator.SetBool("isGrabbing", false); // Stop charge animation
                    creatureAnimator.speed = 1f; // Reset animation speed
                    if(chargeCoroutine != null) StopCoroutine(chargeCoroutine);
                    // The stopped dash cannot restore its glow or cooldown, so that is done here.
                    eyeMat.SetColor("_EmissiveColor", baseEyeColor);
                    currentSkin.SetColor("_EmissiveColor", baseSkinEmis);
                    if (IsOwner)
                    {
                        abilityCooldown = 0f;
                    }
                }

                
                Plugin.Logger.LogInfo("Zombie has been stunned");
            }
            else
            {
                footsteps.mute = false;
            }
            isStunned = (stunNormalizedTimer >= 0f);

            
            // 4.5 is compared against the squared distance, so a door counts when closer than
            // about 2.12 units. Only unlocked doors whose AnimatedObjectTrigger has boolValue
            // false start bashing, and the first match ends the scan.
            bool isBashingDoor = false;
            if (cachedDoors != null && currentBehaviourStateIndex != 1)
            {
                float sqrRadius = 4.5f;
                for (int i = 0; i < cachedDoors.Length; i++)
                {
                    var door = cachedDoors[i];
                    if (door == null || door.isLocked) continue;
                    if ((transform.position - door.transform.position).sqrMagnitude < sqrRadius)
                    {
                        var animTrigger = door.GetComponent<AnimatedObjectTrigger>();
                        if (animTrigger != null && !animTrigger.boolValue)
                        {
                            isBashingDoor = true;
                            break;
                        }
                       
                    }
                }
            }
            creatureAnimator.SetBool("isBashing", isBashingDoor);
            if(isBashingDoor)
            {
                Plugin.Logger.LogInfo("Zombie is bashing door");
                // This zeroes speed on every client, not only the owner.
                agent.speed = 0f;
            }

            // A roll from 1 to 9 above 5 (6 to 9) plays a groan, a 4-in-9 chance every 5 s.
            if (currentBehaviourStateIndex != 1 && currentBehaviourStateIndex != 3 && currentBehaviourStateIndex != 4) //Play groan sound if not phase 3 or playing dead
            {
                randomGroanTimer += Time.deltaTime;
                if (randomGroanTimer > 5f)
                {
                    randomGroanTimer = 0f;
                    if (Random.Range(1, 10) > 5)
                    {
                        Plugin.Logger.LogDebug("  Playing random groan SFX");
                        creatureSFX.PlayOneShot(roamingNoises[enemyRandom.Next(0, roamingNoises.Length)]);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per AI interval and picks speed and movement by state. Ability triggers and
        /// timers live in Update instead.
        /// </summary>
        public override void DoAIInterval() //Handles behavioural states
        {
            base.DoAIInterval();

            


            switch (currentBehaviourStateIndex)
            {
                case 0: //Phase 1
                    {
                        HandlePlayerChase();
                        agent.speed = lvl1Speed;
                        break;
                    }
                case 1: //Playing dead
                    {
                        agent.speed = 0f;
                        moveTowardsDestination = false;
                        break;
                    }
                case 2: //Phase 2
                    {
                        agent.speed = lvl2Speed;
                        HandlePlayerChase();
                        break;
                    }
                case 3: //Phase 3
                    {
                        agent.speed = lvl3Speed;
                        HandlePlayerChase();
                        break;
                    }
                case 4:  //Phase 4
                    {
                        // The dash ramp and post-dash speed are left untouched here, or every
                        // interval would reset them to walking speed.
                        if (!isCharging && !isChargeRecovering)
                        {
                            agent.speed = lvl4Speed;
                        }

                        HandlePlayerChase();
                        // Entrance use happens only in phase 4. Within 2.5 units of the nearest
                        // entrance on its side, and at least 3 s after the last teleport, the
                        // enemy moves to the paired entrance on the other side. The 3 s gap keeps
                        // it from being sent straight back, since it arrives beside the other
                        // door.
                        EntranceTeleport closestDoor = GetClosestDoorToLazarus();
                        if (closestDoor != null)
                        {
                            if (Vector3.Distance(transform.position, closestDoor.transform.position) < 2.5f)
                            {
                                if (Time.realtimeSinceStartup - timeAtLastUsingEntrance > 3f)
                                {
                                    EntranceTeleport correspondingDoor = GetCorrespondingDoor(closestDoor);
                                    if (correspondingDoor != null)
                                    {
                                        // The paired door's entrancePoint is preferred as the
                                        // arrival spot, with the door's own position as the
                                        // fallback.
                                        if(correspondingDoor.entrancePoint != null)
                                        {
                                            // Passing !isOutside flips the side, because the
                                            // paired door is always on the opposite side.
                                            TeleportEnemyAndSync(correspondingDoor.entrancePoint.position, !isOutside);
                                        }

                                        else
                                        {
                                            TeleportEnemyAndSync(correspondingDoor.transform.position, !isOutside);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Keeps or drops targetPlayer each AI interval and steers toward it or starts a search. It
        /// also decides which client owns the enemy while chasing.
        /// </summary>
        private void HandlePlayerChase()
        {
            if (isResurrecting)
                return;

            // With no target, a non-host owner first hands ownership to the client of the first
            // player slot. If a player is then found in sight, ownership moves to that player's
            // client, so the chased player's machine drives the agent.
            if (targetPlayer == null)
            {
                lostLOSTimer = 0f;
                if (IsOwner && !IsServer) {
                    ChangeOwnershipOfEnemy(StartOfRound.Instance.allPlayerScripts[0].actualClientId); 
                }
                if (TargetClosestPlayer(bufferDistance: 4f, requireLineOfSight: true, viewWidth: 70))
                {
                    StopSearch(zombSearch);
                    ChangeOwnershipOfEnemy(targetPlayer.actualClientId);
                    SetMovingTowardsTargetPlayer(targetPlayer);
                }
                else if (!zombSearch.inProgress)
                {
                    StartSearch(transform.position, zombSearch);
                }
                return;
            }

            // isInsideFactory equal to isOutside means the player is on the other side of the
            // building walls from the enemy, so the target is dropped.
            if (targetPlayer.isPlayerDead || targetPlayer.isInsideFactory == isOutside)
            {
                targetPlayer = null;
                movingTowardsTargetPlayer = false;
                lostLOSTimer = 0f;
                StartSearch(transform.position, zombSearch);
                return;
            }

            // Still in same zone — check LOS
            if (CheckLineOfSightForPlayer(70f, 60) == targetPlayer)
            {
                // Seeing the target clears the lost-sight count and records where it was last
                // seen, for the search after losing it.
                lostLOSTimer = 0f;
                lastSeenPlayerPos = targetPlayer.transform.position;
                

                if (!movingTowardsTargetPlayer)
                {
                    SetMovingTowardsTargetPlayer(targetPlayer);
                }

                return;
            }
            else
            {
                // The count grows by the interval length per missed check. Example: with a 0.2 s
                // interval, 0.2 × 17 = 3.4 is still under 3.5, so the 18th missed check drops the
                // target.
                lostLOSTimer += AIIntervalTime;
            }

            // Lost LOS long enough — drop target and search around last known pos
            if (lostLOSTimer >= 3.5f)
            {
                // The search is centred on the last seen position rather than the enemy's own.
                targetPlayer = null;
                movingTowardsTargetPlayer = false;
                lostLOSTimer = 0f;
                StartSearch(lastSeenPlayerPos, zombSearch);
            }
        }

        /// <summary>
        /// Any client may request the blast; the server only relays it so every client plays it.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void startBlastServerRpc()
        {
            startBlastClientRpc();
        }

        [ClientRpc]
        private void startBlastClientRpc()
        {
            // The voice pick by phase matches the hurt sounds: zombie pain in phase 2, human pain
            // in phase 3.
            if (currentBehaviourStateIndex == 3)
            {
                creatureVoice.PlayOneShot(humanPainNoises[enemyRandom.Next(0, humanPainNoises.Length)]);
            }
            if (currentBehaviourStateIndex == 2)
            {
                creatureVoice.PlayOneShot(painNoises[enemyRandom.Next(0, painNoises.Length)]);
            }
            creatureAnimator.SetTrigger("smashFloor");

            // Set on every client so melee collisions and the hurt animation are suppressed
            // everywhere during the blast.
            isCastingElectric = true;
            if (IsOwner)
            {
                // Only the owner sets the special-animation flag, which makes Update hold the
                // agent at zero speed.
                inSpecialAnimation = true;
            }

            if (shockCoroutine != null) StopCoroutine(shockCoroutine);

            // Eye emission goes to 30x and skin emission to 8x their captured base colours.
            eyeMat.SetColor("_EmissiveColor", baseEyeColor * 30f);
            currentSkin = skinRenderer.GetMaterial();
            currentSkin.SetColor("_EmissiveColor", baseSkinEmis * 8f);
            shockCoroutine = StartCoroutine(shockArea());
        }

        /// <summary>
        /// Blast timeline: at 0.5 s the effect spawns at the enemy's position. At 1.5 s the owner
        /// is released and the cooldown restarts. At 3 s the effect is destroyed.
        /// </summary>
        private IEnumerator shockArea()
        {
            yield return new WaitForSeconds(0.5f);
            currentElectricityPrefab = Instantiate(electricityPrefab, transform.position, transform.rotation);
            yield return new WaitForSeconds(1f);
            if (IsOwner)
            {
                inSpecialAnimation = false;
                // Resetting here on the owner means the next blast needs a full cooldown counted
                // from the blast's end.
                abilityCooldown = 0f; //Cooldown is reset when animation is done, not when it stars
            }

            isCastingElectric = false;
            yield return new WaitForSeconds(1.5f);
            Destroy(currentElectricityPrefab);
            currentElectricityPrefab = null;
            
        }

        /// <summary>
        /// Relays the charge start to all clients, whichever client sent it.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void startChargeServerRpc()
        {
            startChargeClientRpc();
        }

        [ClientRpc]
        private void startChargeClientRpc()
        {
            armElectric.Play();
            creatureSFX.PlayOneShot(defibNoise);
            creatureVoice.PlayOneShot(chargeGrunt[enemyRandom.Next(0, chargeGrunt.Length)]);
            creatureAnimator.SetBool("isGrabbing", true);
            // Set on every client so Update's ramp and OnCollideWithPlayer's grab path run
            // everywhere.
            isCharging = true;
            // Cleared before the coroutine starts so its opening check only sees collisions from
            // this charge.
            hasCollidedDuringCharge = false;
            if (chargeCoroutine != null) StopCoroutine(chargeCoroutine);
            eyeMat.SetColor("_EmissiveColor", baseEyeColor * 30f);
            currentSkin = skinRenderer.GetMaterial();
            currentSkin.SetColor("_EmissiveColor", baseSkinEmis * 8f);
            chargeCoroutine = StartCoroutine(chargeAtPlayer());
        }

        /// <summary>
        /// Runs the dash for dashDuration seconds, then a 1.5 s recovery at reduced speed. A stun
        /// at any point ends it early with the glow and animator speed restored. A grab stops it
        /// from GrabPlayerClientRpc.
        /// </summary>
        private IEnumerator chargeAtPlayer()
        {
            if (hasCollidedDuringCharge)
            {
                if (IsOwner)
                {
                    abilityCooldown = 0f;
                }
                creatureAnimator.SetBool("isGrabbing", false);
                isCharging = false;
                yield break;
            }

            // If we're no longer charging or target is gone, bail early
            if (IsOwner && targetPlayer == null)
            {
                // The owner abandons a charge that has no target and restarts the cooldown.
                creatureAnimator.SetBool("isGrabbing", false);
                isCharging = false;
                abilityCooldown = 0f;
                yield break;
            }

            if (isStunned)
            {

                // An enemy stunned at the start of the charge ends it before the dash loop begins.
                creatureAnimator.SetBool("isGrabbing", false);
                isCharging = false;
                yield break;
            }




            // The dash length is counted in frame time, so it follows the game clock.
            float elapsed = 0f;

            while (elapsed < dashDuration)
            {
                if (isStunned)
                {
                    creatureAnimator.SetBool("isGrabbing", false);
                    isCharging = false;
                    creatureAnimator.speed = 1f;
                    // A stun mid-dash restores the base glow, since the normal recovery branch
                    // will not run.
                    eyeMat.SetColor("_EmissiveColor", baseEyeColor);
                    currentSkin.SetColor("_EmissiveColor", baseSkinEmis);
                    if (IsOwner)
                    {
                        abilityCooldown = 0f;
                    }
                    yield break;
                }

                elapsed += Time.deltaTime;
                yield return null;
            }

            creatureAnimator.SetBool("isGrabbing", false);
            isCharging = false;
            creatureAnimator.speed = 1f; // Reset animation speed
            // On the owner, speed 3 holds through the recovery pause because DoAIInterval skips
            // phase 4 speed while isChargeRecovering is set.
            if (IsOwner)
            {
                isCharging = false;
                seeingPlayerTimer = 0f;
                agent.speed = 3f; //Post dash stun   
                isChargeRecovering = true;
                abilityCooldown = 0f; 
            }

            if (hasCollidedDuringCharge)
            {
                // After a contact, recovery ends at once and the glow is left as is for the grab
                // that follows.
                isChargeRecovering = false;
                yield break;
            }

            // Small delay before resuming
            yield return new WaitForSeconds(1.5f);

            
            // After the pause, the glow returns to base on every client. The owner restores
            // walking speed only if not stunned.
            isChargeRecovering = false;
            eyeMat.SetColor("_EmissiveColor", baseEyeColor);
            currentSkin.SetColor("_EmissiveColor", baseSkinEmis);
            if (IsOwner && !isStunned)
            {
                agent.speed = lvl4Speed;
            }
        }


        /// <summary>
        /// Accepts a grab request from the colliding client. The server ignores it while any grab
        /// or kill flag is set, or if that player slot is empty or dead.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void GrabPlayerByNeckServerRpc(int playerId)
        {
            if (serverIsGrabbing || hasStartedKillAnim || isExecutingKill)
                return;

            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
            if (player == null || player.isPlayerDead)
            {
                return;
            }

            // The flags are set on the server before the relay, so collisions arriving before the
            // client RPC are turned away.
            serverIsGrabbing = true;
            hasStartedKillAnim = true;
            isExecutingKill = true;

            GrabPlayerClientRpc(playerId);
        }

        [ClientRpc]
        private void GrabPlayerClientRpc(int playerId)
        {
            // Any earlier kill coroutine and the charge coroutine are stopped, so the charge's
            // recovery branch cannot change speed or glow during the kill.
            if (killPlayerCoroutine != null)
            {
                StopCoroutine(killPlayerCoroutine);
            }
            if (chargeCoroutine != null)
            {
                StopCoroutine(chargeCoroutine);
            }

            isChargeRecovering = false;
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];

            isCharging = false;
            seeingPlayerTimer = 0f;

            targetPlayerHolder = player;
            // Marking the player as held by this enemy is what executionRoutine watches. If
            // anything else clears or changes that field, the kill stops.
            targetPlayerHolder.inAnimationWithEnemy = this;
            inSpecialAnimation = true;
            hasStartedKillAnim = true;
            isExecutingKill = true;
            creatureAnimator.SetBool("isGrabbing", false);
            // The grab pose is dropped and the execution animation takes over.
            creatureAnimator.SetBool("isExecuting", true); // Trigger kill animation
            killPlayerCoroutine = StartCoroutine(executionRoutine(targetPlayerHolder));
            
        }

        /// <summary>
        /// Holds the victim at grabPos for 1.5 s on every client. The server's copy then asks for
        /// the kill to finish.
        /// </summary>
        private IEnumerator executionRoutine(PlayerControllerB victim)
        {
            if (IsOwner)
            {
                agent.speed = 0f;
            }
            // Look input is disabled on the held player's controller on every client, and is
            // restored by either kill-ending RPC.
            targetPlayerHolder.disableLookInput = true;

            // The body turns only on the horizontal plane toward the eye, while the camera gets
            // the full direction including pitch.
            Vector3 lookDir = (eye.position - victim.gameplayCamera.transform.position).normalized;
            victim.transform.rotation = Quaternion.LookRotation(new Vector3(lookDir.x, 0f, lookDir.z));
            victim.gameplayCamera.transform.rotation = Quaternion.LookRotation(lookDir);

            victim.isInElevator = false;
            victim.isInHangarShipRoom = false;
            creatureSFX.PlayOneShot(strangulation);

            //Hand eye effect
            eyeMat.SetColor("_EmissiveColor", baseEyeColor * 30f);
            currentSkin = skinRenderer.GetMaterial();
            currentSkin.SetColor("_EmissiveColor", baseSkinEmis * 8f);

            creatureAnimator.speed = 1f;

            float elapsed = 0f;
            float duration = 1.5f;

            // Continue holding until duration elapses or the target exits mid‐anim
            while (elapsed < duration)
            {
                // A stun exits without an RPC here, because Update's stun branch already sends the
                // stop request from the server.
                if (isStunned)
                {
                    yield break;
                }
                if (IsOwner)
                {
                    agent.speed = 0f;
                    agent.velocity = Vector3.zero;
                }
                if (victim == null)
                {
                    // Only the server sends the stop, with hitter -1, so a lost, released or dead
                    // victim ends the grab once for everyone.
                    if (IsServer) StopKillAnimationServerRpc(-1);
                    yield break;
                }
                else if (victim.inAnimationWithEnemy != this)
                {
                    if (IsServer) StopKillAnimationServerRpc(-1);
                    yield break;
                }
                else if (victim.isPlayerDead)
                {
                    if (IsServer) StopKillAnimationServerRpc(-1);
                    yield break;
                }
                else if (!(hasStartedKillAnim && isExecutingKill) || isEnemyDead)
                {
                    yield break;
                }

                // Continuously snap to grabPos. The player's position is overwritten every frame, so
                // the victim cannot move out of the hold.
                victim.transform.position = grabPos.position;
                

                elapsed += Time.deltaTime;
                yield return null;
            }

            timeSinceLastAttack = 0f;
            if (IsServer)
            {
                // Only the server's coroutine reports completion, so the kill is applied once even
                // though every client runs this routine.
                KillFinishedServerRpc((int)victim.playerClientId);
            }

        }

        [ServerRpc(RequireOwnership = false)]
        public void KillFinishedServerRpc(int playerId)
        {
            // The kill goes ahead if either flag is still set. It is rejected only when a stop has
            // already cleared both.
            if (!hasStartedKillAnim && !isExecutingKill)
            {
                return;
            }
            KillFinishedClientRpc(playerId);
        }

        [ClientRpc]
        public void KillFinishedClientRpc(int playerId)
        {
            

            if (targetPlayerHolder != null)
            {
                targetPlayerHolder.disableLookInput = false;
            }
            creatureSFX.Stop();

            //Hand eye effect
            eyeMat.SetColor("_EmissiveColor", baseEyeColor);
            currentSkin.SetColor("_EmissiveColor", baseSkinEmis);

            if (playerId >= 0 && playerId < StartOfRound.Instance.allPlayerScripts.Length)
            {
                var victim = StartOfRound.Instance.allPlayerScripts[playerId];
                // Only the client whose local player is the victim applies the 100 damage, so the
                // kill happens once across the network.
                if (victim != null && victim == GameNetworkManager.Instance.localPlayerController && !victim.isPlayerDead)
                {
                    victim.DamagePlayer(100, true, true, CauseOfDeath.Strangulation, 1);
                }
            }
            // Kill whatever coroutine we started earlier
            if (killPlayerCoroutine != null)
            {
                StopCoroutine(killPlayerCoroutine);
            }

            // Clear the animation flag
            hasStartedKillAnim = false;
            inSpecialAnimation = false;
            serverIsGrabbing = false;
            isExecutingKill = false;

            Debug.Log("EAR: Kill finished.");
            // Release the grab references
            if (targetPlayerHolder != null)
            {
                targetPlayerHolder.inAnimationWithEnemy = null;
                targetPlayerHolder = null;
            }
            
            creatureAnimator.SetBool("isExecuting", false);

            Debug.Log($"!!Lazarus Client!!: Finished kill called. IsOwner={IsOwner}");

            // A non-host owner returns ownership to client id 0 once the kill ends.
            if (IsOwner && !IsServer)
            {
                ChangeOwnershipOfEnemy(0);
            }
        }

        [ServerRpc(RequireOwnership = false)]
        public void StopKillAnimationServerRpc(int hitterId)
        {
            StopKillAnimationClientRpc(hitterId);

            
        }

        [ClientRpc]
        public void StopKillAnimationClientRpc(int hitterId)
        {
            // Holds the player who broke the grab, if any.
            PlayerControllerB hitter = null;

            if (targetPlayerHolder != null)
            {
                targetPlayerHolder.disableLookInput = false;
            }

            //Hand eye effect
            eyeMat.SetColor("_EmissiveColor", baseEyeColor);
            currentSkin.SetColor("_EmissiveColor", baseSkinEmis);

            if (killPlayerCoroutine != null)
            {
                StopCoroutine(killPlayerCoroutine);
            }

            // Clear the grab/hold state
            if (targetPlayerHolder != null)
            {
                targetPlayerHolder.inAnimationWithEnemy = null;
                targetPlayerHolder = null;
            }
            inSpecialAnimation = false;
            hasStartedKillAnim = false;
            serverIsGrabbing = false;
            isExecutingKill = false;


            // Sets a 3 s count that Update runs down.
            killCooldown = 3f;
            

            creatureAnimator.SetBool("isExecuting", false);

            // When a player's hit broke the grab, the server makes that player the new target. -1
            // means no hitter.
            if(hitterId != -1)
            {
                hitter = StartOfRound.Instance.allPlayerScripts[hitterId];

                if (hitter != null && IsServer)
                {
                    targetPlayer = hitter;
                }
            }

            

            Debug.Log($"!!EAR Client!!t: Stop kiill anim called. IsOwner={IsOwner}");

            // As after a finished kill, a non-host owner hands ownership back to client id 0.
            if (IsOwner && !IsServer)
            {
                ChangeOwnershipOfEnemy(0);
            }
        }

        /// <summary>
        /// Returns the nearest entrance on the enemy's current side, or null if there is none.
        /// Outside, only doors leading into the building qualify; inside, only the ones leading
        /// out. This is a linear scan over all teleports.
        /// </summary>
        private EntranceTeleport GetClosestDoorToLazarus()
        {
            // Cache once per spawn
            if (allTeleports == null || allTeleports.Length == 0)
            {
                allTeleports = FindObjectsOfType<EntranceTeleport>();
            }

            EntranceTeleport closest = null;
            float minDist = float.MaxValue;

            foreach (EntranceTeleport door in allTeleports)
            {
                // keep only doors that LEAD INSIDE when we are outside, and vice-versa
                if (door.isEntranceToBuilding == isOutside)
                {
                    float dist = Vector3.Distance(transform.position,
                                                  door.transform.position);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        closest = door;
                    }
                }
            }
            return closest;
        }

        /// <summary>
        /// Finds the other end of an entrance: same entranceId, opposite isEntranceToBuilding. The
        /// first match wins, and null is returned if none exists.
        /// </summary>
        private EntranceTeleport GetCorrespondingDoor(EntranceTeleport currentDoor)
        {
            if (currentDoor == null) return null;

            if (allTeleports == null || allTeleports.Length == 0)
            {
                allTeleports = FindObjectsOfType<EntranceTeleport>();
            }

            foreach (var door in allTeleports)
            {
                if (door.entranceId == currentDoor.entranceId
                    && door.isEntranceToBuilding == !currentDoor.isEntranceToBuilding)
                {
                    return door;
                }
            }
            return null;
        }

        

        /// <summary>
        /// Only the owner moves and then asks the server to broadcast. Calls on other clients do
        /// nothing.
        /// </summary>
        private void TeleportEnemyAndSync(Vector3 pos, bool setOutside)
        {
            // Local side‐effect on the owner only
            if (IsOwner)
            {
                TeleportEnemy(pos, setOutside);
                TeleportEnemyServerRpc(pos, setOutside);
            }
        }

        /// <summary>
        /// RequireOwnership is true, so only the owning client may send this.
        /// </summary>
        [ServerRpc(RequireOwnership = true)]
        public void TeleportEnemyServerRpc(Vector3 pos, bool setOutside)
        {
            TeleportEnemyClientRpc(pos, setOutside);
        }

        [ClientRpc]
        public void TeleportEnemyClientRpc(Vector3 pos, bool setOutside)
        {
            // The owner already moved itself before sending, so it skips the repeat.
            if (!IsOwner)
            {
                TeleportEnemy(pos, setOutside);
            }
        }

        private void TeleportEnemy(Vector3 pos, bool setOutside)
        {

            // Stamped on every client, so the 3 s entrance gap still holds if ownership moves
            // right after a teleport.
            timeAtLastUsingEntrance = Time.realtimeSinceStartup;
            if (IsOwner)
            {
                // The NavMeshAgent is switched off while the transform moves, so it does not pull
                // the enemy back to its old spot on the mesh.
                agent.enabled = false;
                transform.position = pos;
                agent.enabled = true;
            }
            else
            {
                transform.position = pos;
            }

            serverPosition = pos;
            SetEnemyOutside(setOutside);

            mainEntrancePosition = RoundManager.FindMainEntrancePosition(getTeleportPosition: true, isOutside);

            // The door sound plays at the main entrance for the new side, whichever entrance was
            // actually used, and is also sent over walkie-talkies.
            EntranceTeleport finalDoor = RoundManager.FindMainEntranceScript(setOutside);
            if (finalDoor != null && finalDoor.doorAudios != null && finalDoor.doorAudios.Length > 0)
            {
                finalDoor.entrancePointAudio.PlayOneShot(finalDoor.doorAudios[0]);
                WalkieTalkie.TransmitOneShotAudio(finalDoor.entrancePointAudio, finalDoor.doorAudios[0]);
            }
        }

        /// <summary>
        /// Also refreshes the main entrance position for the new side. Any running search is
        /// stopped so the next HandlePlayerChase starts a fresh one.
        /// </summary>
        public override void SetEnemyOutside(bool outside = false)
        {
            base.SetEnemyOutside(outside);
            mainEntrancePosition = RoundManager.FindMainEntrancePosition(getTeleportPosition: true, isOutside);
            if (zombSearch.inProgress)
            {
                StopSearch(zombSearch);
            }
        }

        /// <summary>
        /// Any client may ask for a fake death; the server decides in fakeKillEnemy.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void killEnemyFakeServerRpc()
        {
            fakeKillEnemy();
        }

        private void fakeKillEnemy()
        {
            if (!IsServer) return;
            // A request while already playing dead is ignored, so repeated HP-zero hits or timers
            // do not restart the sequence.
            if (currentBehaviourStateIndex == 1) return;

            // Ownership goes to the client of the first player slot for the whole death sequence.
            ChangeOwnershipOfEnemy(StartOfRound.Instance.allPlayerScripts[0].actualClientId);

            previousState = currentBehaviourStateIndex;
            

            // Phase 4 never plays dead. Only ownership and previousState change.
            if (currentBehaviourStateIndex != 4)
            {
                SwitchToBehaviourState(1);
                // The server picks the death animation and sends its name, so every client plays
                // the same one.
                string anim = (enemyRandom.Next(0, 2) == 0) ? "death1" : "death2";
                fakeDeathSequenceClientRpc(deathTime, anim, previousState);
            }
        }

        /// <summary>
        /// The server's deathTime and previousState are passed in, so every client times and voices
        /// the death the same way.
        /// </summary>
        [ClientRpc]
        private void fakeDeathSequenceClientRpc(float deathTime, string deathAnim, int prevState)
        {
            previousState = prevState;
            StartCoroutine(playDead(deathTime, deathAnim));
            breathingAudio.Stop();
        }

        /// <summary>
        /// Every client runs this. Example: deathTime 10 gives a 4 s still wait, then the server
        /// starts the 6 s skin swap (3 s out, 3 s in), then 6 s more before the revive. deathTime 3
        /// gives a 0.5 s wait and 2.5 s more, so the swap finishes after the revive. Stats change 4
        /// s after the revive.
        /// </summary>
        private IEnumerator playDead(float deathTime, string deathAnim)
        {
            // Clearing the target and movement here stops any chase while the body lies still.
            isResurrecting = true;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            creatureAnimator.SetBool(deathAnim, true);

            // Phases 1 and 2 die with zombie sounds and phase 3 with human pain sounds.
            if(previousState == 0 || previousState == 2)
            {
                creatureSFX.PlayOneShot(deathNoises[enemyRandom.Next(0, deathNoises.Length)]);

            }

            if(previousState == 3)
            {
                creatureSFX.PlayOneShot(humanPainNoises[enemyRandom.Next(0, humanPainNoises.Length)]);
            }

            // Compute how long the dissolve will take (6s) so that we start the dissolve
            // exactly at (deathTime - 6s). If deathTime is small (i.e. < 6s) we just clamp
            float totalDissolveTime = 6f;
            float deadWaitTime = Mathf.Max(0.5f, deathTime - totalDissolveTime);
            yield return new WaitForSeconds(deadWaitTime);

            // At this point, we still have totalDissolveTime (or deathTime, if deathTime < totalDissolveTime)
            // remaining before the corpse “reanimates.” Kick off dissolve on every client:
            if (IsServer)
            {
                // determine the target skin level based on previousState:
                //   previousState == 0 → lvl1 death → dissolve into lvl2
                //   previousState == 2 → lvl2 death → dissolve into lvl3
                //   previousState == 3 → lvl3 death → dissolve into lvl4
                int nextLvl = 2;
                // Any other previous state falls through to the default of level 2.
                if (previousState == 0) nextLvl = 2;
                else if (previousState == 2) nextLvl = 3;
                else if (previousState == 3) nextLvl = 4;

                TriggerSkinTransitionClientRpc(nextLvl);
            }

            // Wait for the remaining deathTime - deadWaitTime:
            yield return new WaitForSeconds(deathTime - deadWaitTime);
            // The defibrillator sound and resurrect effect mark the revive, once the full
            // deathTime has passed.
            creatureVoice.PlayOneShot(defibNoise);
            resurrectVFX.Play();

            // Reanimate by transitioning into the next state
            creatureAnimator.SetBool(deathAnim, false);

            // The natural death count restarts at the revive, so the new phase gets its full
            // timer.
            naturalDeathTimer = 0f;
            yield return new WaitForSeconds(4f);

            if (IsServer)
            {
                // The new index is passed to clients as an argument, so they apply stats from the
                // server's value rather than their own currentBehaviourStateIndex.
                SetState();
                FinishResurrectClientRpc(currentBehaviourStateIndex);
            }
        }

        /// <summary>
        /// Applies the new phase's animation, door speed, agent speed, damage and HP on every
        /// client. Entering phase 4 sets canDie false and leaves enemyHP and deathTime as they
        /// were.
        /// </summary>
        [ClientRpc]
        private void FinishResurrectClientRpc(int newState)
        {
            if (newState == 2)
            {
                creatureAnimator.SetTrigger("lvl2Walk");
                breathingAudio.Play();
                openDoorSpeedMultiplier = lvl2doorspeedMult;
                deathTime = lvl2PlayDeadDuration;
                agent.speed = lvl2Speed;
                lvlDamageCurrent = lvl2Damage;
                enemyHP = lvl2HP;
                Plugin.Logger.LogInfo($"Health is: {enemyHP}, Speed is {agent.speed}, death time is: {deathTime}.");
            }
            if (newState == 3)
            {
                creatureAnimator.SetTrigger("lvl3Walk");
                // From phase 3 on, the breathing switches to the human clip and the rot particles
                // stop.
                breathingAudio.clip = humanbreathing;
                openDoorSpeedMultiplier = lvl3doorspeedMult;
                deathTime = lvl3PlayDeadDuration;
                agent.speed = lvl3Speed;
                enemyHP = lvl3HP;
                lvlDamageCurrent = lvl3Damage;
                breathingAudio.Play();
                zombieRot.Stop();
                Plugin.Logger.LogInfo($"Health is: {enemyHP}, Speed is {agent.speed}, death time is: {deathTime}.");
            }

            if (newState == 4)
            {
                creatureAnimator.SetTrigger("lvl4Walk");
                breathingAudio.Play();
                zombieRot.Stop();
                openDoorSpeedMultiplier = lvl4doorspeedMult;
                agent.speed = lvl4Speed;
                lvlDamageCurrent = lvl4Damage;
                enemyType.canDie = false;
                Plugin.Logger.LogInfo($"CanDie: {enemyType.canDie}, Speed is {agent.speed}, death time is: {deathTime}.");
            }

            // Playing dead turned destination movement off, so it is restored here along with the
            // end of the resurrect guard.
            moveTowardsDestination = true;
            isResurrecting = false;
        }

        /// <summary>
        /// Server-only phase step: 0 to 2, 2 to 3, 3 to 4. Any other previous state leaves the
        /// state unchanged.
        /// </summary>
        private void SetState()
        {
            if (!IsServer) return;
            if (previousState == 0)
            {
                SwitchToBehaviourState(2);
            }
            else if (previousState == 2)
            {
                SwitchToBehaviourState(3);
            }
            else if (previousState == 3)
            {
                SwitchToBehaviourState(4);
            }
        }


        /// <summary>
        /// A blast effect still alive when the enemy is destroyed is cleaned up here.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            if (currentElectricityPrefab != null)
            {
                Destroy(currentElectricityPrefab);
            }
        }
        /// <summary>
        /// Checked in this order: dead or stunned, not a player, playing dead or casting. After the
        /// base handling, a charging enemy turns contact into a grab request. Otherwise a melee hit
        /// lands at most once every 2 s.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            if (isEnemyDead||isStunned)
            {
                return;
            }
            PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
            if (!player)
            {
                return;
            }
            if(currentBehaviourStateIndex == 1 || isCastingElectric) //Don't allow attacking if in "playing dead" state or casting aoe
            {
                return;
            }
            Plugin.Logger.LogDebug("  Zombie collided with player: " + other.gameObject.name);

            base.OnCollideWithPlayer(other);

            if(isCharging)
            {
                // A charge collision requests the neck grab once per contact. The local flag stops
                // chargeAtPlayer from running its recovery.
                PlayerControllerB grabTarget = MeetsStandardPlayerCollisionConditions(other, false, false);
                if (grabTarget != null && !inSpecialAnimation)
                {
                    hasCollidedDuringCharge = true;
                    GrabPlayerByNeckServerRpc((int)grabTarget.playerClientId);
                }
            }

            // No melee hit happens while charging or during a special animation, so the grab and
            // the blast are never joined by a bludgeon.
            if (timeSinceLastAttack < 2f || isCharging || inSpecialAnimation)
            {
                return;
            }
            PlayerControllerB hitPlayer = MeetsStandardPlayerCollisionConditions(other, false, false);
            if (hitPlayer != null)
            {
                timeSinceLastAttack = 0f;
                // Damage is the current phase's melee value, and the attack animation is relayed
                // to all clients.
                hitPlayer.DamagePlayer(lvlDamageCurrent, true, true, CauseOfDeath.Bludgeoning, 0);
                PlayAttackAnimationServerRpc();
                if (GameNetworkManager.Instance.localPlayerController != null)
                {
                    GameNetworkManager.Instance.localPlayerController.JumpToFearLevel(1f, true);
                }
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void PlayAttackAnimationServerRpc()
        {
            PlayAttackAnimationClientRpc();
        }

        [ClientRpc]
        private void PlayAttackAnimationClientRpc()
        {
            creatureAnimator.SetTrigger("attack");
        }

        /// <summary>
        /// Any hit during a neck-grab breaks it and passes the hitter's id, or -1, so the server
        /// can retarget the hitter. Hits while dead or playing dead are then ignored.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            
            if (isExecutingKill)
            {
                StopKillAnimationServerRpc(playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1);
            }

            if (isEnemyDead||currentBehaviourStateIndex == 1)
                return;

            // In phase 4, hit feedback is sent from whichever instance handles the hit. The server
            // sends it again below while HP stays above zero.
            if (currentBehaviourStateIndex == 4)
            {
                TakeDamageClientRpc();
            }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // HP drops by the hit's force. Example: phase 2 HP 5 with force-1 hits reaches 0 on
            // the fifth hit and asks for a fake death. In phase 4 HP is not reset, and a fake
            // death request changes only ownership.
            enemyHP -= force;

            if (enemyHP > 0)
            {
                if (IsServer)
                {
                    TakeDamageClientRpc();
                }
            }
            else
            {
                killEnemyFakeServerRpc();
            }

        }

        /// <summary>
        /// Plays hit feedback on every client. The hurt animation is skipped during the blast, and
        /// the pain voice follows the phase: zombie in 1 and 2, human in 3 and 4.
        /// </summary>
        [ClientRpc]
        private void TakeDamageClientRpc() 
        {
            if(!isCastingElectric)
            {
                creatureAnimator.SetTrigger("hurt");
            }
            hitVFX.Play();
            creatureVoice.PlayOneShot(hitSpark);
            bodyNoises.PlayOneShot(hitFlesh[enemyRandom.Next(0, hitFlesh.Length)]);
            if (currentBehaviourStateIndex == 0 || currentBehaviourStateIndex == 2)
            {

                creatureSFX.PlayOneShot(painNoises[enemyRandom.Next(0, painNoises.Length)]);
            }

            if (currentBehaviourStateIndex == 3 || currentBehaviourStateIndex == 4)
            {
                
                creatureSFX.PlayOneShot(humanPainNoises[enemyRandom.Next(0, humanPainNoises.Length)]);
            }
            Plugin.Logger.LogDebug("Zombie has been hurt :(");
        }

        /// <summary>
        /// Maps 2, 3 and 4 to their level materials; any other value falls back to the level 1
        /// material.
        /// </summary>
        [ClientRpc]
        private void TriggerSkinTransitionClientRpc(int targetLevel)
        {
            Material targetMaterial = lvl1mat;
            if (targetLevel == 2) targetMaterial = lvl2mat;
            else if (targetLevel == 3) targetMaterial = lvl3mat;
            else if (targetLevel == 4) targetMaterial = lvl4mat;

            StopCoroutine("TransitionSkinRoutine");
            if (alphaCoroutine != null) StopCoroutine(alphaCoroutine);
            alphaCoroutine = null;
            StartCoroutine(TransitionSkinRoutine(targetMaterial));
        }

        /// <summary>
        /// Dissolves the current skin out over 3 s, then swaps in a copy of the target material and
        /// dissolves it in over 3 s. The eye material follows the same cutoff throughout.
        /// </summary>
        private IEnumerator TransitionSkinRoutine(Material targetMaterial)
        {

            // Reading .material gives this renderer its own instance, so the fade does not touch
            // the shared asset.
            Material fromSkinMat = skinRenderer.material;

            float elapsed = 0f;
            float dissolveDuration = 3f;

            while (elapsed < dissolveDuration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / dissolveDuration);
                // Example: at 1.5 s, progress is 0.5 and the cutoff is 0.255, halfway from 0.01 to
                // 0.5.
                float cutoff = Mathf.Lerp(0.01f, 0.5f, progress);

                fromSkinMat.SetFloat("_AlphaCutoff", cutoff);
                eyeMat.SetFloat("_AlphaCutoff", cutoff);

                yield return null;
            }

            fromSkinMat.SetFloat("_AlphaCutoff", 0.5f);
            eyeMat.SetFloat("_AlphaCutoff", 0.5f);


            // The target is copied and starts fully cut at 0.5, so it appears without a visible
            // pop when assigned.
            Material toSkinMat = new Material(targetMaterial);
            toSkinMat.SetFloat("_AlphaCutoff", 0.5f);

            skinRenderer.material = toSkinMat;

            elapsed = 0f;

            while (elapsed < dissolveDuration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / dissolveDuration);
                float cutoff = Mathf.Lerp(0.5f, 0.01f, progress);

                toSkinMat.SetFloat("_AlphaCutoff", cutoff); 
                eyeMat.SetFloat("_AlphaCutoff", cutoff);

                yield return null;
            }

            toSkinMat.SetFloat("_AlphaCutoff", 0.01f);
            eyeMat.SetFloat("_AlphaCutoff", 0.01f);
        }

        /// <summary>
        /// Fades the current skin and the eyes to a cutoff of 0.3 over 4 s, then back to 0.01 over
        /// 4 s. That is 8 s in all, never reaching the full 0.5 used by the phase swap.
        /// </summary>
        private IEnumerator playWithAlpha()
        {
            Material material = skinRenderer.material;

            float elapsed = 0f;
            float dissolveDuration = 4f;

            // Dissolve towards transparent
            while (elapsed < dissolveDuration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / dissolveDuration);
                float cutoff = Mathf.Lerp(0.01f, 0.3f, progress);

                material.SetFloat("_AlphaCutoff", cutoff);
                eyeMat.SetFloat("_AlphaCutoff", cutoff);

                yield return null;
            }

            material.SetFloat("_AlphaCutoff", 0.3f);
            eyeMat.SetFloat("_AlphaCutoff", 0.3f);

            elapsed = 0f;
            // Reappear
            while (elapsed < dissolveDuration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / dissolveDuration);
                float cutoff = Mathf.Lerp(0.3f, 0.01f, progress);

                material.SetFloat("_AlphaCutoff", cutoff);
                eyeMat.SetFloat("_AlphaCutoff", cutoff);

                yield return null;
            }
            material.SetFloat("_AlphaCutoff", 0.01f);
            eyeMat.SetFloat("_AlphaCutoff", 0.01f);
            alphaCoroutine = null;
        }
    }
}
