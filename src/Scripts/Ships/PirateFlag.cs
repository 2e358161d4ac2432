/*
 * Drives a ship flag's cloth from the ship's velocity and wind each physics step, switches the
 * cloth off at low quality, and applies a bounty of 15 sixty seconds after Start.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PirateFlag : MonoBehaviour
{
    private Rigidbody rb;
    shipManager sm;
    [SerializeField] Cloth cloth;
    [SerializeField] GameObject mapMarkerPrefab;

    private void Awake()
    {
        sm = transform.root.GetComponent<shipManager>();
        rb = sm.rb;
    }

    private void Start()
    {
        StartCoroutine(LateApplyBounty());
    }
    IEnumerator LateApplyBounty()
    {
        yield return new WaitForSeconds(60);
        GiveBounty();
    }

    void GiveBounty()
    {
        if (sm.isServer)
        {
            sm.GiveBounty(15);
        }
        sm.startBounty = 15;
    }

    int lastLodLevel = 0;
    private void FixedUpdate()
    {
        cloth.externalAcceleration = -2 * rb.velocity + sm.wind;
        cloth.randomAcceleration = -2 * rb.velocity + sm.wind;
        // The cloth's enabled state changes only when qualityLevel changes, and the cloth
        // simulates only below level 2.
        if (sm.qualityLevel != lastLodLevel)
        {
            lastLodLevel = sm.qualityLevel;
            cloth.enabled = lastLodLevel < 2;
        }
    }
}
