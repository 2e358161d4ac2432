using UnityEngine;

public class ChallengeAdvancer : Activatable
{
    /// <summary>
    /// This challenge will be advanced (progress 1) when activated
    /// </summary>
    [SerializeField] QuestManager.Challenge advancesChallenge;

    /// <summary>
    /// This challenge must be done some amount of times before activation requirements are met.
    /// </summary>
    [SerializeField] QuestManager.Challenge requiresChallenge;

    /// <summary>
    /// The progress challengeToRequire needs to make at least before this activatable can be advanced
    /// </summary>
    [SerializeField] int requiresProgress;

    /// <summary>
    /// String that is displayed when requirement is not met
    /// </summary>
    [SerializeField] string requirementNotMetString;

    /// <summary>
    /// String that is displayed when requirement is met and the player can execute this challenge
    /// </summary>
    [SerializeField] string requirementMetString;

    /// <summary>
    /// String that is displayed when the challenge has already been completed
    /// </summary>
    [SerializeField] string challengeCompleteString;

    public override bool Activate(playercontrol activator)
    {
        // The requirement check comes first, so a player who has not met it cannot advance the
        // challenge even if it is incomplete.
        var previousChallengeProgress = QuestManager.qm.GetChallengeProgress(requiresChallenge);
        if (previousChallengeProgress < requiresProgress)
        {
            return false;
        }

        // Advances by exactly one per activation and stops once complete, so further activations
        // return false.
        if (!QuestManager.qm.IsChallengeComplete(advancesChallenge))
        {
            QuestManager.qm.AdvanceChallenge(advancesChallenge, 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks run in the same order as Activate, so the note matches what activating would do.
    /// </summary>
    public override string GetNote()
    {
        var previousChallengeProgress = QuestManager.qm.GetChallengeProgress(requiresChallenge);

        // With progress 2 of 5, this shows the not-met text followed by "2/5" on the next line.
        if (previousChallengeProgress < requiresProgress)
            return $"{requirementNotMetString}\n{QuestManager.qm.GetChallengeProgress(requiresChallenge)}/{(requiresProgress)}";
        if (!QuestManager.qm.IsChallengeComplete(advancesChallenge))
            return requirementMetString;
        return challengeCompleteString;
    }

}
