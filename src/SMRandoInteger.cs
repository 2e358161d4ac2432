/*
 * Each time the state holding this behaviour is entered, it sets the animator integer named
 * intName to a weighted random pick from the table.
 */
using UnityEngine;

public class SMRandoInteger : StateMachineBehaviour
{
	[SerializeField] RandomIntTable table = new RandomIntTable();

	[SerializeField] string intName = "dummyInt";
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		base.OnStateEnter(animator, stateInfo, layerIndex);
		animator.SetInteger(intName, table.Roll());
	}
}
[System.Serializable]
public class RandomIntTable
{
    public TableElement[] possibilities = new TableElement[0];
    float totalOdds;
    bool init = false;

    /// <summary>
    /// Sums the odds once, on the first Roll; totalOdds is not recomputed after that.
    /// </summary>
    void InitTable()
    {
        init = true;
        foreach(TableElement r in possibilities)
        {
            totalOdds += r.odds;
        }
    }

    public int Roll()
    {
        if (!init)
        {
            InitTable();
        }
        // Picks r in [0, totalOdds] and returns the first element whose running total reaches it:
        // odds 1 and 3 give the first result for r up to 1 and the second otherwise. An empty
        // table returns 0.
        float r = Random.Range(0f, totalOdds);
        float odds = 0;
        foreach (TableElement t in possibilities)
        {
            odds += t.odds;
            if (r <= odds)
            {
                return t.result;
            }
        }
        return 0;
    }

    [System.Serializable]
    public class TableElement
    {
        public int result;
        public float odds = 1;
    }
}
