/*
 * Damages ship parts that enter its trigger, at most once every checkTime seconds. OnTriggerEnter
 * collects colliders, and Update waits for the next check before sending damage for every part on
 * a ship this client has authority over. The collected set is then emptied. A saw sound plays
 * while hits keep coming.
 */
using System.Collections.Generic;
using UnityEngine;

public class KillZone : MonoBehaviour
{
    private float t = 0;
    private float checkTime = 0.3f;
    private int numberOfPartsHit = 0;
    private HashSet<Collider> partsInside = new HashSet<Collider>();

    [SerializeField] AudioSource sawAudio;
    [SerializeField] AudioSource buzzAudio;

    private float sawTime; // count-down in seconds to turn off saw sfx 

    private void Update()
    {
        // check every X seconds if there is damagable ship parts inside our collider
        t += Time.deltaTime;
        sawTime -= Time.deltaTime;
        sawTime = Mathf.Max(sawTime, 0);
        // Volume holds at 0.4 for the first half second after a hit and fades to 0 over the last
        // half; sawTime 0.25 gives 0.2.
        sawAudio.volume = Mathf.Clamp01(sawTime * 2) * 0.4f;

        if (t > checkTime)
        {
            t = 0f;
            // Only entries since the last check count, so a collider that stays inside without
            // re-entering is not damaged again.
            if (numberOfPartsHit > 0)
            {
                numberOfPartsHit = 0;
                DealDamage();    
            }
        }
    }

    private void DealDamage()
    {
        TryToDealDamage();
        partsInside.Clear();
    }

    private void OnTriggerEnter(Collider other)
    {
        partsInside.Add(other);
        numberOfPartsHit++;
    }

    public void TryToDealDamage()
    {
        if (playercontrol.localPC)
        {
            // play saw sound
            if (sawTime <= 0)
            {
                sawAudio.Play();
            }
            // Each hit resets the countdown to one second, and the clip restarts only after the
            // countdown has run out.
            sawTime = 1f;
        }

        HashSet<shipPart> hashset = new HashSet<shipPart>();
       
        HashSet<shipManager> uniqueShips = new HashSet<shipManager>();

        foreach (Collider col in partsInside)
        {
            if (col)
            {
                shipPart hitPart = damageManager.GetRootPart(col.gameObject);
                if (hitPart)
                {
                    // Build a list of ships for every part inside this colider
                    uniqueShips.Add(hitPart.sm);
                    hashset.Add(hitPart);
                }
            }
        }

        // Convert this HashSet to a regular Array to transmit
        foreach (shipManager sm in uniqueShips)
        {
            if (sm && sm.HasAuthority())
            {
                // Each ship gets one call that contains only its own part numbers.
                HashSet<shipPart> filtered = new HashSet<shipPart>(hashset);
                filtered.RemoveWhere(part => part.sm != sm);

                int[] buffer = new int[filtered.Count];
                int i = 0;

                foreach(shipPart part in filtered)
                {
                    buffer[i] = part.partNum;
                    i++;
                }

                playercontrol.localPC.cmds.auxiliaryCommands.DamagePartsWithProjectile(sm.gameObject, buffer, 100000, 100, null);
            }
        }

    }

    private void OnDestroy()
    {
        sawAudio.Stop();
        buzzAudio.Stop();
    }
}
