/*
 * Outpost piece that is shown only while its outpost holds requiresQuality, or always when that is
 * none. meshRoot is toggled separately because Reparent may move it out of this object's
 * hierarchy, where deactivating this object would not hide it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class OutpostFeature : MonoBehaviour
{
    [SerializeField]
    public DeployPointRandomizer.OutpostQualities requiresQuality;

    [NonSerialized]
    public DeployPointRandomizer dpr;

    [SerializeField]
    private Transform meshRoot;

    [SerializeField]
    public bool unlockable = true;

    public int alternateParent = -1;

    public void DecideIfQualificationsMet(List<DeployPointRandomizer.OutpostQualities> q)
    {
        bool nextActive = q.Contains(requiresQuality) || requiresQuality == DeployPointRandomizer.OutpostQualities.none;

        if (nextActive != gameObject.activeSelf)
        {
            gameObject.SetActive(nextActive);

            if (meshRoot)
            {
                meshRoot.gameObject.SetActive(nextActive);
            }
        }

    }

    public virtual void Reparent(Transform newParent)
	{
        if (meshRoot)
        {
            meshRoot.SetParent(newParent, false);
        }
    }
}
