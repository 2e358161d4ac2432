using UnityEngine;

public static class GameModesData {
	/// <summary>
	/// Custom and Tournament reuse the values of expedition and sand, so each pair compares equal.
	/// </summary>
	public enum GameModes {
		sand,
		expedition,
		battlefield,
		island,
		outpost,
		Survival,
		Custom = expedition, // playerHP's name for the mode whose dead pick a respawn chamber: the expedition
		Tournament = sand, // playerHP's other mode whose dead pick a respawn chamber: the sandbox (GMData's rules compare the lobby's deathmatch with it)
	}
}
