/*
 * A frame counter in Update feeds a cooldown that OnTriggerStay checks and resets, so damage
 * depends on both running on the same object.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Lazarus;

public class ElectricAreaDamage : NetworkBehaviour
{
    public BoxCollider damageDetectCollider;

    public AudioSource electricAudio;

    /// <summary>
    /// Seconds since the last hit. It starts at zero, so the first hit can't land until more than
    /// 0.25 s after spawn.
    /// </summary>
    private float damageIFrame;

    private void Start()
    {
        electricAudio.Play();
    }

    private void Update()
    {
        damageIFrame += Time.deltaTime;
    }

    private void OnTriggerStay(Collider other)
    {
        if (damageIFrame <= 0.25f) return;
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        // Each client damages only its own player.
        if (player != null && player == GameNetworkManager.Instance.localPlayerController && !player.isPlayerDead)
        {
            damageIFrame = 0f;
            player.DamagePlayer(LazarusAI.electricAttackDamage, true, true, CauseOfDeath.Electrocution, 3);
            Plugin.Logger.LogDebug("Player damaged " + player.playerUsername);
        }
    }
}
