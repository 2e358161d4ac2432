/*
 * Places a copy of an airman rig under rigTransform as a fixed pose: the rig's animation manager
 * and foot controllers are disabled, its four IK solver targets are pointed at scene transforms,
 * and a set of cosmetics is applied. With randomCosmetics on, Awake draws one cosmetic from each
 * of the first four cosmetic groups with a fixed seed, so one seed gives the same look as long as
 * the group contents stay the same.
 */
using System.Collections.Generic;
using UnityEngine;

public class PosedAirman : MonoBehaviour
{
    [SerializeField] GameObject airmanRigPrefab;
    Transform airmanRig;
    [SerializeField] Transform rigTransform;
    [SerializeField] RuntimeAnimatorController controllerOverride;

    public int randomCosmeticsSeed = 124;
    [SerializeField] Transform rightHandIKTarget, leftHandIKTarget, rightFootIKTarget, leftFootIKTarget;
    [SerializeField] QuestManager.Cosmetic[] cosmetics;
    [SerializeField] bool randomCosmetics;

    void Awake()
    {
        if(randomCosmetics && QuestManager.qm)
        {
            cosmetics = new QuestManager.Cosmetic[4];
            // The global random state is saved and restored around the seeded picks, so other
            // users of Random get their sequence undisturbed.
            var originalState = Random.state;
            Random.InitState(randomCosmeticsSeed);
            cosmetics[0] = QuestManager.qm.cosmeticGroups[0].cosmetics[Random.Range(0, QuestManager.qm.cosmeticGroups[0].cosmetics.Length)];
            cosmetics[1] = QuestManager.qm.cosmeticGroups[1].cosmetics[Random.Range(0, QuestManager.qm.cosmeticGroups[1].cosmetics.Length)];
            cosmetics[2] = QuestManager.qm.cosmeticGroups[2].cosmetics[Random.Range(0, QuestManager.qm.cosmeticGroups[2].cosmetics.Length)];
            cosmetics[3] = QuestManager.qm.cosmeticGroups[3].cosmetics[Random.Range(0, QuestManager.qm.cosmeticGroups[3].cosmetics.Length)];
            Random.state = originalState;
        }
    }

    public void Start()
    {
        airmanRig = GameObject.Instantiate(airmanRigPrefab).transform;
        airmanRig.parent = rigTransform;
        airmanRig.localPosition = Vector3.zero;
        // A zeroed local pose puts the rig exactly on rigTransform.
        airmanRig.localRotation = Quaternion.identity;
        thirdPersonAnimationManager a = airmanRig.GetComponent<thirdPersonAnimationManager>();
        a.ReplaceAnimationController(controllerOverride);
        // The controller is swapped first, then the manager and both foot controllers are
        // disabled.
        a.enabled = false;

        a.lFootController.enabled = false;
        a.rFootController.enabled = false;

        a.rightIKSolver.target = rightHandIKTarget;
        a.leftIKSolver.target = leftHandIKTarget;
        a.rightFootIKSolver.target = rightFootIKTarget;
        a.leftFootIKSolver.target = leftFootIKTarget;

        // Cosmetics pass through a HashSet, so duplicate entries collapse to one.
        a.playerDummy.ConfigureCosmeticsOrigin(new HashSet<QuestManager.Cosmetic>(cosmetics), 0);
    }
}
