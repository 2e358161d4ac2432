/*
 * Labels a TextMeshPro text with a damage percentage that compares the local player's team with
 * the team read from sm. It is recomputed whenever GMData raises OnFactionAlliesUpdated; Awake
 * subscribes and OnDestroy unsubscribes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DamageModifierDisplay : MonoBehaviour
{
	private void Awake()
	{
		GMData.GMDataScript.OnFactionAlliesUpdated += this.UpdateModifier;
	}

	public void UpdateModifier()
	{
		// A missing local player or a negative team index on either side leaves the label as it
		// was.
		if (!playercontrol.localPC)
		{
			return;
		}
		int team = playercontrol.localPC.hpModule.team;
		if (team < 0)
		{
			return;
		}
		if (this.sm.team < 0)
		{
			return;
		}
		GMData.GameTeamData shipTeamData = GMData.GMDataScript.teamData[this.sm.team];
		GMData.GameTeamData playerTeamData = GMData.GMDataScript.teamData[team];
		if (shipTeamData.clanID == 0UL || playerTeamData.clanID == 0UL || shipTeamData.clanID == playerTeamData.clanID)
		{
			this.text.text = string.Empty;
			return;
		}
		int shipPower = shipTeamData.clanData.teamPower;
		int playerPower = playerTeamData.clanData.teamPower;
		// Each set starts with its own side's clan, and both SumPowers calls add into the same
		// shipPower and playerPower by reference.
		HashSet<GMData.ClanData> playerClans = new HashSet<GMData.ClanData>
		{
			playerTeamData.clanData
		};
		HashSet<GMData.ClanData> shipClans = new HashSet<GMData.ClanData>
		{
			shipTeamData.clanData
		};
		shipTeamData.clanData.SumPowers(shipClans, ref shipPower, playerClans, ref playerPower, true);
		playerTeamData.clanData.SumPowers(shipClans, ref shipPower, playerClans, ref playerPower, false);
		int outgoingMultiplier = damageManager.GetDamageMultiplier(playerPower, shipPower);
		int incomingMultiplier = damageManager.GetDamageMultiplier(shipPower, playerPower);
		// The smaller multiplier is shown: red when outgoing is smaller, green when incoming is.
		// For example, outgoing 80 and incoming 120 gives a red "80%".
		if (outgoingMultiplier < incomingMultiplier)
		{
			this.text.color = Color.red;
			this.text.text = outgoingMultiplier.ToString() + "%";
			return;
		}
		if (incomingMultiplier < outgoingMultiplier)
		{
			this.text.color = Color.green;
			this.text.text = incomingMultiplier.ToString() + "%";
			return;
		}
		// Equal values print the fixed "100%", not the computed number.
		this.text.color = Color.white;
		this.text.text = "100%";
	}

	private void OnDestroy()
	{
		if (GMData.GMDataScript)
		{
			GMData.GMDataScript.OnFactionAlliesUpdated -= this.UpdateModifier;
		}
	}

	[SerializeField]
	private TextMeshPro text;

	[SerializeField]
	private shipManager sm;
}
